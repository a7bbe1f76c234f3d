/*
 * Shows the CPU layout the engine detected when the form is built, then on each timer tick hands
 * the engine the typed program names and the real time since the last tick. The engine reports
 * back through two callbacks: Log adds a timestamped line to the list and ShowLoad fills the load
 * label. After each tick, the engine's NextScanDelayMs becomes the timer interval, so the engine
 * alone paces scanning once the first fast tick has run.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows.Forms;

namespace AutoCpuBalancer
{
    /// <summary>
    /// Shows the detected layout, runs the engine on a timer whose interval the engine sets, and
    /// lists what the engine logs.
    /// </summary>
    public partial class MainForm : Form
    {
        /// <summary>
        /// A field initializer runs before the constructor body, so the layout properties are ready
        /// when the label is filled.
        /// </summary>
        private readonly BalancingEngine _engine = new BalancingEngine();
        // Thời gian thực giữa hai lần quét, truyền cho engine làm deltaMs.
        private readonly Stopwatch _tickWatch = new Stopwatch();

        public MainForm()
        {
            InitializeComponent();
            // The masks are cast to ulong so that the X format prints them as hex digits.
            lblLayout.Text = string.Format(
                "Chip: {0} | Tổng luồng: {1}\r\nTrái: G{2} 0x{3:X} ({4} luồng) | Phải: G{5} 0x{6:X} ({7} luồng)",
                _engine.ChipCountKnown ? _engine.ChipCount.ToString() : "không rõ", _engine.TotalThreads,
                _engine.GroupLeft, (ulong)_engine.MaskLeft, _engine.CapLeft,
                _engine.GroupRight, (ulong)_engine.MaskRight, _engine.CapRight);
            if (!string.IsNullOrEmpty(_engine.TopologyWarning)) lblLayout.Text += "\r\n" + _engine.TopologyWarning;
            Log("Nhật ký lỗi: " + ErrorReporter.LogFilePath);
        }

        private void btnStart_Click(object sender, EventArgs e)
        {
            if (timer.Enabled)
            {
                timer.Stop();
                btnStart.Text = "Bắt đầu";
                return;
            }
            // The first tick always comes at the fast rate; later ticks use whatever delay the
            // engine chose.
            timer.Interval = BalancingEngine.FAST_SCAN_MS;
            // Restarting here makes the first deltaMs count from Start rather than from
            // construction or a previous run.
            _tickWatch.Restart();
            timer.Start();
            btnStart.Text = "Dừng";
        }

        private void timer_Tick(object sender, EventArgs e)
        {
            // Reading and then restarting at once counts each stretch of time once; deltaMs
            // includes any UI lag, not just Interval.
            double deltaMs = _tickWatch.Elapsed.TotalMilliseconds;
            _tickWatch.Restart();
            // Tên chương trình cách nhau bởi dấu phẩy, như Process.GetProcessesByName nhận.
            List<string> names = txtNames.Text.Split(',').Select(s => s.Trim()).Where(s => s.Length > 0).ToList();
            _engine.UpdateAndBalance(names, deltaMs, Log, ShowLoad);
            // Set after the call so the delay the engine chose in this pass governs the next tick.
            timer.Interval = _engine.NextScanDelayMs;
        }

        private void ShowLoad(double satLeft, double satRight)
        {
            lblLoad.Text = string.Format("Trái: {0:F1}% ({1} app) | Phải: {2:F1}% ({3} app)\r\n{4}",
                satLeft, _engine.LastCountLeft, satRight, _engine.LastCountRight, _engine.GetDebugInfo());
        }

        private void Log(string message)
        {
            lstLog.Items.Add(string.Format("{0:HH:mm:ss} {1}", DateTime.Now, message));
        }
    }
}
