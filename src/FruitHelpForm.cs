/*
 * A modal help dialog for the sensor debugging tool: it shows a fixed block of Chinese usage text
 * in a read-only rich text box between a green title bar and a bottom bar with a close button. The
 * constructor builds every control, and the form needs no other calls.
 */
using System.Drawing;
using System.Windows.Forms;

namespace WelvoNex {
    internal class FruitHelpForm : Form {
        /// <summary>
        /// Brand green, shared by the header background, the title label and the close button so
        /// they match.
        /// </summary>
        private static readonly Color C_DARK_GREEN = Color.FromArgb(16, 102, 58);
        private static readonly Color C_SOFT = Color.FromArgb(234, 242, 232);

        /// <summary>
        /// A verbatim string, so its line breaks and leading spaces reach the text box unchanged
        /// and act as the layout of the help sections.
        /// </summary>
        private const string Content =
@"【软件用途】
    本工具用于青禾仪器果实膨大传感器（大果门架式）的现场调试：
    读位移、清零、改地址、改波特率、看趋势。单文件 exe，复制即可用。

【产品参数】
    供电：DC 9~30V（棕 = 电源正，黑 = 电源地）    功耗：≤0.1W（12V）
    输出：RS485 / Modbus-RTU，默认 9600bps、8 数据位、无校验、1 停止位
    量程：0~50 / 75 / 100 / 125 / 150mm 可选
    分辨率：0.01mm        精度：0.05mm
    通讯线：黄 = 485-A，蓝 = 485-B（严禁 A/B 反接）

【快速上手】
    1) 接好电源与 485 线，USB 转 485 插入电脑；
    2) 选择串口（设备管理器里的 USB-SERIAL CH340 等），波特率选 9600；
    3) 点【连接设备】，状态灯变绿；
    4) 点【读取一次】看当前位移，或【开始轮询】持续刷新（间隔建议 1000ms）；
    5) 不知道设备地址或波特率时，直接点右侧【开始搜索】，软件自动扫描。

【读数怎么看】
    寄存器 40001 是被放大 100 倍的位移量，软件已自动除以 100 显示为 mm。
    例：原始值 291 → 2.91mm；原始值 12 → 0.12mm。
    卡片下方同时显示原始寄存器值与十六进制，便于和 Modbus Poll 对照。
    统计条：起始值（本次连接第一个读数）、变化量（当前 - 起始）、
    最大值、最小值、采样数。复位统计会把曲线和记录一起清空。

【位移趋势曲线】
    每读一次记一个点，曲线显示最近 300 点，纵轴自动缩放。
    果实膨大一天只有零点几毫米，正常曲线应该是平缓上升；
    若出现突跳，多为果实被风吹晃动、支架松动或测量盘未贴合，先查机械安装。

【传感器调零】
    向寄存器 40081（0x0050）写入 0xA55A，设备把当前位移设为 0。
    正确顺序：装好传感器支架 → 果实（或茎杆）放入上下测量盘之间 →
    等待读数稳定（30 秒内波动小于 0.05mm）→ 点【执行调零】。
    调零后软件自动重读一次并清空旧曲线，确认读数回到 0.00mm。
    切勿在未安装、手压测量盘或读数跳动时调零，否则零点会偏。

【修改设备地址】
    寄存器 42001（0x07D0），范围 1~254，出厂 1。
    写入后设备立即改用新地址应答，软件自动同步输入框。
    多台设备挂同一条 485 总线时，地址不能重复。

【修改设备波特率】
    寄存器 42002（0x07D1）：0 = 2400，1 = 4800，2 = 9600，出厂 2。
    写入后设备立刻切换波特率，软件会自动断开、改用新波特率重连。
    若自动重连失败，手动把左侧波特率改为目标值后重新【连接设备】。

【自动搜索设备】
    软件依次尝试 9600 / 4800 / 2400 三档波特率，每档扫描地址 1~20，
    命中后自动填入波特率与地址并连接读取一次。
    搜索前会先断开当前连接，扫描过程约 10~30 秒。
    若设备地址被改成 20 以上，搜索不到，请手工填地址后连接。

【导出记录】
    点【导出位移记录 CSV】，文件保存在本软件所在目录，
    列：序号、时间、原始寄存器、位移(mm)，可用 Excel 直接打开画生长曲线。

【通信日志】
    底部显示每一帧 TX / RX 的十六进制，自动校验 CRC 并解析设备异常码：
    01 非法功能码 / 02 非法数据地址 / 03 非法数据值 / 04 从站故障。
    读位移的正常应答：01 03 02 01 23 F8 0D（0123H = 291 → 2.91mm）。

【连不上怎么办】
    1) 电脑有多个 COM 口，选错端口——点【刷新】重选；
    2) 设备地址不对或总线上地址重复（出厂全部为 1）；
    3) 波特率 / 校验 / 数据位 / 停止位不匹配（出厂 9600-8-N-1）；
    4) 485 总线断线，或 A、B 线接反；
    5) 线太长、设备太多，需要加 485 中继器与末端 120Ω 终端电阻；
    6) USB 转 485 驱动未装（设备管理器有黄色感叹号）；
    7) 供电不足或设备损坏（量一下棕黑之间是否有 9~30V）。

【安装注意】
    · 传感器固定在横臂支架上，果实（茎杆）处于上下测量盘之间；
    · 安装位置避开强风直吹与人员频繁触碰，避免果实晃动造成数据跳变；
    · 位移传动杆行程有限，安装时不要把测量盘压到极限位置。

【单文件说明】
    本软件为单个 exe，无需安装、无外部依赖，复制到其他 Windows 电脑即可运行。
    需要 .NET Framework 4.0 及以上（Win7 SP1 以上系统自带或可免费安装）。
    导出的 CSV 与 crash.log 会生成在 exe 同目录。
";

        public FruitHelpForm() {
            Text = "使用说明 · 果实膨大传感器调试工具";
            ClientSize = new Size(780, 700);
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            BackColor = Color.White;
            // Dpi scaling lets the fixed 780x700 client size and control positions grow on
            // high-DPI screens.
            AutoScaleMode = AutoScaleMode.Dpi;

            var header = new Panel() { Dock = DockStyle.Top, Height = 42, BackColor = C_DARK_GREEN };
            var title = new Label() {
                Text = "使用说明 · 果实膨大传感器调试工具", ForeColor = Color.White, BackColor = C_DARK_GREEN,
                Font = new Font("Microsoft YaHei", 11, FontStyle.Bold), AutoSize = true, Location = new Point(16, 10) };
            header.Controls.Add(title);

            var box = new RichTextBox() {
                Dock = DockStyle.Fill, ReadOnly = true, BorderStyle = BorderStyle.None,
                BackColor = Color.White, Font = new Font("Microsoft YaHei", 9),
                DetectUrls = false, WordWrap = true };
            box.Text = Content;
            // Selecting all the text and then setting SelectionColor recolours the whole text dark
            // grey (0x33 per channel) in one step.
            box.SelectAll();
            box.SelectionColor = Color.FromArgb(0x33, 0x33, 0x33);
            // The selection collapses to offset 0 so no text stays highlighted and the caret sits
            // at the top.
            box.SelectionStart = 0;
            box.SelectionLength = 0;
            box.ScrollToCaret();

            var body = new Panel() { Dock = DockStyle.Fill, BackColor = Color.White, Padding = new Padding(16, 12, 14, 10) };
            body.Controls.Add(box);

            // The scroll to the start is applied again on Load, once the form is showing, so the
            // dialog opens at the first section.
            Load += delegate { box.SelectionStart = 0; box.SelectionLength = 0; box.ScrollToCaret(); };

            var bottom = new Panel() { Dock = DockStyle.Bottom, Height = 46, BackColor = C_SOFT };
            // With ClientSize.Width 780, Left is 670, so the 90-pixel button spans 670 to 760 and
            // leaves a 20-pixel right margin.
            var close = new Button() {
                Text = "关闭", Left = ClientSize.Width - 110, Top = 9, Width = 90, Height = 28,
                FlatStyle = FlatStyle.Flat, BackColor = C_DARK_GREEN, ForeColor = Color.White,
                Font = new Font("Microsoft YaHei", 9, FontStyle.Bold) };
            close.FlatAppearance.BorderSize = 0;
            close.Click += delegate { Close(); };
            bottom.Controls.Add(close);

            // WinForms docks controls from the last added to the first. Header and bottom
            // therefore take their edges first, and body, added first, fills only the space left
            // between them.
            Controls.Add(body);
            Controls.Add(bottom);
            Controls.Add(header);
        }
    }
}
