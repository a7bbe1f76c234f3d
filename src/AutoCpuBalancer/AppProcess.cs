using System;
using System.Diagnostics;
using System.Threading;

namespace AutoCpuBalancer
{
    /// <summary>
    /// Tracks one watched process: a smoothed CPU load in percent of one logical processor, when it
    /// was last moved, and how long further moves are held back.
    /// </summary>
    public class AppProcess
    {
        public Process NativeProcess { get; private set; }
        public int Id { get; private set; }
        public string Name { get; private set; }
        public double AverageLoad { get; private set; }
        public DateTime LastMoveTime { get; set; } = DateTime.MinValue;
        public DateTime MoveBlockedUntil { get; set; } = DateTime.MinValue;
        public int EnforceFailCount { get; set; } = 0;
        /// <summary>
        /// True while a failed move's retry window is still open; MinValue means never blocked.
        /// </summary>
        public bool IsMoveBlocked => DateTime.Now < MoveBlockedUntil;

        // Bỏ qua sample không đủ tin cậy; thời gian làm mượt CỐ ĐỊNH (không phụ thuộc chu kỳ quét).
        private const double SMOOTHING_TIME_MS = 12300d;   // hằng số thời gian low-pass (ms)
        private const double MIN_SAMPLE_MS = 200d;          // sample ngắn hơn → bỏ (tránh nhiễu)

        /// <summary>
        /// Cumulative processor time at the last accepted sample; the next sample's delta is
        /// measured against it.
        /// </summary>
        private TimeSpan _prevCpuTime;
        private bool _isFirstRun = true;
        private readonly Stopwatch _sampleTimer = new Stopwatch();

        public AppProcess(Process p)
        {
            NativeProcess = p;
            Id = p.Id;
            Name = p.ProcessName;
        }

        public void UpdateLoad()
        {
            try
            {
                // Time since the last accepted sample; on the first run the stopwatch has not
                // started, so this is zero and the value is unused.
                double dt = _sampleTimer.Elapsed.TotalMilliseconds;
                // Bỏ qua sample quá ngắn (không đủ tin cậy) — giữ nguyên đồng hồ để gộp với sample sau.
                if (!_isFirstRun && dt < MIN_SAMPLE_MS) return;

                // Refresh is needed because Process caches its values; without it
                // TotalProcessorTime would stay frozen at the first read.
                NativeProcess.Refresh();
                TimeSpan curCpu = NativeProcess.TotalProcessorTime;

                // The first call only records a baseline, so AverageLoad stays 0 until a second
                // sample at least 200 ms later.
                if (_isFirstRun)
                {
                    _isFirstRun = false;
                }
                else
                {
                    // Percent of one processor over the interval, e.g. 450 ms CPU in 300 ms wall
                    // time gives 150, so multi-threaded programs exceed 100.
                    double cpu = (curCpu - _prevCpuTime).TotalMilliseconds / dt * 100.0;
                    // A negative delta is clamped to zero so it cannot pull the average below
                    // zero.
                    if (cpu < 0) cpu = 0;
                    // A zero average is seeded with the raw sample instead of blended, so a fully
                    // idle program restarts from its next reading.
                    if (AverageLoad == 0) AverageLoad = cpu;
                    else
                    {
                        // Example: dt = 1000 ms gives alpha of about 0.078; dt = 12300 ms gives
                        // about 0.63.
                        double smooth = GetSmoothingFactor(dt);
                        AverageLoad = (cpu * smooth) + (AverageLoad * (1.0 - smooth));
                    }
                }

                // Baseline and timer are reset only after a sample is accepted, so short intervals
                // add up into the next one.
                _prevCpuTime = curCpu;
                _sampleTimer.Restart();
            }
            catch { AverageLoad = 0; }
        }

        /// <summary>
        /// Hệ số low-pass bậc một với hằng số thời gian CỐ ĐỊNH: alpha = 1 - exp(-dt/τ).
        /// Kết quả độc lập với chu kỳ quét.
        /// </summary>
        internal static double GetSmoothingFactor(double elapsedMs)
            => 1.0 - Math.Exp(-elapsedMs / SMOOTHING_TIME_MS);

        public bool IsCooldownActive(int seconds)
        {
            // With LastMoveTime at MinValue the difference is huge, so a never-moved process is
            // never in cooldown.
            return (DateTime.Now - LastMoveTime).TotalSeconds < seconds;
        }

        public bool IsInAffinity(IntPtr mask)
        {
            try
            {
                return NativeProcess.ProcessorAffinity == mask;
            }
            catch { return false; }
        }

        public bool SetAffinity(IntPtr mask)
        {
            try
            {
                NativeProcess.ProcessorAffinity = mask;
                LastMoveTime = DateTime.Now;
                return true;
            }
            catch { return false; }
        }

        public string SetAffinityAndVerify(IntPtr mask)
        {
            // Holds the first failure's message, from the process mask or else from the per-thread
            // path, so it can be reported if the per-thread path also fails.
            string firstError = "";
            try
            {
                NativeProcess.ProcessorAffinity = mask;
                // Short pause before reading the affinity back, so the check sees the applied
                // value.
                Thread.Sleep(20);
                NativeProcess.Refresh();
                if (NativeProcess.ProcessorAffinity == mask) { LastMoveTime = DateTime.Now; return "OK"; }
            }
            catch (Exception ex)
            {
                // An invalid-parameter failure (Win32 error 87, whatever the message's language) is
                // returned at once without the per-thread path, so the caller can retry with a
                // narrower mask.
                if ((ex as System.ComponentModel.Win32Exception)?.NativeErrorCode == 87) return "ParameterError";
                firstError = ex.Message;
            }

            // Per-thread path: runs when setting the process mask threw or did not read back as
            // requested.
            try
            {
                NativeProcess.Refresh();
                int threadsMoved = 0;
                foreach (ProcessThread t in NativeProcess.Threads)
                {
                    // 0x0060 is passed as the access mask when opening each thread; a thread that
                    // cannot be opened is skipped.
                    IntPtr hThread = SystemUtils.OpenThread(0x0060, false, t.Id);
                    if (hThread != IntPtr.Zero)
                    {
                        if (SystemUtils.SetThreadAffinityMask(hThread, mask) != IntPtr.Zero) threadsMoved++;
                        SystemUtils.CloseHandle(hThread);
                    }
                }
                // One moved thread is enough to report success; threads that refuse stay where
                // they were.
                if (threadsMoved > 0)
                {
                    LastMoveTime = DateTime.Now;
                    return $"OK (Ninja: {threadsMoved} threads)";
                }
            }
            catch (Exception ex) { if (firstError == "") firstError = ex.Message; }
            return "LỖI: " + firstError;
        }

        /// <summary>
        /// Moves each thread into a processor group and mask; this is the only path used when the
        /// two halves sit in different groups.
        /// </summary>
        public string SetGroupAffinity(ushort groupIndex, IntPtr mask)
        {
            try
            {
                NativeProcess.Refresh(); int threadsMoved = 0;
                foreach (ProcessThread t in NativeProcess.Threads)
                {
                    // 0x0020 is passed as the access mask for the group change; threads that
                    // cannot be opened are skipped.
                    IntPtr hThread = SystemUtils.OpenThread(0x0020, false, t.Id);
                    if (hThread != IntPtr.Zero)
                    {
                        var groupAff = new SystemUtils.GROUP_AFFINITY { Group = groupIndex, Mask = mask };
                        if (SystemUtils.SetThreadGroupAffinity(hThread, ref groupAff, IntPtr.Zero)) threadsMoved++;
                        SystemUtils.CloseHandle(hThread);
                    }
                }
                if (threadsMoved > 0)
                {
                    LastMoveTime = DateTime.Now; // Lưu giờ di chuyển cho Group Move
                    return $"OK (Group {groupIndex}: {threadsMoved} threads)";
                }
                return "FAIL (No threads moved)";
            }
            catch (Exception ex) { return "ERROR: " + ex.Message; }
        }
    }
}
