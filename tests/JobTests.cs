/*
 * Drives the program's window through each user job and checks what it shows, logs and asks, with
 * a Sensor process answering on its own serial port path. Every test builds an App, which starts
 * the program on a UI thread, and most also start a Sensor; both are disposed when their using
 * block ends, so ports and windows do not carry over between tests. Presses are posted without
 * waiting, so each check after a press waits for a message box through Answer, for a log line
 * through WaitLog, or for a condition through App.Wait. Sensor.Measure changes the displacement
 * the sensor reports, and a register value is shown as millimetres with two decimals, so 291 reads
 * as 2.91.
 */
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Xunit;

namespace WelvoNex.Tests
{
    // One test a job of shared/JOBS.md, each through the window as Program starts it, with its own
    // stand-in sensor; then the error paths these jobs check.
    [Collection("ui")]
    public class JobTests
    {
        [Fact]
        public void Start_ShowsTheWindowWithTheTwoReadyLines()
        {
            using (var app = new App())
            {
                // The startup log carries the default 9600 bps and the order of steps, and the
                // status label starts out disconnected.
                Assert.Contains("软件就绪｜默认 9600 bps", app.Log);
                Assert.Contains("操作顺序：选择串口 → 连接设备", app.Log);
                Assert.Equal("● 未连接", app.Text("statusLbl"));
            }
        }

        [Fact]
        public void SerialPorts_RefreshListsTheStandIn_ThePlaceholderIsRejected()
        {
            using (var app = new App())
            using (var sensor = new Sensor("ports", 1))
            {
                app.Press("刷新");
                // The refresh is posted to the form, so the test waits until the sensor's port
                // path is in the list before it replaces the items.
                App.Wait(() => app.On(() => app.Field<ComboBox>("cmbPort").Items.Contains(sensor.Port)));
                // Mono always lists some tty, so the empty list's placeholder is put in as RefreshPorts puts it.
                app.On(() => { var c = app.Field<ComboBox>("cmbPort"); c.Items.Clear(); c.Items.Add("（未检测到串口）"); c.SelectedIndex = 0; return 0; });
                // Both connect and search check the selected port first and refuse the placeholder
                // with the same prompt, leaving the status unchanged.
                app.Press("连接设备");
                Assert.Equal("提示|请先选择有效的串口端口", app.Answer());
                app.Press("开始搜索");
                Assert.Equal("提示|请先选择有效的串口端口", app.Answer());
                Assert.Equal("● 未连接", app.Text("statusLbl"));
            }
        }

        [Fact]
        public void Connect_OpensWithTheChosenSettings_DisconnectCloses_AMissingPortFails()
        {
            using (var app = new App())
            {
                using (var sensor = new Sensor("conn", 1))
                {
                    app.Press("刷新");
                    // Set only picks an item the combo already lists and fails the test otherwise,
                    // so these texts must match the drop-down items exactly.
                    app.Set("cmbBaud", "9600"); app.Set("cmbData", "8"); app.Set("cmbParity", "无(N)"); app.Set("cmbStop", "1");
                    app.Connect(sensor);
                    // The connect log echoes port, speed, data bits and parity, which shows the
                    // chosen settings were used to open the port.
                    app.WaitLog("已连接 " + sensor.Port + " @ 9600bps 8数据位 无校验");
                    Assert.Equal("断开连接", app.Text("btnConnect"));
                    app.Press("断开连接");
                    App.Wait(() => app.Text("statusLbl") == "● 未连接");
                    app.WaitLog("已断开连接");
                }
                // The stand-in is gone and its link with it, but the list still names the port.
                app.Press("连接设备");
                // The port name is still in the list after the Sensor is disposed, so connect
                // tries a path that no longer exists and the failure names that path.
                Assert.StartsWith("连接失败|无法打开串口 /dev/ttyUSBconn", app.Answer());
                Assert.Equal("● 未连接", app.Text("statusLbl"));
            }
        }

        [Fact]
        public void ReadOnce_ShowsMillimetresRawHexAndTime_RefusesBadAddressAndNoConnection()
        {
            using (var sensor = new Sensor("read", 2.91))
            using (var app = new App())
            {
                app.Press("读取一次");
                // Reading before connecting is refused with a prompt rather than tried.
                Assert.Equal("未连接|请先连接传感器后再操作。", app.Answer());
                app.Connect(sensor);
                // 255 is outside the accepted slave range of 1 to 254, so this read is refused
                // with a prompt.
                app.Set("entSlave", "255");
                app.Press("读取一次");
                Assert.Equal("提示|从站地址范围 1~254", app.Answer());
                app.Set("entSlave", "1");
                app.Press("读取一次");
                // The reply for slave 1 carries the register 0x0123, that is 291, which the labels
                // show as 2.91 mm and as raw decimal and hex.
                app.WaitLog("RX 01 03 02 01 23 F8 0D");
                App.Wait(() => app.Text("lblMm") == "2.91");
                Assert.Equal("原始寄存器  291        0x0123", app.Text("lblRaw"));
                Assert.NotEqual("等待读取", app.Text("lblTime"));
                sensor.Measure(3.05);
                app.Press("读取一次");
                App.Wait(() => app.Text("lblMm") == "3.05");
                // Stat(4) is the reading count; two successful reads give 2.
                Assert.Equal("2", app.Stat(4));
            }
        }

        [Fact]
        public void Polling_ReadsEveryIntervalUntilStopped_RefusesABadInterval()
        {
            using (var sensor = new Sensor("poll", 4))
            using (var app = new App().Connect(sensor))
            {
                // 99 is one below the 100 ms lower bound, so polling is refused; 100 itself is
                // accepted.
                app.Set("entInterval", "99");
                app.Press("开始轮询");
                Assert.Equal("提示|读取间隔范围 100~60000 ms", app.Answer());
                app.Set("entInterval", "100");
                app.Press("开始轮询");
                int n;
                // At 100 ms, three readings should arrive well within the default 30 s wait.
                App.Wait(() => int.TryParse(app.Stat(4), out n) && n >= 3);
                Assert.Equal("停止轮询", app.Text("btnPoll"));
                sensor.Measure(4.5);
                App.Wait(() => app.Text("lblMm") == "4.50");
                app.Press("停止轮询");
                app.WaitLog("已停止轮询");
                // The count is sampled after stopping, and half a second later, five intervals at
                // 100 ms, it must not have moved, which shows the polling has ended.
                string count = app.Stat(4);
                System.Threading.Thread.Sleep(500);
                Assert.Equal(count, app.Stat(4));
                Assert.Equal("开始轮询", app.Text("btnPoll"));
            }
        }

        /// <summary>
        /// Renders the trend panel to a bitmap on the UI thread and scans every pixel for the exact
        /// curve colour; one matching pixel is enough.
        /// </summary>
        static bool ChartHasLine(App app)
        {
            // The newest point of the curve is a dot in C_GREEN.
            return app.On(() =>
            {
                var panel = app.Field<Panel>("pnlTrend");
                using (var bmp = new Bitmap(panel.Width, panel.Height))
                {
                    panel.DrawToBitmap(bmp, new Rectangle(0, 0, panel.Width, panel.Height));
                    for (int x = 0; x < bmp.Width; x++)
                        for (int y = 0; y < bmp.Height; y++)
                            if (bmp.GetPixel(x, y).ToArgb() == Color.FromArgb(62, 132, 66).ToArgb()) return true;
                    return false;
                }
            });
        }

        static void ReadAt(App app, Sensor sensor, double mm, int count)
        {
            // Sets the next value, reads once, and waits until the count reaches the expected
            // number, so callers assert on finished readings.
            sensor.Measure(mm);
            app.Press("读取一次");
            App.Wait(() => app.Stat(4) == count.ToString());
        }

        [Fact]
        public void Statistics_FollowTheReadings_AndTheTrendDrawsThem()
        {
            using (var sensor = new Sensor("stats", 2))
            using (var app = new App().Connect(sensor))
            {
                ReadAt(app, sensor, 2, 1);
                // After one reading the chart has no dot in the curve colour yet; after the third
                // it does.
                Assert.False(ChartHasLine(app));
                // Trace with readings 2.00, 3.50, 1.25: index 1 is +1.50 (3.50 − 2.00) after the
                // second and −0.75 (1.25 − 2.00) after the third, indexes 2 and 3 end as the
                // largest and smallest readings, and index 4 counts 3. A positive difference
                // colours the label in the curve's green, a negative one red.
                Assert.Equal("+0.00", app.Stat(1));
                ReadAt(app, sensor, 3.5, 2);
                Assert.Equal("+1.50", app.Stat(1));
                Assert.Equal(Color.FromArgb(62, 132, 66), app.On(() => app.Field<Label[]>("statValue")[1].ForeColor));
                ReadAt(app, sensor, 1.25, 3);
                Assert.Equal(new[] { "2.00", "-0.75", "3.50", "1.25", "3" }, Enumerable.Range(0, 5).Select(app.Stat).ToArray());
                Assert.Equal(Color.FromArgb(198, 40, 40), app.On(() => app.Field<Label[]>("statValue")[1].ForeColor));
                Assert.True(ChartHasLine(app));
            }
        }

        [Fact]
        public void Reset_AsksFirst_ThenClearsStatsCardAndChart()
        {
            using (var sensor = new Sensor("reset", 6))
            using (var app = new App().Connect(sensor))
            {
                ReadAt(app, sensor, 6, 1);
                ReadAt(app, sensor, 6.2, 2);
                app.Press("复位统计与曲线");
                // Cancelling the confirmation keeps everything, so the count stays at 2.
                Assert.StartsWith("复位|清空已有统计、曲线和记录？", app.Answer(DialogResult.Cancel));
                Assert.Equal("2", app.Stat(4));
                app.Press("复位统计与曲线");
                app.Answer();
                // Once confirmed, all five statistics become a dash, the reading returns to 0.00,
                // the time label to its waiting text, and the curve is gone.
                App.Wait(() => app.Stat(4) == "—");
                Assert.All(Enumerable.Range(0, 5), i => Assert.Equal("—", app.Stat(i)));
                Assert.Equal("0.00", app.Text("lblMm"));
                Assert.Equal("等待读取", app.Text("lblTime"));
                Assert.False(ChartHasLine(app));
            }
        }

        [Fact]
        public void Zero_WritesA55A_ReadsZero_AndResumesPolling()
        {
            using (var sensor = new Sensor("zero", 5))
            using (var app = new App().Connect(sensor))
            {
                // The zero is done while polling, and the start-polling log line showing up a
                // second time proves polling is started again afterwards.
                app.Set("entInterval", "200");
                app.Press("开始轮询");
                App.Wait(() => app.Text("lblMm") == "5.00");
                app.Press("执行调零");
                // Two boxes follow in a row: the confirmation, then the success notice.
                Assert.StartsWith("执行调零|将向传感器发送调零指令", app.Answer());
                Assert.Equal("成功|调零指令已下发（40081 = A55A），并已重新读取当前位移。", app.Answer());
                Assert.True(sensor.Said("zero 5.00"));
                // The zero command writes 0xA55A to register 0x0050 with function 06; the notice
                // calls it 40081, that is 40001 + 0x50.
                Assert.Contains("TX 01 06 00 50 A5 5A 72 B0", app.Log);
                Assert.Equal("0.00", app.Stat(0));
                app.WaitLog("开始轮询：从站 1，间隔 200ms", 2);
                sensor.Measure(5.3);
                // After zeroing at 5.00, a measured 5.30 reads as 0.30, so later readings are
                // relative to the zero point.
                App.Wait(() => app.Text("lblMm") == "0.30");
                app.Press("停止轮询");
                app.WaitLog("已停止轮询", 2);
            }
        }

        [Fact]
        public void ChangeAddress_WritesTheNewAddressAndReadsThere_RefusesTheSameAddress()
        {
            using (var sensor = new Sensor("addr", 1.5))
            using (var app = new App().Connect(sensor))
            {
                // Entering the current address 1 is refused without any write.
                app.Set("entNewAddr", "1");
                app.Press("写入新地址");
                Assert.Equal("提示|新地址与当前地址相同，无需写入", app.Answer());
                app.Set("entNewAddr", "7");
                app.Press("写入新地址");
                Assert.StartsWith("修改设备地址|把设备地址从 1 改为 7？", app.Answer());
                Assert.Equal("成功|设备地址已改为 7，输入框已同步。", app.Answer());
                // After the sensor takes the new address the slave box shows 7 and the following
                // read goes to slave 7; its register 00 96 is 150, shown as 1.50 mm.
                Assert.True(sensor.Said("address 7"));
                Assert.Equal("7", app.Text("entSlave"));
                Assert.Contains("RX 07 03 02 00 96", app.Log);
                Assert.Equal("1.50", app.Text("lblMm"));
            }
        }

        [Fact]
        public void ChangeBaud_WritesTheCode_ReconnectsAtTheNewSpeedAndReadsThere()
        {
            using (var sensor = new Sensor("baud", 0.42))
            using (var app = new App().Connect(sensor))
            {
                app.Set("cmbDevBaud", "4800");
                app.Press("写入波特率");
                Assert.StartsWith("修改设备波特率|把设备波特率改为 4800 bps？", app.Answer());
                Assert.Equal("成功|设备波特率已改为 4800 bps，软件已重连。", app.Answer());
                Assert.True(sensor.Said("baud 4800"));
                // The baud write sets register 0x07D1 to 1 for 4800; the program then reconnects
                // at 4800 and the read afterwards must succeed at that speed.
                Assert.Contains("TX 01 06 07 D1 00 01", app.Log);
                Assert.Equal("4800", app.Text("cmbBaud"));
                app.WaitLog("已连接 " + sensor.Port + " @ 4800bps");
                Assert.Equal("● 已连接", app.Text("statusLbl"));
                app.Press("读取一次");
                App.Wait(() => app.Text("lblMm") == "0.42");
            }
        }

        [Fact]
        public void Search_FindsTheSensorFillsBaudAndAddressAndReads_OrSaysNoneFound()
        {
            using (var app = new App())
            {
                using (var sensor = new Sensor("search", 8.88))
                {
                    app.Press("刷新");
                    app.Set("cmbPort", sensor.Port);
                    // Starting from 2400 bps and address 5 makes the search find the sensor by
                    // scanning, not from the current settings; once found it fills in 9600 and 1,
                    // connects and reads.
                    app.Set("cmbBaud", "2400");
                    app.Set("entSlave", "5");
                    app.Press("开始搜索");
                    App.Wait(() => app.Text("lblMm") == "8.88");
                    Assert.Equal("找到：地址 1 / 9600bps", app.Text("lblSearch"));
                    Assert.Equal("9600", app.Text("cmbBaud"));
                    Assert.Equal("1", app.Text("entSlave"));
                    Assert.Equal("● 已连接", app.Text("statusLbl"));

                    // A sensor at 2400 bps, whose reply takes longer to come in than at 9600.
                    app.Set("cmbDevBaud", "2400");
                    app.Press("写入波特率");
                    // These two answers accept the baud write's confirmation and its success
                    // notice.
                    app.Answer();
                    app.Answer();
                    sensor.Measure(6.66);
                    app.Press("开始搜索");
                    App.Wait(() => app.Text("lblMm") == "6.66");
                    Assert.Equal("找到：地址 1 / 2400bps", app.Text("lblSearch"));
                }
                // Nothing answers on the port now: the scan closes the connection and finds nothing.
                app.Press("开始搜索");
                Assert.StartsWith("未找到设备|未找到设备。请依次检查", app.Answer());
                Assert.Equal("未找到设备", app.Text("lblSearch"));
                Assert.Equal("● 未连接", app.Text("statusLbl"));
            }
        }

        [Fact]
        public void Export_WritesAUtf8CsvBesideTheExecutable_OrSaysThereIsNothing()
        {
            using (var sensor = new Sensor("export", 2.91))
            using (var app = new App().Connect(sensor))
            {
                app.Press("导出位移记录 CSV");
                // With no readings the export is refused.
                Assert.Equal("提示|当前没有可导出的数据。", app.Answer());
                ReadAt(app, sensor, 2.91, 1);
                ReadAt(app, sensor, 3.5, 2);
                app.Press("导出位移记录 CSV");
                string said = app.Answer();
                // The saved path is cut from the notice at its first '/', which needs an absolute
                // Unix path and no earlier '/' in the message.
                string path = said.Substring(said.IndexOf('/'));
                Assert.StartsWith("导出完成|已导出 2 条记录到：", said);
                Assert.Equal(Path.GetDirectoryName(Application.ExecutablePath), Path.GetDirectoryName(path));
                byte[] bytes = File.ReadAllBytes(path);
                File.Delete(path);
                // The file starts with the UTF-8 byte order mark; after it come a header and one
                // line per reading, with either line ending accepted.
                Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, bytes.Take(3).ToArray());
                string[] lines = Encoding.UTF8.GetString(bytes, 3, bytes.Length - 3).Split(new[] { "\r\n", "\n" }, System.StringSplitOptions.RemoveEmptyEntries);
                Assert.Equal(3, lines.Length);
                Assert.Equal("序号,时间,原始寄存器,位移(mm)", lines[0]);
                // Each row holds the sequence number, a millisecond timestamp, the raw register
                // and the millimetres: 291 gives 2.91, 350 gives 3.50.
                Assert.Matches(@"^1,\d{4}-\d\d-\d\d \d\d:\d\d:\d\d\.\d{3},291,2\.91$", lines[1]);
                Assert.Matches(@"^2,.*,350,3\.50$", lines[2]);
            }
        }

        [Fact]
        public void FrameLog_ShowsTxAndRx_AndASilentSlave()
        {
            using (var sensor = new Sensor("frames", 2.91))
            using (var app = new App().Connect(sensor))
            {
                app.Press("读取一次");
                app.WaitLog("RX 01 03 02 01 23 F8 0D");
                // The request for slave 1 is function 03, register 0, count 1, then CRC 84 0A.
                Assert.Contains("TX 01 03 00 00 00 01 84 0A", app.Log);
                app.Set("entSlave", "9");
                app.Press("读取一次");
                // Slave 9 does not answer, so the log shows a timeout after its request and the
                // count stays at 1 from the first read.
                app.WaitLog("RX 无数据：接收超时");
                Assert.Contains("TX 09 03 00 00 00 01 85 42", app.Log);
                Assert.Equal("1", app.Stat(4));
            }
        }

        [Fact]
        public void Help_OpensTheGuide_AndCloseClosesIt()
        {
            using (var app = new App())
            {
                app.Press("使用说明");
                // Assigned inside the lambda on the UI thread and reused by the calls after it.
                FruitHelpForm help = null;
                App.Wait(() => app.On(() => (help = Application.OpenForms.OfType<FruitHelpForm>().FirstOrDefault()) != null && help.Visible));
                // The guide is the single RichTextBox inside the help form's panels; Single fails
                // the test if there is none or more than one.
                string guide = app.On(() => help.Controls.OfType<Panel>().SelectMany(p => p.Controls.OfType<RichTextBox>()).Single().Text);
                Assert.StartsWith("【软件用途】", guide);
                Assert.Contains("01 03 02 01 23 F8 0D", guide);
                // Passing help makes Press search that form's buttons instead of the main
                // window's.
                app.Press("关闭", help);
                // Done when no help form is open and the main window takes input again.
                App.Wait(() => app.On(() => !Application.OpenForms.OfType<FruitHelpForm>().Any() && app.Form.Enabled));
            }
        }

        [Fact]
        public void About_ShowsTheAboutBox()
        {
            using (var app = new App())
            {
                // Only the caption, the start of the text and its mention of the RS485 /
                // Modbus-RTU link are checked.
                app.Press("关于本软件");
                string said = app.Answer();
                Assert.StartsWith("关于本软件|北京昆仑志成 果实膨大传感器调试工具 V1.0", said);
                Assert.Contains("RS485 / Modbus-RTU", said);
            }
        }
    }
}
