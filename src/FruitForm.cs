/*
 * Runs a Windows Forms debugging tool for a displacement sensor that speaks Modbus-RTU over a
 * serial port. Button handlers on the UI thread check their input. Reads and timed polling are
 * queued as CommCmd items for the background CommLoop thread, while register writes run straight
 * from the handler. Both paths share one SerialPort under spLock. Each value read goes through
 * OnSample into the sample list and running statistics under dataLock, and UpdateDisplay and
 * PaintTrend then show it. Connect must open the port and start CommLoop before any read, and
 * DoSearch probes speeds and addresses on its own thread with its own port.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.IO.Ports;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace WelvoNex
{
    // 果实膨大传感器（USB→485 转换器）调试工具
    // 协议：Modbus-RTU，9600bps，8 数据位，无校验，1 停止位，默认从站地址 1
    // 位移量：40001（0x0000），放大 100 倍；调零：写 40081 = 0xA55A；地址：42001；波特率：42002
    internal class FruitForm : Form
    {
        /// <summary>
        /// Joined into the window title and shown in the About box.
        /// </summary>
        private const string BRAND = "北京昆仑志成";
        private const string APP_TITLE = "果实膨大传感器调试工具";
        private const string VERSION = "V1.0";

        // 寄存器地址
        private const int REG_DISP = 0x0000;    // 显示值（位移量 × 100）
        /// <summary>
        /// The register addresses here are zero-based protocol offsets, while the UI text and the
        /// class comment use the 4xxxx reference numbers. For example, 0x0050 is 80 and shows as
        /// 40081, and 0x07D0 is 2000 and shows as 42001.
        /// </summary>
        private const int REG_ZERO = 0x0050;    // 调零命令（写 0xA55A）
        private const int REG_ADDR = 0x07D0;    // 设备地址
        private const int REG_BAUD = 0x07D1;    // 设备波特率（0-2400,1-4800,2-9600）
        private const int ZERO_MAGIC = 0xA55A;  // 调零固定值

        /// <summary>
        /// Standard Modbus function codes: 0x03 reads holding registers and 0x06 writes a single
        /// register. ParseResponse is told which one to expect.
        /// </summary>
        private const int FC_READ_HOLDING = 0x03;
        private const int FC_WRITE_REG = 0x06;

        /// <summary>
        /// Palette shared by the header, buttons, log colours and trend drawing. The red and green
        /// shades also carry meaning in the log and in the change-amount cell.
        /// </summary>
        private static readonly Color C_DARK_GREEN = Color.FromArgb(16, 102, 58);
        private static readonly Color C_GREEN = Color.FromArgb(62, 132, 66);
        private static readonly Color C_RED = Color.FromArgb(198, 40, 40);
        private static readonly Color C_TEAL = Color.FromArgb(0, 110, 60);
        private static readonly Color C_BG = Color.FromArgb(243, 247, 241);
        private static readonly Color C_SOFT = Color.FromArgb(234, 242, 232);
        private static readonly Color C_GRAY = Color.FromArgb(102, 102, 102);

        // ---------------- UI 控件 ----------------
        private ComboBox cmbPort, cmbBaud, cmbData, cmbParity, cmbStop;
        /// <summary>
        /// Text inputs are parsed each time they are used (SlaveAddr, TogglePoll, PollInterval), so
        /// editing them never needs an event handler.
        /// </summary>
        private TextBox entSlave, entInterval, entNewAddr;
        private ComboBox cmbDevBaud;
        private Button btnConnect, btnRead, btnPoll, btnZero, btnSetAddr, btnSetBaud, btnSearch;
        private Button btnReset, btnExport;
        private Label statusLbl, lblMm, lblUnit, lblRaw, lblTime, lblSearch;
        /// <summary>
        /// Value labels of the five statistic cells, in order: start value, change, maximum,
        /// minimum and sample count. UpdateDisplay and ResetStats write them by index.
        /// </summary>
        private Label[] statValue = new Label[5];
        private Panel pnlTrend, pnlCard, pnlStats;
        private RichTextBox logBox;

        // ---------------- 通信 ----------------
        private SerialPort sp;
        /// <summary>
        /// Background thread running CommLoop. It is created in Connect and joined in Disconnect.
        /// </summary>
        private Thread commThread;
        /// <summary>
        /// Loop flag for CommLoop. It is volatile because the UI thread clears it while the comm
        /// thread reads it.
        /// </summary>
        private volatile bool running;
        /// <summary>
        /// Set and cleared by the comm thread when it handles start and stop commands. The UI
        /// thread reads it to decide whether the poll button should stop or start, and whether a
        /// write must pause polling first.
        /// </summary>
        private volatile bool pollOn;
        /// <summary>
        /// Serializes every request/response exchange on sp. Without it, a UI-thread write could
        /// interleave its bytes with a poll read running on the comm thread.
        /// </summary>
        private readonly object spLock = new object();
        /// <summary>
        /// Commands from the UI thread waiting for CommLoop. They are guarded by queueLock and
        /// handled in FIFO order.
        /// </summary>
        private readonly Queue<CommCmd> cmdQueue = new Queue<CommCmd>();
        private readonly object queueLock = new object();

        // 数据记录
        private sealed class Sample
        {
            /// <summary>
            /// Local time at which OnSample stored the reading. It is used for the trend axis
            /// labels and the CSV export.
            /// </summary>
            public DateTime Time;
            /// <summary>
            /// Register value exactly as received. Mm is this value divided by 100.
            /// </summary>
            public int Raw;
            public double Mm;
        }
        private readonly List<Sample> samples = new List<Sample>();
        private readonly object dataLock = new object();
        private double firstMm = 0;
        private double maxMm = 0;
        private double minMm = 0;
        private double lastMm = 0;
        private int lastRaw = 0;
        private bool hasData = false;

        /// <summary>
        /// One request for the comm thread. Slave is the device address, and Interval
        /// (milliseconds) is read only for the start-polling type.
        /// </summary>
        private class CommCmd
        {
            public int Type;    // 0:读一次 2:开始轮询 3:停止轮询
            public int Slave;
            public int Interval;
        }

        /// <summary>
        /// DPI autoscaling is set before BuildUi so the pixel sizes inside it are treated as 96-DPI
        /// logical units.
        /// </summary>
        public FruitForm()
        {
            AutoScaleDimensions = new SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;
            BuildUi();
            RefreshPorts();
            // Clearing running lets CommLoop leave its loop on its next check. The port is then
            // closed so no read keeps blocking, and any exception from the close is swallowed.
            FormClosing += delegate
            {
                running = false;
                if (sp != null && sp.IsOpen)
                {
                    try { sp.Close(); } catch { }
                }
            };
        }

        // ================== UI 构建 ==================
        private void BuildUi()
        {
            Text = BRAND + " · " + APP_TITLE + " " + VERSION;
            ClientSize = new Size(1120, 760);
            // The window is shrunk to fit the primary screen's working area, measured in 96-DPI
            // units. For example, at 144 DPI the scale s is 1.5, so a 1920×1040 work area becomes
            // 1280×693 and the height is capped at 693 instead of 760.
            var wa = Screen.PrimaryScreen.WorkingArea;
            float s;
            using (Graphics g = CreateGraphics()) s = g.DpiX / 96f;
            int tw = (int)(wa.Width / s), th = (int)(wa.Height / s);
            int sw = Math.Min(1120, tw), sh = Math.Min(760, th);
            ClientSize = new Size(sw, sh);
            // The minimum size never exceeds the starting size, so a small screen cannot force a
            // minimum that is larger than the window.
            MinimumSize = new Size(Math.Min(980, sw), Math.Min(660, sh));
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Color.White;
            // The executable's own icon is used. A failure to extract it is ignored, so the form
            // keeps the default icon.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); }
            catch { }

            // 顶栏
            var header = new Panel { Dock = DockStyle.Top, Height = 48, BackColor = C_DARK_GREEN };
            var brand = new Label { Text = BRAND, ForeColor = Color.White, BackColor = C_DARK_GREEN, Font = new Font("Microsoft YaHei", 13f, FontStyle.Bold), AutoSize = true, Location = new Point(16, 10) };
            var sub = new Label { Text = APP_TITLE + "  " + VERSION, ForeColor = Color.FromArgb(200, 228, 192), BackColor = C_DARK_GREEN, Font = new Font("Microsoft YaHei", 10f), AutoSize = true, Location = new Point(16 + brand.PreferredWidth + 8, 13) };
            statusLbl = new Label { Text = "● 未连接", ForeColor = Color.FromArgb(255, 179, 179), BackColor = C_DARK_GREEN, Font = new Font("Microsoft YaHei", 10f, FontStyle.Bold), AutoSize = true, Anchor = AnchorStyles.Top | AnchorStyles.Right };
            header.Controls.Add(brand);
            header.Controls.Add(sub);
            header.Controls.Add(statusLbl);
            // The status label is anchored right, but because it autosizes, it is placed again on
            // every header resize to keep a 16 px right margin.
            header.Resize += (s2, e) => statusLbl.Location = new Point(header.Width - statusLbl.Width - 16, 12);
            Controls.Add(header);

            // 左栏 305
            var left = new Panel { Dock = DockStyle.Left, Width = 305, BackColor = C_BG };
            BuildLeft(left);
            Controls.Add(left);

            // 日志区 112
            var logp = new Panel { Dock = DockStyle.Bottom, Height = 112, BackColor = Color.White, Padding = new Padding(10, 4, 10, 6) };
            logBox = new RichTextBox { Dock = DockStyle.Fill, ReadOnly = true, BackColor = Color.FromArgb(251, 252, 253), BorderStyle = BorderStyle.FixedSingle, Font = new Font("Consolas", 9f), DetectUrls = false };
            logp.Controls.Add(logBox);
            Controls.Add(logp);

            // 右侧操作面板 300
            var rightAll = new Panel { Dock = DockStyle.Fill, BackColor = Color.White };

            var side = new Panel { Dock = DockStyle.Right, Width = 300, BackColor = C_BG };
            BuildSide(side);
            rightAll.Controls.Add(side);

            var show = new Panel { Dock = DockStyle.Fill, BackColor = Color.White };
            BuildShow(show);
            rightAll.Controls.Add(show);
            // With docking, the child at the highest z-index docks first. Putting show at index 0
            // makes the right-docked side panel take its 300 px before show fills what is left.
            rightAll.Controls.SetChildIndex(show, 0);

            Controls.Add(rightAll);
            // The same docking rule at form level: the header docks first and takes the full-width
            // top, then the log panel takes the full-width bottom, then the left column, and
            // rightAll fills the remaining space last.
            Controls.SetChildIndex(rightAll, 0);
            Controls.SetChildIndex(left, 1);
            Controls.SetChildIndex(logp, 2);
            // The two startup log lines are written after logBox exists. AppendLog ignores any
            // call made before that.
            Controls.SetChildIndex(header, 3);

            AppendLog("软件就绪｜默认 9600 bps、8 数据位、无校验、1 停止位，出厂地址 1", C_TEAL);
            AppendLog("操作顺序：选择串口 → 连接设备 → 读取一次 / 开始轮询（移位量 40001，功能码 03）", Color.FromArgb(90, 90, 90));
        }

        /// <summary>
        /// Builds the port settings, read settings, data and help groups with fixed coordinates
        /// inside the 305 px left column. The buttons are wired to ToggleConnect, ReadOnce,
        /// TogglePoll, ResetStats, ExportCsv, the help dialog and the About box.
        /// </summary>
        private void BuildLeft(Panel left)
        {
            // 串口设置
            var gbPort = new GroupBox { Text = " 串口设置 ", Left = 10, Top = 6, Width = 285, Height = 190, BackColor = C_BG };
            AddLabel(gbPort, "端口", 12, 22);
            cmbPort = AddCombo(gbPort, 80, 22, 112);
            var btnRef = AddButton(gbPort, "刷新", 200, 22, 60, 24);
            btnRef.Click += (s, e) => RefreshPorts();
            AddLabel(gbPort, "波特率", 12, 50);
            cmbBaud = AddCombo(gbPort, 80, 50, 158);
            cmbBaud.Items.AddRange(new object[] { "1200", "2400", "4800", "9600", "19200", "38400", "57600", "115200" });
            cmbBaud.SelectedItem = "9600";
            AddLabel(gbPort, "数据位", 12, 78);
            cmbData = AddCombo(gbPort, 80, 78, 158);
            cmbData.Items.AddRange(new object[] { "8", "7", "6", "5" });
            cmbData.SelectedItem = "8";
            AddLabel(gbPort, "校验位", 12, 106);
            cmbParity = AddCombo(gbPort, 80, 106, 158);
            cmbParity.Items.AddRange(new object[] { "无(N)", "偶(E)", "奇(O)" });
            cmbParity.SelectedItem = "无(N)";
            AddLabel(gbPort, "停止位", 12, 134);
            cmbStop = AddCombo(gbPort, 80, 134, 158);
            cmbStop.Items.AddRange(new object[] { "1", "1.5", "2" });
            cmbStop.SelectedItem = "1";
            btnConnect = new Button { Text = "连接设备", Left = 12, Top = 160, Width = 260, Height = 24, BackColor = C_DARK_GREEN, ForeColor = Color.White };
            MakeFlat(btnConnect);
            btnConnect.Click += delegate { ToggleConnect(); };
            gbPort.Controls.Add(btnConnect);
            left.Controls.Add(gbPort);

            // 读取设置
            var gbRead = new GroupBox { Text = " 读取设置 ", Left = 10, Top = 204, Width = 285, Height = 158, BackColor = C_BG };
            AddLabel(gbRead, "从站地址", 12, 20);
            entSlave = AddText(gbRead, 80, 10, 158);
            entSlave.Text = "1";
            AddLabel(gbRead, "间隔ms", 12, 50);
            entInterval = AddText(gbRead, 80, 40, 158);
            entInterval.Text = "1000";
            btnRead = AddButton(gbRead, "读取一次", 12, 76, 125, 28);
            btnRead.Click += delegate { ReadOnce(); };
            btnPoll = AddButton(gbRead, "开始轮询", 147, 76, 125, 28);
            btnPoll.Click += delegate { TogglePoll(); };
            var hint = new Label { Text = "位移量：40001（0x0000），功能码 03，只读", Left = 12, Top = 114, Width = 260, Height = 20, ForeColor = C_GRAY, BackColor = C_BG, Font = new Font("Microsoft YaHei", 8f) };
            gbRead.Controls.Add(hint);
            left.Controls.Add(gbRead);

            // 数据
            var gbData = new GroupBox { Text = " 数据 ", Left = 10, Top = 370, Width = 285, Height = 116, BackColor = C_BG };
            btnReset = AddButton(gbData, "复位统计与曲线", 12, 20, 260, 28);
            btnReset.Click += delegate { ResetStats(true); };
            btnExport = AddButton(gbData, "导出位移记录 CSV", 12, 56, 260, 28);
            btnExport.Click += delegate { ExportCsv(); };
            left.Controls.Add(gbData);

            // 说明文字
            var note = new Label { Text = "量程 0~50/75/100/125/150mm\r\n分辨率 0.01mm    精度 0.05mm", Left = 12, Top = 496, Width = 270, Height = 40, ForeColor = C_GRAY, BackColor = C_BG, Font = new Font("Microsoft YaHei", 8f) };
            left.Controls.Add(note);

            // 底部按钮
            var btnHelp = AddButton(left, "使用说明", 12, 540, 125, 28);
            btnHelp.Click += delegate { new FruitHelpForm().ShowDialog(this); };
            var btnAbout = AddButton(left, "关于本软件", 147, 540, 125, 28);
            btnAbout.Click += delegate { ShowAbout(); };
        }

        /// <summary>
        /// Builds the live value card, the five-cell statistics row and the trend panel. Their
        /// widths are then fitted to the panel by LayoutShow, which runs now and again on every
        /// resize.
        /// </summary>
        private void BuildShow(Panel show)
        {
            // 实时位移数值卡片
            var card = new Panel { Left = 12, Top = 8, Width = 491, Height = 148, BackColor = Color.FromArgb(240, 246, 238) };
            pnlCard = card;
            card.Paint += delegate (object s, PaintEventArgs e)
            {
                using (var p = new Pen(Color.FromArgb(198, 216, 192)))
                {
                    e.Graphics.DrawRectangle(p, 0, 0, card.Width - 1, card.Height - 1);
                }
            };
            var lblCap = new Label { Text = "实时位移（果实 / 茎杆膨胀量）", Left = 14, Top = 10, AutoSize = true, ForeColor = C_TEAL, BackColor = card.BackColor, Font = new Font("Microsoft YaHei", 9f, FontStyle.Bold) };
            lblMm = new Label { Text = "0.00", Left = 14, Top = 28, AutoSize = true, ForeColor = C_DARK_GREEN, BackColor = card.BackColor, Font = new Font("Microsoft YaHei", 40f, FontStyle.Bold) };
            lblUnit = new Label { Text = "mm", Left = 150, Top = 68, Width = 70, Height = 26, AutoSize = false, TextAlign = ContentAlignment.MiddleLeft, ForeColor = C_GRAY, BackColor = card.BackColor, Font = new Font("Microsoft YaHei", 14f) };
            lblRaw = new Label { Text = "原始寄存器  —        0x----", Left = 14, Top = 116, AutoSize = true, ForeColor = Color.FromArgb(51, 51, 51), BackColor = card.BackColor, Font = new Font("Microsoft YaHei", 9f) };
            lblTime = new Label { Text = "等待读取", Left = 300, Top = 116, Width = 178, Height = 20, TextAlign = ContentAlignment.MiddleRight, ForeColor = C_GRAY, BackColor = card.BackColor, Font = new Font("Microsoft YaHei", 8f) };
            card.Controls.Add(lblCap);
            card.Controls.Add(lblMm);
            card.Controls.Add(lblUnit);
            card.Controls.Add(lblRaw);
            card.Controls.Add(lblTime);
            show.Controls.Add(card);

            // 统计行
            var stats = new Panel { Left = 12, Top = 164, Width = 491, Height = 82, BackColor = Color.White };
            pnlStats = stats;
            string[] capNames = { "起始值", "变化量", "最大值", "最小值", "采样数" };
            for (int i = 0; i < 5; i++)
            {
                var cell = new Panel { Left = 6 + i * 97, Top = 4, Width = 91, Height = 74, BackColor = C_SOFT };
                var cap = new Label { Text = capNames[i], Left = 0, Top = 8, Width = 91, Height = 18, TextAlign = ContentAlignment.MiddleCenter, ForeColor = C_GRAY, BackColor = C_SOFT, Font = new Font("Microsoft YaHei", 8f) };
                var val = new Label { Text = "—", Left = 0, Top = 30, Width = 91, Height = 30, TextAlign = ContentAlignment.MiddleCenter, ForeColor = C_DARK_GREEN, BackColor = C_SOFT, Font = new Font("Microsoft YaHei", 12f, FontStyle.Bold) };
                cell.Controls.Add(cap);
                cell.Controls.Add(val);
                stats.Controls.Add(cell);
                statValue[i] = val;
            }
            show.Controls.Add(stats);

            // 趋势曲线
            pnlTrend = new Panel { Left = 12, Top = 254, Width = 491, Height = 336, BackColor = Color.White };
            pnlTrend.Paint += PaintTrend;
            pnlTrend.Resize += delegate { pnlTrend.Invalidate(); };
            show.Controls.Add(pnlTrend);

            show.Resize += delegate { LayoutShow(show); };
            LayoutShow(show);
        }

        /// <summary>
        /// Stretches the card, statistics row and trend panel to the panel width minus 12 px on
        /// each side. The trend panel also gets the height left below its fixed Top of 254.
        /// </summary>
        private void LayoutShow(Panel show)
        {
            int cw = show.ClientSize.Width, ch = show.ClientSize.Height;
            // Below 320×400 the layout is left as it is, which avoids negative or tiny sizes while
            // the form is being created or minimized.
            if (cw < 320 || ch < 400) return;
            if (pnlCard != null) pnlCard.Width = cw - 24;
            if (lblTime != null) lblTime.Left = pnlCard.Width - lblTime.Width - 14;
            if (pnlStats != null) pnlStats.Width = cw - 24;
            if (pnlTrend != null)
            {
                pnlTrend.Width = cw - 24;
                // For example, with a client height of 600 the trend panel gets 600 − 254 − 10 =
                // 336 px. It never drops below 120 px.
                pnlTrend.Height = Math.Max(120, ch - pnlTrend.Top - 10);
                pnlTrend.Invalidate();
            }
        }

        /// <summary>
        /// Builds the zero, address, device baud and search groups of the right column, wired to
        /// DoZero, DoSetAddress, DoSetBaud and SearchDevice.
        /// </summary>
        private void BuildSide(Panel side)
        {
            var gbZero = new GroupBox { Text = " 传感器调零 ", Left = 8, Top = 6, Width = 284, Height = 112, BackColor = C_BG };
            var zeroTip = new Label { Text = "把当前位移设为 0（写 40081 = 0xA55A）。\r\n请先装好果实、读数稳定后再执行。", Left = 12, Top = 20, Width = 258, Height = 34, ForeColor = C_GRAY, BackColor = C_BG, Font = new Font("Microsoft YaHei", 8f) };
            gbZero.Controls.Add(zeroTip);
            btnZero = new Button { Text = "执行调零", Left = 12, Top = 62, Width = 260, Height = 30, BackColor = C_DARK_GREEN, ForeColor = Color.White };
            MakeFlat(btnZero);
            btnZero.Click += delegate { DoZero(); };
            gbZero.Controls.Add(btnZero);
            side.Controls.Add(gbZero);

            var gbAddr = new GroupBox { Text = " 设备地址（42001） ", Left = 8, Top = 126, Width = 284, Height = 116, BackColor = C_BG };
            AddLabel(gbAddr, "新地址", 12, 24);
            entNewAddr = AddText(gbAddr, 80, 14, 90);
            entNewAddr.Text = "1";
            var hint1 = new Label { Text = "1~254，出厂 1", Left = 178, Top = 24, AutoSize = true, ForeColor = C_GRAY, BackColor = C_BG, Font = new Font("Microsoft YaHei", 8f) };
            gbAddr.Controls.Add(hint1);
            btnSetAddr = new Button { Text = "写入新地址", Left = 12, Top = 66, Width = 260, Height = 30, BackColor = C_GREEN, ForeColor = Color.White };
            MakeFlat(btnSetAddr);
            btnSetAddr.Click += delegate { DoSetAddress(); };
            gbAddr.Controls.Add(btnSetAddr);
            side.Controls.Add(gbAddr);

            var gbBaud = new GroupBox { Text = " 设备波特率（42002） ", Left = 8, Top = 250, Width = 284, Height = 116, BackColor = C_BG };
            AddLabel(gbBaud, "波特率", 12, 24);
            cmbDevBaud = AddCombo(gbBaud, 80, 20, 110);
            cmbDevBaud.Items.AddRange(new object[] { "2400", "4800", "9600" });
            cmbDevBaud.SelectedItem = "9600";
            var hint2 = new Label { Text = "出厂 9600", Left = 198, Top = 24, AutoSize = true, ForeColor = C_GRAY, BackColor = C_BG, Font = new Font("Microsoft YaHei", 8f) };
            gbBaud.Controls.Add(hint2);
            btnSetBaud = new Button { Text = "写入波特率", Left = 12, Top = 66, Width = 260, Height = 30, BackColor = C_GREEN, ForeColor = Color.White };
            MakeFlat(btnSetBaud);
            btnSetBaud.Click += delegate { DoSetBaud(); };
            gbBaud.Controls.Add(btnSetBaud);
            side.Controls.Add(gbBaud);

            var gbSearch = new GroupBox { Text = " 自动搜索设备 ", Left = 8, Top = 374, Width = 284, Height = 130, BackColor = C_BG };
            var sTip = new Label { Text = "依次扫描 9600 / 4800 / 2400 波特率\r\n与地址 1~20（出厂地址 1、9600）", Left = 12, Top = 20, Width = 258, Height = 34, ForeColor = C_GRAY, BackColor = C_BG, Font = new Font("Microsoft YaHei", 8f) };
            gbSearch.Controls.Add(sTip);
            btnSearch = new Button { Text = "开始搜索", Left = 12, Top = 58, Width = 260, Height = 28, BackColor = C_GREEN, ForeColor = Color.White };
            MakeFlat(btnSearch);
            btnSearch.Click += delegate { SearchDevice(); };
            gbSearch.Controls.Add(btnSearch);
            lblSearch = new Label { Text = "—", Left = 12, Top = 92, Width = 258, Height = 20, ForeColor = C_TEAL, BackColor = C_BG, Font = new Font("Microsoft YaHei", 8f) };
            gbSearch.Controls.Add(lblSearch);
            side.Controls.Add(gbSearch);
        }

        // ---------------- UI 辅助 ----------------
        private static void MakeFlat(Button b)
        {
            b.FlatStyle = FlatStyle.Flat;
            b.FlatAppearance.BorderSize = 0;
            b.Font = new Font("Microsoft YaHei", 9f, FontStyle.Bold);
            b.Cursor = Cursors.Hand;
        }

        /// <summary>
        /// The label copies the parent's BackColor so it blends into the group box fill.
        /// </summary>
        private static Label AddLabel(Control parent, string text, int x, int y)
        {
            var l = new Label { Text = text, Left = x, Top = y, AutoSize = true, BackColor = parent.BackColor, Font = new Font("Microsoft YaHei", 9f) };
            parent.Controls.Add(l);
            return l;
        }
        /// <summary>
        /// DropDownList limits the combo to its own items, so Connect and DoSetBaud only ever parse
        /// values from the lists.
        /// </summary>
        private static ComboBox AddCombo(Control parent, int x, int y, int w)
        {
            var c = new ComboBox { Left = x, Top = y, Width = w, DropDownStyle = ComboBoxStyle.DropDownList };
            parent.Controls.Add(c);
            return c;
        }
        private static TextBox AddText(Control parent, int x, int y, int w)
        {
            var t = new TextBox { Left = x, Top = y, Width = w };
            parent.Controls.Add(t);
            return t;
        }
        /// <summary>
        /// The standard secondary button: flat, white, with a soft green border. MakeFlat is used
        /// instead for the solid coloured action buttons.
        /// </summary>
        private static Button AddButton(Control parent, string text, int x, int y, int w, int h)
        {
            var b = new Button { Text = text, Left = x, Top = y, Width = w, Height = h, FlatStyle = FlatStyle.Flat, BackColor = Color.White, Font = new Font("Microsoft YaHei", 9f) };
            b.FlatAppearance.BorderColor = Color.FromArgb(180, 200, 175);
            parent.Controls.Add(b);
            return b;
        }

        // ================== 串口管理 ==================
        private void RefreshPorts()
        {
            // When no port exists, a placeholder item is added instead. Connect and SearchDevice
            // reject it because its text contains the word for serial port.
            string[] names = SerialPort.GetPortNames();
            cmbPort.Items.Clear();
            if (names.Length == 0)
            {
                cmbPort.Items.Add("（未检测到串口）");
                cmbPort.SelectedIndex = 0;
            }
            else
            {
                foreach (string n in names) cmbPort.Items.Add(n);
                cmbPort.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// The open state of sp alone decides the action, so the connect button toggles.
        /// </summary>
        private void ToggleConnect()
        {
            if (sp != null && sp.IsOpen) Disconnect(); else Connect();
        }

        /// <summary>
        /// Opens the port with the left-column settings and starts CommLoop. Reads queued after
        /// this point are handled, and DoSetBaud and DoSearch call it again to reconnect with new
        /// settings.
        /// </summary>
        private void Connect()
        {
            // Rejects the no-port placeholder.
            if (cmbPort.SelectedItem == null || cmbPort.Text.Contains("串口"))
            {
                Msg("请先选择有效的串口端口");
                return;
            }
            // Only the first space-separated token is used as the port name, so any text after a
            // space is dropped.
            string portName = cmbPort.Text.Split(' ')[0].Trim();
            int baud, databits;
            if (!int.TryParse(cmbBaud.Text, out baud) || !int.TryParse(cmbData.Text, out databits))
            {
                Msg("串口参数无效");
                return;
            }
            // Parity and stop bits are matched on the combo text. Any text that does not match
            // falls back to None and One.
            Parity par = cmbParity.Text.Contains("偶") ? Parity.Even : cmbParity.Text.Contains("奇") ? Parity.Odd : Parity.None;
            StopBits sb = cmbStop.Text == "1.5" ? StopBits.OnePointFive : cmbStop.Text == "2" ? StopBits.Two : StopBits.One;
            try
            {
                // 900 ms read and write timeouts bound each ReadByte in ReceiveFrame, so a silent
                // device ends a read with a timeout message instead of hanging the comm thread.
                sp = new SerialPort(portName, baud, par, databits, sb);
                sp.ReadTimeout = 900;
                sp.WriteTimeout = 900;
                sp.Open();
                sp.DiscardInBuffer();
                sp.DiscardOutBuffer();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "无法打开串口 " + portName + "：\n" + ex.Message, "连接失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
                sp = null;
                return;
            }
            // running must be set before the thread starts, or CommLoop would see false and exit
            // at once.
            running = true;
            commThread = new Thread(CommLoop);
            commThread.IsBackground = true;
            commThread.Start();
            SetConnectedUi(true);
            AppendLog("已连接 " + portName + " @ " + baud + "bps " + databits + "数据位 " + (par == Parity.None ? "无校验" : par == Parity.Even ? "偶校验" : "奇校验") + " " + sb + "停止位", C_TEAL);
        }

        /// <summary>
        /// Stops polling and the comm thread, then closes the port. The thread gets up to 1.5 s to
        /// finish its current exchange before the port is closed under it.
        /// </summary>
        private void Disconnect()
        {
            pollOn = false;
            running = false;
            if (commThread != null)
            {
                try { commThread.Join(1500); } catch { }
                commThread = null;
            }
            if (sp != null && sp.IsOpen)
            {
                try { sp.Close(); } catch { }
            }
            SetConnectedUi(false);
            SetPollBtn(false);
            AppendLog("已断开连接", Color.FromArgb(51, 51, 51));
        }

        /// <summary>
        /// Can be called from any thread. Off the UI thread it re-posts itself through BeginInvoke
        /// and returns without waiting.
        /// </summary>
        private void SetConnectedUi(bool on)
        {
            if (InvokeRequired)
            {
                BeginInvoke((MethodInvoker)delegate { SetConnectedUi(on); });
                return;
            }
            btnConnect.Text = on ? "断开连接" : "连接设备";
            btnConnect.BackColor = on ? C_RED : C_DARK_GREEN;
            statusLbl.Text = on ? "● 已连接" : "● 未连接";
            statusLbl.ForeColor = on ? Color.FromArgb(172, 232, 164) : Color.FromArgb(255, 179, 179);
            btnPoll.Enabled = on;
        }

        /// <summary>
        /// Shows a warning and returns false when no port is open. Every button handler that talks
        /// to the device calls it first.
        /// </summary>
        private bool CheckConnected()
        {
            if (sp == null || !sp.IsOpen)
            {
                MessageBox.Show(this, "请先连接传感器后再操作。", "未连接", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns the slave address from the text box when it is an integer in 1..254. Otherwise
        /// it returns -1, which callers treat as invalid.
        /// </summary>
        private int SlaveAddr()
        {
            int a;
            if (!int.TryParse(entSlave.Text.Trim(), out a) || a < 1 || a > 254) return -1;
            return a;
        }

        // ================== 通信线程 ==================
        private void CommLoop()
        {
            // poll holds the active polling command, or null when not polling. Only this thread
            // changes it, so it needs no lock.
            CommCmd poll = null;
            DateTime nextPoll = DateTime.MinValue;
            while (running)
            {
                // Drains every queued command before the next poll check, so a stop queued by the
                // UI takes effect before another poll read is sent.
                for (; ; )
                {
                    CommCmd cmd;
                    lock (queueLock)
                    {
                        // The queue lock is held only to dequeue. The command is run outside the
                        // lock so Enqueue on the UI thread never waits for serial I/O.
                        if (cmdQueue.Count == 0) break;
                        cmd = cmdQueue.Dequeue();
                    }
                    // A single read error is only logged. It does not affect polling.
                    if (cmd.Type == 0)
                    {
                        try { DoReadFruit(cmd.Slave); }
                        catch (Exception ex) { AppendLog("读取异常：" + ex.Message, C_RED); }
                    }
                    else if (cmd.Type == 2)
                    {
                        // Starting a poll makes it due at once, so the first reading comes on this
                        // same pass. A later start command replaces the previous poll settings.
                        poll = cmd;
                        pollOn = true;
                        nextPoll = DateTime.Now;
                        SetPollBtn(true);
                        AppendLog("开始轮询：从站 " + cmd.Slave + "，间隔 " + cmd.Interval + "ms", Color.FromArgb(51, 51, 51));
                    }
                    else if (cmd.Type == 3)
                    {
                        poll = null;
                        pollOn = false;
                        SetPollBtn(false);
                        AppendLog("已停止轮询", Color.FromArgb(51, 51, 51));
                    }
                    // Leaves straight away if Disconnect or FormClosing cleared running while
                    // commands were being handled.
                    if (!running) return;
                }
                if (poll != null && DateTime.Now >= nextPoll)
                {
                    // A poll read that throws (for example because the port was closed) stops
                    // polling entirely. Failed replies are only logged inside DoReadFruit and do
                    // not throw.
                    try { DoReadFruit(poll.Slave); }
                    catch (Exception ex)
                    {
                        AppendLog("轮询读取异常：" + ex.Message, C_RED);
                        poll = null;
                        pollOn = false;
                        SetPollBtn(false);
                        continue;
                    }
                    // The next poll is timed from the end of this read, so the real period is the
                    // interval plus the exchange time.
                    nextPoll = DateTime.Now.AddMilliseconds(poll.Interval);
                }
                // The sleep is the time left until the next poll, or 50 ms when idle, kept within
                // 10..150 ms. For example, with a 1000 ms interval the loop wakes about every 150
                // ms to check the queue, then sleeps the last few tens of ms before the read.
                int msw = poll == null ? 50 : (int)(nextPoll - DateTime.Now).TotalMilliseconds;
                if (msw < 10) msw = 10;
                Thread.Sleep(Math.Min(msw, 150));
            }
        }

        // 读取位移量：40001（REG_DISP）
        private void DoReadFruit(int slave)
        {
            // Holding spLock for the whole exchange keeps a concurrent WriteReg from the UI thread
            // from sending between this request and its reply.
            lock (spLock)
            {
                // Stale bytes are discarded first, so ReceiveFrame starts on the reply to this
                // request.
                sp.DiscardInBuffer();
                // Asks for one register at the displacement offset with function 03.
                byte[] req = ModbusCore.BuildRead(slave, FC_READ_HOLDING, REG_DISP, 1);
                sp.Write(req, 0, req.Length);
                AppendLog("TX " + ModbusCore.Hex(req), C_DARK_GREEN);
                byte[] raw; string err;
                // Each failure step (no frame, parse error, zero registers) is only logged and
                // returns without a sample, so the statistics stay as they were.
                if (!ReceiveFrame(slave, out raw, out err))
                {
                    AppendLog("RX 无数据：" + err, C_RED);
                    return;
                }
                AppendLog("RX " + ModbusCore.Hex(raw), C_GREEN);
                List<int> regs; string e2;
                if (!ModbusCore.ParseResponse(raw, FC_READ_HOLDING, out regs, out e2))
                {
                    AppendLog("解析失败：" + e2, C_RED);
                    return;
                }
                if (regs.Count < 1)
                {
                    AppendLog("解析失败：无数据", C_RED);
                    return;
                }
                // Only the first register is used. It is passed on as the unsigned 0..65535 value
                // produced by ParseResponse.
                OnSample(regs[0]);
            }
        }

        // 按功能码读取一帧响应
        private bool ReceiveFrame(int slave, out byte[] raw, out string err)
        {
            // Reads one reply frame byte by byte and sizes it from the function code, then returns
            // the raw bytes for ParseResponse to check. Error text goes to err.
            raw = null;
            err = null;
            try
            {
                int b;
                for (; ; )
                {
                    // Each ReadByte waits up to the port's ReadTimeout. A timeout throws and is
                    // turned into an error message by the catch below.
                    b = sp.ReadByte();
                    if (b < 0) { err = "接收超时（无响应）"; return false; }
                    // Bytes before the expected slave address are skipped, which drops noise or
                    // echoes before the frame starts.
                    if (b != slave) continue;
                    int func = sp.ReadByte();
                    if (func < 0) { err = "接收超时（帧头不完整）"; return false; }
                    // A function byte with the high bit set marks a Modbus exception reply.
                    bool exc = (func & 0x80) != 0;
                    // Write replies echo address, value or quantity, so their frames have a fixed
                    // length. Read replies carry a byte count instead.
                    bool fixedFunc = (func == ModbusCore.FC_WRITE_COIL || func == ModbusCore.FC_WRITE_REG || func == ModbusCore.FC_WRITE_MULTI_COILS || func == ModbusCore.FC_WRITE_MULTI_REGS);
                    bool normalFunc = (func >= ModbusCore.FC_READ_COILS && func <= ModbusCore.FC_READ_INPUT);
                    // If the byte after the address is not a known function code, that address
                    // byte was not a frame start, so the scan goes back to looking for the
                    // address.
                    if (!exc && !fixedFunc && !normalFunc) continue; // 帧头重同步
                    if (exc)
                    {
                        // An exception frame is always 5 bytes: address, function, exception code
                        // and a 2-byte CRC.
                        raw = new byte[5];
                        raw[0] = (byte)b;
                        raw[1] = (byte)func;
                        for (int i = 2; i < 5; i++)
                        {
                            int x = sp.ReadByte();
                            if (x < 0) { err = "接收超时（异常帧不完整）"; return false; }
                            raw[i] = (byte)x;
                        }
                        return true;
                    }
                    if (fixedFunc)
                    {
                        // A write echo is always 8 bytes: address, function, two 2-byte fields and
                        // a 2-byte CRC.
                        raw = new byte[8];
                        raw[0] = (byte)b;
                        raw[1] = (byte)func;
                        for (int i = 2; i < 8; i++)
                        {
                            int x = sp.ReadByte();
                            if (x < 0) { err = "接收超时（响应帧不完整）"; return false; }
                            raw[i] = (byte)x;
                        }
                        return true;
                    }
                    // A read reply is address, function, byte count, that many data bytes and a
                    // 2-byte CRC. For one register, count is 2, giving 7 bytes.
                    int cnt = sp.ReadByte();
                    if (cnt < 0) { err = "接收超时（无字节计数）"; return false; }
                    raw = new byte[cnt + 5];
                    raw[0] = (byte)b;
                    raw[1] = (byte)func;
                    raw[2] = (byte)cnt;
                    for (int i = 3; i < cnt + 5; i++)
                    {
                        int x = sp.ReadByte();
                        if (x < 0) { err = "接收超时（数据帧不完整）"; return false; }
                        raw[i] = (byte)x;
                    }
                    // The CRC is not checked here. ParseResponse receives the whole frame, CRC
                    // included.
                    return true;
                }
            }
            catch (TimeoutException) { err = "接收超时"; return false; }
            catch (Exception ex) { err = "串口错误：" + ex.Message; return false; }
        }

        // 写单个寄存器
        private bool WriteReg(int slave, int addr, int value, string what)
        {
            // Runs on the calling UI thread and blocks it for the exchange. spLock keeps the
            // exchange from overlapping a comm-thread read, and a poll that is due waits until the
            // write finishes.
            lock (spLock)
            {
                try
                {
                    sp.DiscardInBuffer();
                    // Builds a function 06 request with the register offset and the 16-bit value
                    // to store.
                    byte[] req = ModbusCore.BuildWriteReg(slave, addr, value);
                    sp.Write(req, 0, req.Length);
                    AppendLog("TX " + ModbusCore.Hex(req), C_DARK_GREEN);
                    byte[] raw; string err;
                    // The reply is read with the same slave address as the request. A device that
                    // answers from another address is therefore treated as silent until the
                    // timeout.
                    if (!ReceiveFrame(slave, out raw, out err))
                    {
                        AppendLog("RX 无数据：" + err, C_RED);
                        return false;
                    }
                    AppendLog("RX " + ModbusCore.Hex(raw), C_GREEN);
                    List<int> rs; string e2;
                    // The reply must parse as a function 06 response. An exception reply or a bad
                    // frame makes this return false.
                    if (!ModbusCore.ParseResponse(raw, FC_WRITE_REG, out rs, out e2))
                    {
                        AppendLog(what + "失败：" + e2, C_RED);
                        return false;
                    }
                    AppendLog(what + "成功（寄存器 " + addr + " = " + value + "）", C_TEAL);
                    return true;
                }
                catch (Exception ex)
                {
                    AppendLog(what + "异常：" + ex.Message, C_RED);
                    return false;
                }
            }
        }

        // ================== 数据处理 ==================
        private void OnSample(int raw)
        {
            // The register holds displacement × 100, so a raw value of 1234 becomes 12.34 mm.
            double mm = raw / 100.0;
            // Samples and statistics change together under dataLock, so the UI and export
            // snapshots never see a new sample with stale max or min values.
            lock (dataLock)
            {
                samples.Add(new Sample { Time = DateTime.Now, Raw = raw, Mm = mm });
                // The first sample after startup or ResetStats sets the start, maximum and minimum
                // to its own value. Later samples only widen the range.
                if (!hasData)
                {
                    firstMm = mm;
                    maxMm = mm;
                    minMm = mm;
                    hasData = true;
                }
                else
                {
                    if (mm > maxMm) maxMm = mm;
                    if (mm < minMm) minMm = mm;
                }
                lastMm = mm;
                lastRaw = raw;
            }
            // Called on the comm thread. UpdateDisplay sends itself to the UI thread.
            UpdateDisplay();
        }

        /// <summary>
        /// Refreshes the value card and statistics from one consistent copy of the shared fields,
        /// then asks the trend panel to repaint.
        /// </summary>
        private void UpdateDisplay()
        {
            // Off the UI thread it re-posts itself without waiting, so the comm thread never
            // blocks on the UI.
            if (InvokeRequired) { BeginInvoke((MethodInvoker)UpdateDisplay); return; }
            double f, mx, mn, cur;
            int cnt;
            lock (dataLock)
            {
                f = firstMm;
                mx = maxMm;
                mn = minMm;
                cur = lastMm;
                cnt = samples.Count;
            }
            // The value is shown with two decimals, matching the 0.01 mm resolution.
            lblMm.Text = cur.ToString("F2");
            // The unit label follows the measured width of the large number, so "mm" stays 10 px
            // after it whether the value is 0.00 or 123.45.
            int textW = TextRenderer.MeasureText(lblMm.Text, lblMm.Font).Width;
            lblUnit.Left = lblMm.Left + textW + 10;
            lblUnit.Top = lblMm.Top + lblMm.Height - lblUnit.Height - 12;
            lblRaw.Text = "原始寄存器  " + lastRaw + "        0x" + lastRaw.ToString("X4");
            lblTime.Text = DateTime.Now.ToString("HH:mm:ss");
            statValue[0].Text = f.ToString("F2");
            // The change is the current value minus the first value since the last reset. For
            // example, a start of 10.00 and a current of 10.35 shows +0.35 in green.
            double delta = cur - f;
            statValue[1].Text = (delta >= 0 ? "+" : "") + delta.ToString("F2");
            // Changes within ±0.0001 mm count as no change and are shown in grey, so
            // floating-point noise does not flash red or green.
            statValue[1].ForeColor = delta > 0.0001 ? C_GREEN : (delta < -0.0001 ? C_RED : C_GRAY);
            statValue[2].Text = mx.ToString("F2");
            statValue[3].Text = mn.ToString("F2");
            statValue[4].Text = cnt.ToString();
            pnlTrend.Invalidate();
        }

        // 复位统计与曲线
        private void ResetStats(bool confirm)
        {
            // With confirm false (as DoZero uses it) the question is skipped. Otherwise anything
            // but OK leaves everything as it was.
            if (confirm && MessageBox.Show(this, "清空已有统计、曲线和记录？\n（已导出的 CSV 不受影响）", "复位", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK)
                return;
            // Clearing hasData makes the next sample become the new start, maximum and minimum.
            lock (dataLock)
            {
                samples.Clear();
                hasData = false;
                firstMm = maxMm = minMm = lastMm = 0;
                lastRaw = 0;
            }
            // The labels go back to the placeholder text set in BuildShow. This runs on the UI
            // thread because it is called only from button handlers.
            lblMm.Text = "0.00";
            lblRaw.Text = "原始寄存器  —        0x----";
            lblTime.Text = "等待读取";
            for (int i = 0; i < 5; i++)
            {
                statValue[i].Text = "—";
                statValue[i].ForeColor = C_DARK_GREEN;
            }
            pnlTrend.Invalidate();
        }

        // 趋势曲线（最近 300 点）
        private void PaintTrend(object sender, PaintEventArgs e)
        {
            // Exceptions from drawing are appended to paint.log beside the executable instead of
            // leaving the Paint handler. If the log write also fails, it is ignored.
            try { PaintTrendCore(e.Graphics); }
            catch (Exception ex)
            {
                try { File.AppendAllText(Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "paint.log"), DateTime.Now.ToString("HH:mm:ss") + " " + ex + "\r\n"); }
                catch { }
            }
        }

        /// <summary>
        /// Draws the frame and title, then the placeholder text or a grid, five Y labels, the line
        /// with its filled area, a marker on the newest point and the two end times.
        /// </summary>
        private void PaintTrendCore(Graphics g)
        {
            // Anti-aliasing smooths the sloped curve segments and the end marker.
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.Clear(Color.White);
            int pw = pnlTrend.Width, ph = pnlTrend.Height;
            using (var outer = new Pen(Color.FromArgb(220, 228, 216))) g.DrawRectangle(outer, 0, 0, pw - 1, ph - 1);
            using (var f = new Font("Microsoft YaHei", 9f, FontStyle.Bold))
            using (var b = new SolidBrush(C_DARK_GREEN))
                g.DrawString("位移趋势（mm）", f, b, 10, 7);
            // The plot area leaves 54 px on the left for Y labels, 30 px at the top for the title
            // and 32 px at the bottom for the time labels. For example, a 491×336 panel gives a
            // 419×274 plot.
            Rectangle plot = new Rectangle(54, 30, pw - 72, ph - 62);
            // If the panel is too small to plot, only the frame and title are drawn.
            if (plot.Width < 60 || plot.Height < 40) return;
            List<Sample> snap;
            // Drawing works on a copy taken under dataLock, so OnSample on the comm thread can
            // keep adding while the curve is drawn.
            lock (dataLock) { snap = new List<Sample>(samples); }
            using (var bd = new Pen(Color.FromArgb(170, 188, 164)))
                g.DrawRectangle(bd, plot);
            // A line needs at least two points, so with zero or one sample the centred hint is
            // drawn instead.
            if (snap.Count < 2)
            {
                using (var f = new Font("Microsoft YaHei", 10f))
                using (var b = new SolidBrush(Color.FromArgb(140, 152, 138)))
                {
                    SizeF sz = g.MeasureString("等待数据…  连接设备后点【读取一次】或【开始轮询】", f);
                    g.DrawString("等待数据…  连接设备后点【读取一次】或【开始轮询】", f, b, plot.Left + (plot.Width - sz.Width) / 2f, plot.Top + (plot.Height - sz.Height) / 2f);
                }
                return;
            }
            using (var gridPen = new Pen(Color.FromArgb(214, 223, 209)))
            {
                // Three horizontal grid lines split the plot into quarters. They line up with the
                // five Y labels drawn below.
                for (int i = 1; i < 4; i++)
                {
                    int gy = plot.Top + plot.Height * i / 4;
                    g.DrawLine(gridPen, plot.Left, gy, plot.Right, gy);
                }
            }
            // Only the newest 300 samples are plotted. start is the index of the first of them in
            // the copy.
            int npts = Math.Min(300, snap.Count);
            int start = snap.Count - npts;
            double minV = double.MaxValue, maxV = double.MinValue;
            for (int i = start; i < snap.Count; i++)
            {
                if (snap[i].Mm < minV) minV = snap[i].Mm;
                if (snap[i].Mm > maxV) maxV = snap[i].Mm;
            }
            // The Y range comes from the visible window only, so old extremes scrolled off the
            // left do not flatten the curve.
            double span = maxV - minV;
            // Ranges under 0.2 mm are widened to 0.2 mm around their midpoint, which keeps a
            // steady reading from turning into a full-height zig-zag. For example, values
            // 5.00..5.10 give the axis 4.95..5.15.
            if (span < 0.2)
            {
                double mid = (maxV + minV) / 2.0;
                minV = mid - 0.1;
                maxV = mid + 0.1;
                span = 0.2;
            }
            else
            {
                // Wider ranges get 15% headroom on each side. For example, 5.00..7.00 (span 2)
                // becomes 4.70..7.30 (span 2.6).
                double pad = span * 0.15;
                minV -= pad;
                maxV += pad;
                span = maxV - minV;
            }
            using (var f = new Font("Consolas", 8f))
            using (var b = new SolidBrush(C_GRAY))
            {
                // The labels run from maxV at the top edge to minV at the bottom, stepping by a
                // quarter of the span. Each is vertically centred on its grid line.
                for (int i = 0; i <= 4; i++)
                {
                    double v = maxV - span * i / 4.0;
                    int gy = plot.Top + plot.Height * i / 4;
                    string s2 = v.ToString("F2");
                    SizeF sz = g.MeasureString(s2, f);
                    g.DrawString(s2, f, b, plot.Left - sz.Width - 6, gy - sz.Height / 2f);
                }
            }
            PointF[] pts = new PointF[npts];
            for (int i = 0; i < npts; i++)
            {
                double v = snap[start + i].Mm;
                // X spreads the points evenly over the plot width by index, not by time. Point 0
                // sits on the left edge and the last point on the right edge.
                float px = plot.Left + (npts == 1 ? 0 : (float)plot.Width * i / (npts - 1));
                // Y is flipped because screen Y grows downward: minV maps to the plot bottom and
                // maxV to the top.
                float py = plot.Top + plot.Height - (float)((v - minV) / span * plot.Height);
                pts[i] = new PointF(px, py);
            }
            if (npts >= 2)
            {
                using (var pn = new Pen(C_DARK_GREEN, 1.6f))
                    g.DrawLines(pn, pts);
                // The curve is closed down to just above the plot's bottom border and filled with
                // a mostly transparent shade of the line colour.
                using (var fillB = new SolidBrush(Color.FromArgb(26, 16, 102, 58)))
                {
                    List<PointF> poly = new List<PointF>(pts);
                    poly.Add(new PointF(pts[npts - 1].X, plot.Bottom - 1));
                    poly.Add(new PointF(pts[0].X, plot.Bottom - 1));
                    g.FillPolygon(fillB, poly.ToArray());
                }
                // A 7 px dot centred on the newest point marks the latest reading.
                using (var lastB = new SolidBrush(C_GREEN))
                    g.FillEllipse(lastB, pts[npts - 1].X - 3.5f, pts[npts - 1].Y - 3.5f, 7, 7);
            }
            using (var f = new Font("Microsoft YaHei", 8f))
            using (var b = new SolidBrush(C_GRAY))
            {
                // The labels show the times of the first and last visible samples, at the left and
                // right ends below the plot.
                string t1 = snap[start].Time.ToString("HH:mm:ss");
                string t2 = snap[snap.Count - 1].Time.ToString("HH:mm:ss");
                g.DrawString(t1, f, b, plot.Left, plot.Bottom + 4);
                SizeF sz = g.MeasureString(t2, f);
                g.DrawString(t2, f, b, plot.Right - sz.Width, plot.Bottom + 4);
                // When samples were dropped from the view, a note gives the shown and total
                // counts.
                if (snap.Count > npts)
                {
                    string note = "（显示最近 " + npts + " 点 / 共 " + snap.Count + " 点）";
                    g.DrawString(note, f, b, plot.Left + 70, plot.Bottom + 4);
                }
            }
        }

        // ================== 按键功能 ==================
        private void ReadOnce() { if (!CheckConnected()) return; int s = SlaveAddr(); if (s < 0) { Msg("从站地址范围 1~254"); return; } Enqueue(new CommCmd { Type = 0, Slave = s }); }

        /// <summary>
        /// While polling it only queues a stop. Otherwise it checks the address and an interval of
        /// 100..60000 ms, then queues a start. The comm thread updates the button text when it
        /// handles either command.
        /// </summary>
        private void TogglePoll()
        {
            if (!CheckConnected()) return;
            if (pollOn) { Enqueue(new CommCmd { Type = 3 }); return; }
            int s = SlaveAddr();
            if (s < 0) { Msg("从站地址范围 1~254"); return; }
            int iv;
            if (!int.TryParse(entInterval.Text.Trim(), out iv) || iv < 100 || iv > 60000) { Msg("读取间隔范围 100~60000 ms"); return; }
            Enqueue(new CommCmd { Type = 2, Slave = s, Interval = iv });
        }

        // 调零：写 40081 = 0xA55A
        private void DoZero()
        {
            // Zeroing runs on the UI thread after the user confirms. It pauses polling, writes the
            // zero value, clears the statistics, reads once and then resumes polling if it was on.
            if (!CheckConnected()) return;
            int s = SlaveAddr();
            if (s < 0) { Msg("从站地址范围 1~254"); return; }
            DialogResult r = MessageBox.Show(this, "将向传感器发送调零指令（写寄存器 40081 = 0xA55A）。\n\n当前位移读数会立即变为 0，请确认：\n1) 传感器已固定、果实（茎杆）已放置到位；\n2) 读数已稳定，没有明显跳动。\n\n确定执行调零？", "执行调零", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning);
            if (r != DialogResult.OK) return;
            // The polling state is saved so polling can be restarted after the zeroing is done.
            bool wasPoll = pollOn;
            if (wasPoll)
            {
                Enqueue(new CommCmd { Type = 3 });
                // Waits up to 30 × 50 ms = 1.5 s for the comm thread to handle the stop and clear
                // pollOn. After that it goes ahead anyway, and spLock still keeps the exchanges
                // apart.
                for (int i = 0; i < 30 && pollOn; i++) Thread.Sleep(50);
            }
            // On failure the statistics are left untouched and polling is not restarted.
            if (!WriteReg(s, REG_ZERO, ZERO_MAGIC, "调零"))
            {
                MessageBox.Show(this, "调零失败，请查看下方通信日志。", "失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            // The 400 ms pause comes before the next read.
            Thread.Sleep(400);
            // The statistics are cleared without asking, so the first reading after zeroing
            // becomes the new start value.
            ResetStats(false);
            // This read runs directly on the UI thread under spLock, not through the queue, so the
            // new reading is on screen before the success message.
            DoReadFruit(s);
            MessageBox.Show(this, "调零指令已下发（40081 = A55A），并已重新读取当前位移。", "成功", MessageBoxButtons.OK, MessageBoxIcon.Information);
            // Polling restarts with the current interval text, through PollInterval.
            if (wasPoll) Enqueue(new CommCmd { Type = 2, Slave = s, Interval = PollInterval() });
        }

        /// <summary>
        /// Returns the interval box value, or 1000 ms when it does not parse or is under 100.
        /// </summary>
        private int PollInterval()
        {
            int v;
            // For example, "abc" or "50" both give 1000, and "250" gives 250.
            if (!int.TryParse(entInterval.Text.Trim(), out v) || v < 100) return 1000;
            return v;
        }

        // 写设备地址（42001）：直接写新地址，再用新地址读回验证
        private void DoSetAddress()
        {
            // The new address is written through the current address, the slave box is switched to
            // the new one, and one read at the new address is made.
            if (!CheckConnected()) return;
            int cur = SlaveAddr();
            if (cur < 0) { Msg("当前从站地址范围 1~254"); return; }
            int nv;
            if (!int.TryParse(entNewAddr.Text.Trim(), out nv) || nv < 1 || nv > 254) { Msg("新地址范围 1~254"); return; }
            // Writing the same address is refused before any bus traffic.
            if (nv == cur) { Msg("新地址与当前地址相同，无需写入"); return; }
            DialogResult r = MessageBox.Show(this, "把设备地址从 " + cur + " 改为 " + nv + "？\n\n写入后设备立即改用新地址应答，软件会自动切换。\n总线上其它设备地址不能重复。", "修改设备地址", MessageBoxButtons.OKCancel, MessageBoxIcon.Question);
            if (r != DialogResult.OK) return;
            // A running poll is told to stop so it does not keep addressing the old slave. It is
            // restarted on the new address only if the write succeeds.
            bool wasPoll = pollOn;
            if (wasPoll) Enqueue(new CommCmd { Type = 3 });
            // The write goes to the current address, and the reply is expected from that same
            // address.
            if (!WriteReg(cur, REG_ADDR, nv, "写设备地址"))
            {
                MessageBox.Show(this, "写入地址失败，设备地址未改变。", "失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            // The slave box is updated before the check read, so later reads, polls and writes use
            // the new address.
            entSlave.Text = nv.ToString();
            // The 200 ms pause comes before the check read at the new address.
            Thread.Sleep(200);
            // A failed check read is only logged. The success message below still appears.
            DoReadFruit(nv);
            MessageBox.Show(this, "设备地址已改为 " + nv + "，输入框已同步。", "成功", MessageBoxButtons.OK, MessageBoxIcon.Information);
            if (wasPoll) Enqueue(new CommCmd { Type = 2, Slave = nv, Interval = PollInterval() });
        }

        // 写设备波特率（42002）：0-2400 1-4800 2-9600，写后设备立即切换
        private void DoSetBaud()
        {
            // The device speed is changed, then the tool disconnects and reconnects at the new
            // speed with the other port settings unchanged.
            if (!CheckConnected()) return;
            int a = SlaveAddr();
            if (a < 0) { Msg("从站地址范围 1~254"); return; }
            // The register takes the list index, not the speed itself. For example, choosing 4800
            // (index 1) writes 1, and 2400 and 9600 write 0 and 2.
            int sel = cmbDevBaud.SelectedIndex;
            if (sel < 0) { Msg("请选择目标波特率"); return; }
            int newb = (sel == 0) ? 2400 : (sel == 1) ? 4800 : 9600;
            DialogResult r = MessageBox.Show(this, "把设备波特率改为 " + newb + " bps？\n\n写入后设备立即切换波特率，当前串口将失去联系，\n软件会自动以 " + newb + " 重新连接。", "修改设备波特率", MessageBoxButtons.OKCancel, MessageBoxIcon.Question);
            if (r != DialogResult.OK) return;
            // The write's reply is expected at the old speed, so success means the device
            // confirmed before switching.
            if (!WriteReg(a, REG_BAUD, sel, "写设备波特率"))
            {
                MessageBox.Show(this, "写入波特率失败，设备参数未改变。", "失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            // Disconnect stops polling and the comm thread and closes the port. Polling is not
            // restarted afterwards.
            Disconnect();
            // Selects the new speed in the port settings list. If the text is not in the list the
            // selection stays null, so the value is added and selected.
            cmbBaud.SelectedItem = newb.ToString();
            if (cmbBaud.SelectedItem == null)
            {
                cmbBaud.Items.Add(newb.ToString());
                cmbBaud.SelectedItem = cmbBaud.Items[cmbBaud.Items.Count - 1];
            }
            // The 400 ms pause comes before Connect reopens the port with the new speed.
            Thread.Sleep(400);
            // Connect shows its own error dialog if the port cannot be reopened, and the success
            // message below still follows.
            Connect();
            MessageBox.Show(this, "设备波特率已改为 " + newb + " bps，软件已重连。", "成功", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        // 自动搜索设备：常用波特率 9600/4800/2400 × 地址 1~20（出厂 1、9600）
        private void SearchDevice()
        {
            // The same placeholder check as Connect.
            if (cmbPort.SelectedItem == null || cmbPort.Text.Contains("串口"))
            {
                Msg("请先选择有效的串口端口");
                return;
            }
            // The port name is taken before any thread starts, so the search thread never reads
            // controls.
            string pn = cmbPort.Text.Split(' ')[0].Trim();
            // The working connection is closed so DoSearch can open the same port with its own
            // SerialPort.
            if (sp != null && sp.IsOpen) Disconnect();
            // The button stays disabled until DoSearch re-enables it on the UI thread at the end.
            btnSearch.Enabled = false;
            lblSearch.Text = "搜索中…";
            AppendLog("开始搜索设备（端口 " + pn + "，9600/4800/2400 × 地址 1~20）", C_TEAL);
            // The scan runs on a background thread so the UI stays responsive during the slow
            // scan.
            Thread t = new Thread(delegate () { DoSearch(pn); });
            t.IsBackground = true;
            t.Start();
        }

        /// <summary>
        /// Runs on its own thread with a separate port object opened at fixed 8N1 for each speed.
        /// Speeds are tried in the order 9600, 4800, 2400, and the scan stops at the first address
        /// that gives a valid reply. Each address gets one request and a 45 ms wait at 9600 bps,
        /// stretched in step for the slower speeds so that request and reply have time to cross
        /// the line, so one speed takes roughly 20 × 45 × 9600 / bps ms plus 220 ms of open and
        /// pause time.
        /// </summary>
        private void DoSearch(string portName)
        {
            // foundAddr greater than 0 is the success signal. It ends both the address loop and
            // the speed loop.
            int foundBaud = 0, foundAddr = 0;
            int[] bauds = { 9600, 4800, 2400 };
            foreach (int b in bauds)
            {
                if (foundAddr > 0) break;
                SerialPort p = null;
                try
                {
                    // Each speed gets a new port object with 8N1, whatever the left-column
                    // settings are.
                    p = new SerialPort(portName, b, Parity.None, 8, StopBits.One);
                    // ReadTimeout and WriteTimeout only bound the blocking Read and Write calls.
                    // Replies are detected by polling BytesToRead after the wait below.
                    p.ReadTimeout = 220;
                    p.WriteTimeout = 500;
                    p.Open();
                    // The 120 ms pause after opening comes before the first request.
                    Thread.Sleep(120);
                    for (int a = 1; a <= 20; a++)
                    {
                        try
                        {
                            // Leftover bytes from the previous address are dropped so each check
                            // sees only the reply to this request.
                            p.DiscardInBuffer();
                            // The probe is the same one-register displacement read that
                            // DoReadFruit sends.
                            byte[] req = ModbusCore.BuildRead(a, FC_READ_HOLDING, REG_DISP, 1);
                            p.Write(req, 0, req.Length);
                            Thread.Sleep(45 * 9600 / b);
                            int avail = p.BytesToRead;
                            // A one-register read reply is 7 bytes (address, function, count, two
                            // data bytes, CRC). Anything shorter counts as no answer, and the loop
                            // moves on to the next address.
                            if (avail < 7) continue;
                            byte[] buf = new byte[avail];
                            p.Read(buf, 0, avail);
                            // Only the first 7 bytes are checked, so extra trailing bytes do not
                            // stop a match.
                            byte[] first = new byte[7];
                            Array.Copy(buf, 0, first, 0, 7);
                            // The reply must start with the probed address and then parse as a
                            // function 03 response before it counts as found.
                            if (first[0] == a)
                            {
                                List<int> regs; string err;
                                // A valid parse records both the speed and the address and leaves
                                // the address loop.
                                if (ModbusCore.ParseResponse(first, FC_READ_HOLDING, out regs, out err))
                                {
                                    foundBaud = b;
                                    foundAddr = a;
                                    break;
                                }
                            }
                        }
                        catch { }
                    }
                }
                catch { }
                finally
                {
                    // The port is always closed before the next speed is tried or the search ends.
                    // Any exception from the close is ignored.
                    try { if (p != null && p.IsOpen) p.Close(); } catch { }
                }
                // The 100 ms pause comes between closing at one speed and opening at the next.
                Thread.Sleep(100);
            }
            // The result is applied on the UI thread, because it touches controls and calls
            // Connect and DoReadFruit.
            BeginInvoke((MethodInvoker)delegate
            {
                btnSearch.Enabled = true;
                if (foundAddr > 0)
                {
                    // The found speed is selected in the port settings, and added to the list if
                    // missing, the same way as in DoSetBaud.
                    cmbBaud.SelectedItem = foundBaud.ToString();
                    if (cmbBaud.SelectedItem == null)
                    {
                        cmbBaud.Items.Add(foundBaud.ToString());
                        cmbBaud.SelectedItem = cmbBaud.Items[cmbBaud.Items.Count - 1];
                    }
                    // The found address is put into the slave box so Connect and every later
                    // operation use it.
                    entSlave.Text = foundAddr.ToString();
                    // The device-baud combo is also set to the found speed. All three scanned
                    // speeds are items of that list.
                    cmbDevBaud.SelectedItem = foundBaud.ToString();
                    lblSearch.Text = "找到：地址 " + foundAddr + " / " + foundBaud + "bps";
                    AppendLog("搜索到设备：地址 " + foundAddr + "，波特率 " + foundBaud + "bps", C_TEAL);
                    // Connects with the updated settings, then reads once only if the port
                    // actually opened.
                    Connect();
                    if (sp != null && sp.IsOpen) DoReadFruit(foundAddr);
                }
                else
                {
                    // When nothing is found, the status is shown in three places: the label, the
                    // log and a checklist dialog.
                    lblSearch.Text = "未找到设备";
                    AppendLog("未搜索到设备：请检查供电、A/B 接线与串口选择", C_RED);
                    MessageBox.Show(this, "未找到设备。请依次检查：\n1) 传感器供电 DC 9~30V 是否正常（棕+ / 黑-）；\n2) 485 线是否接反（黄 = A，蓝 = B）；\n3) USB 转 485 驱动是否安装、串口是否选对；\n4) 设备地址是否在 1~20 之间（默认 1）。", "未找到设备", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            });
        }

        // ================== 数据导出 ==================
        private void ExportCsv()
        {
            // A copy is taken under dataLock, and the file is written outside the lock so the comm
            // thread is not held up by disk I/O.
            List<Sample> snap;
            lock (dataLock)
            {
                // With no samples, an info dialog is shown and nothing is written.
                if (samples.Count == 0)
                {
                    MessageBox.Show(this, "当前没有可导出的数据。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                snap = new List<Sample>(samples);
            }
            string dir = Path.GetDirectoryName(Application.ExecutablePath);
            // The file goes beside the executable, with a name stamped to the second, so each
            // export makes a new file.
            string path = Path.Combine(dir, "位移记录_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".csv");
            StringBuilder sb = new StringBuilder();
            // Columns: row number from 1, time with milliseconds, raw register value and
            // displacement in mm with two decimals.
            sb.AppendLine("序号,时间,原始寄存器,位移(mm)");
            for (int i = 0; i < snap.Count; i++)
                sb.AppendLine((i + 1) + "," + snap[i].Time.ToString("yyyy-MM-dd HH:mm:ss.fff") + "," + snap[i].Raw + "," + snap[i].Mm.ToString("F2"));
            try
            {
                // UTF8Encoding(true) writes a byte order mark, so readers that look for it take
                // the Chinese header as UTF-8. Write errors are shown in a dialog and nothing is
                // logged.
                File.WriteAllText(path, sb.ToString(), new UTF8Encoding(true));
                AppendLog("已导出 " + snap.Count + " 条记录：" + path, C_TEAL);
                MessageBox.Show(this, "已导出 " + snap.Count + " 条记录到：\n" + path, "导出完成", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "导出失败：" + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        // 关于页
        private void ShowAbout()
        {
            // Static text only. It makes no device calls.
            MessageBox.Show(this,
                BRAND + " " + APP_TITLE + " " + VERSION + "\n通讯方式：RS485 / Modbus-RTU\n\n功能：\n· 实时读取位移量（40001，放大 100 倍，自动换算 mm）\n· 一键调零（40081 写 0xA55A）\n· 修改设备地址（42001）与波特率（42002）\n· 自动搜索设备、趋势曲线、CSV 记录导出\n· 通信帧日志与 CRC / 异常码解析\n\n量程 0~50/75/100/125/150mm，分辨率 0.01mm，精度 0.05mm\n供电 DC 9~30V，默认 9600bps，默认地址 1\n\n© 北京昆仑志成 出品",
                "关于本软件", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        // ================== UI 线程调度 ==================
        private void Enqueue(CommCmd cmd)
        {
            // The only producer side of the command queue. It is called from the UI thread and
            // returns at once, and CommLoop picks the command up on its next pass.
            lock (queueLock) { cmdQueue.Enqueue(cmd); }
        }

        /// <summary>
        /// Changes the poll button's text and colour from either thread. The comm thread calls it
        /// when it handles start, stop or a failed poll.
        /// </summary>
        private void SetPollBtn(bool on)
        {
            // Off the UI thread it is re-posted through BeginInvoke, the same pattern as
            // SetConnectedUi.
            if (btnPoll.InvokeRequired)
            {
                BeginInvoke((MethodInvoker)delegate { SetPollBtn(on); });
                return;
            }
            // The button is tinted pink while polling and turns white again when polling stops.
            btnPoll.Text = on ? "停止轮询" : "开始轮询";
            btnPoll.BackColor = on ? Color.FromArgb(255, 235, 235) : Color.White;
        }

        private void AppendLog(string text, Color color)
        {
            // Returns at once if logBox has not been created yet, so it is safe to call early.
            if (logBox == null) return;
            // Comm and search threads log through here. Their calls are re-posted to the UI thread
            // in order without waiting.
            if (logBox.InvokeRequired)
            {
                logBox.BeginInvoke((MethodInvoker)delegate { AppendLog(text, color); });
                return;
            }
            // Once the log passes 40000 characters it is cleared in one go, which keeps the text
            // box from growing without limit during long polling.
            if (logBox.TextLength > 40000) logBox.Clear();
            // The caret is moved to the end and the colour is set before appending, so only the
            // new line takes this colour.
            logBox.SelectionStart = logBox.TextLength;
            logBox.SelectionColor = color;
            logBox.AppendText("[" + DateTime.Now.ToString("HH:mm:ss.fff") + "] " + text + "\n");
            logBox.ScrollToCaret();
        }

        private void Msg(string text)
        {
            // Used for input errors: a modal warning owned by this form.
            MessageBox.Show(this, text, "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }
}
