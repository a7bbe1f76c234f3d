/*
 * Splits the processes of the named targets between two CPU slices, left and right, read once from
 * CpuTopology.Detect in the constructor, and keeps their per-thread saturation roughly level. The
 * caller invokes UpdateAndBalance repeatedly, reading NextScanDelayMs to pace the calls. Each call
 * rescans process names every five seconds, refreshes each app's smoothed load through AppProcess,
 * re-applies drifted masks, and moves at most one app from the busier side to the other. _apps and
 * _locationCache, both keyed by PID, are the state carried between calls. A PID with no cache
 * entry is counted as unplaced and is retried on later calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;

namespace AutoCpuBalancer
{
    public class BalancingEngine
    {
        /// <summary>
        /// Every matching process is added, even when its first placement failed. Entries leave
        /// only when the process exits or its PID is missing from a full scan.
        /// </summary>
        private Dictionary<int, AppProcess> _apps = new Dictionary<int, AppProcess>();

        public IntPtr MaskLeft { get; private set; }
        public IntPtr MaskRight { get; private set; }
        public ushort GroupLeft { get; private set; }
        public ushort GroupRight { get; private set; }
        public int CapLeft { get; private set; }
        public int CapRight { get; private set; }

        // --- Topology chip: phát hiện một lần lúc khởi tạo ---
        public int ChipCount { get; private set; }
        public bool ChipCountKnown { get; private set; }
        public int TotalThreads { get; private set; }
        public string TopologyWarning { get; private set; }
        public double LastSatLeft { get; private set; }
        public double LastSatRight { get; private set; }
        public int LastCountLeft { get; private set; }
        public int LastCountRight { get; private set; }
        /// <summary>
        /// Holds FAST_SCAN_MS until the first call recomputes it from the saturation gap.
        /// </summary>
        public int NextScanDelayMs { get; private set; } = FAST_SCAN_MS;
        public const int SCAN_INTERVAL_MS = 900;
        private const int APP_COOLDOWN_SEC = 20;
        private const int GLOBAL_COOLDOWN_SEC = 3;
        private const double ENFORCE_INTERVAL_SEC = 3;
        private const double REFRESH_INTERVAL_SEC = 5;
        private const double TOLERANCE_PERCENT = 5.0;
        private const int MOVE_RETRY_SEC = 300; // Chan cham nham lai neu di chuyen that bai

        private DateTime _lastGlobalActionTime = DateTime.MinValue;
        private DateTime _lastFullScanTime = DateTime.MinValue;
        private DateTime _lastEnforceTime = DateTime.MinValue;

        /// <summary>
        /// Added to the left side's saturation before any comparison. This makes the left side look
        /// busier on large machines and idler on small ones.
        /// </summary>
        private double _systemBiasLeft;

        private bool _isMultiGroup = false;

        /// <summary>
        /// Maps PID to side (true means left). An entry is written only after a placement or move
        /// reports OK.
        /// </summary>
        private Dictionary<int, bool> _locationCache = new Dictionary<int, bool>();
        private const double DEFAULT_NEW_APP_LOAD = 100;
        private const double FAST_SCAN_DIFF_PERCENT = 20.0;
        public const int FAST_SCAN_MS = 1000;
        public const int SLOW_SCAN_MS = 5000;
        private const double MAX_OVERSHOOT_RATIO = 0.6;
        private const string ANCHOR_PROCESS_NAME = "main";

        public BalancingEngine() { InitializeTopology(); }

        private void InitializeTopology()
        {
            var layout = CpuTopology.Detect();
            ChipCount = layout.ChipCount; ChipCountKnown = layout.ChipCountKnown;
            TotalThreads = layout.TotalThreads; TopologyWarning = layout.Warning;
            GroupLeft = layout.Left.Group; GroupRight = layout.Right.Group;
            CapLeft = layout.Left.Count; CapRight = layout.Right.Count;
            MaskLeft = (IntPtr)layout.Left.Mask; MaskRight = (IntPtr)layout.Right.Mask;
            _isMultiGroup = (GroupLeft != GroupRight);
            // b is 20% of the thread count, capped at 20, and the bias is b − 10. For example, 16
            // threads give 3.2 − 10 = −6.8, while 128 threads give 20 − 10 = +10.
            double b = TotalThreads * 0.20; if (b > 20) b = 20; _systemBiasLeft = b - 10;
        }

        public void UpdateAndBalance(List<string> targetNames, double deltaMs, Action<string> logger, Action<double, double> uiUpdater)
        {
            // Evaluated once, so an enforcement later in this call cannot switch the cooldown on
            // or off for the same call.
            bool inCooldown = (DateTime.Now - _lastGlobalActionTime).TotalSeconds < GLOBAL_COOLDOWN_SEC;

            if ((DateTime.Now - _lastFullScanTime).TotalSeconds >= REFRESH_INTERVAL_SEC)
            {
                HashSet<int> currentPids = new HashSet<int>();
                int pendingLeft = 0, pendingRight = 0;
                double newAppLoad = EstimateNewAppLoad();
                foreach (string name in targetNames)
                {
                    // A new PID named "main" always goes left. Any other new PID goes to the side
                    // that ChooseLeft projects as lighter, counting the processes already placed
                    // in this scan at the estimated load, so a burst of launches is spread across
                    // both sides.
                    try { foreach (Process p in Process.GetProcessesByName(name)) { try { int id = p.Id; currentPids.Add(id); if (!_apps.ContainsKey(id)) { var app = new AppProcess(p); bool toLeft = IsAnchor(app) || ChooseLeft(LastSatLeft + _systemBiasLeft, LastSatRight, pendingLeft, pendingRight, newAppLoad, CapLeft, CapRight); if (TryPlace(app, toLeft)) { if (toLeft) pendingLeft++; else pendingRight++; } _apps.Add(id, app); } } catch { } }
                    }
                    catch (Exception ex) { ErrorReporter.ReportException("scan", ex); }
                }
                // Drops PIDs that no target name returned this time, from both dictionaries
                // together.
                try { var deadKeys = _apps.Keys.Where(k => !currentPids.Contains(k)).ToList(); foreach (var k in deadKeys) { _apps.Remove(k); _locationCache.Remove(k); } } catch { }
                _lastFullScanTime = DateTime.Now;
            }

            double totalLoadLeft = 0; double totalLoadRight = 0;
            List<AppProcess> leftApps = new List<AppProcess>();
            List<AppProcess> rightApps = new List<AppProcess>();
            List<AppProcess> currentApps = _apps.Values.ToList();

            // Only runs with a single group, because IsInAffinity reads the process-wide mask. It
            // also re-applies at most one app per pass.
            bool checkEnforce = !_isMultiGroup && (DateTime.Now - _lastEnforceTime).TotalSeconds >= ENFORCE_INTERVAL_SEC;
            bool aggressiveMove = false;

            foreach (var app in currentApps)
            {
                try
                {
                    bool exited = false; try { exited = app.NativeProcess.HasExited; } catch { exited = false; }
                    if (exited) { _apps.Remove(app.Id); _locationCache.Remove(app.Id); continue; }

                    app.UpdateLoad();

                    bool isLeft;
                    if (!_locationCache.TryGetValue(app.Id, out isLeft))
                    {
                        // No pending counts are passed here, so this is a plain comparison of the
                        // two saturations plus the bias.
                        bool toLeft = IsAnchor(app) || ChooseLeft(LastSatLeft + _systemBiasLeft, LastSatRight, 0, 0, 0, CapLeft, CapRight);
                        // A blocked or failed app is not added to either list. Half its load is
                        // charged to each side, so it still weighs on the balance but can never be
                        // picked to move.
                        if (app.IsMoveBlocked || !TryPlace(app, toLeft)) { totalLoadLeft += app.AverageLoad / 2.0; totalLoadRight += app.AverageLoad / 2.0; continue; }
                        isLeft = toLeft;
                    }

                    if (checkEnforce && !inCooldown && !aggressiveMove)
                    {
                        try
                        {
                            IntPtr targetMask = isLeft ? MaskLeft : MaskRight;
                            // Re-applies a drifted mask up to three times in a row. The counter
                            // resets once the mask matches again. The action time is stamped three
                            // seconds back, so the next call's cooldown check already passes.
                            if (!app.IsInAffinity(targetMask)) { app.EnforceFailCount++; if (app.EnforceFailCount <= 3) { ApplyAffinity(app, isLeft); aggressiveMove = true; _lastGlobalActionTime = DateTime.Now.AddSeconds(-GLOBAL_COOLDOWN_SEC); } }
                            else app.EnforceFailCount = 0;
                        }
                        catch { }
                    }

                    if (isLeft) { totalLoadLeft += app.AverageLoad; leftApps.Add(app); } else { totalLoadRight += app.AverageLoad; rightApps.Add(app); }
                }
                catch (Exception ex) { ErrorReporter.ReportException("scan", ex); }
            }
            if (checkEnforce) _lastEnforceTime = DateTime.Now;

            // Load is a percentage of one thread, so dividing by the slice's thread count gives
            // the average busy percentage per thread. The UI receives these values without the
            // bias.
            double satLeft = totalLoadLeft / CapLeft; double satRight = totalLoadRight / CapRight;
            double effectiveSatLeft = satLeft + _systemBiasLeft; double effectiveSatRight = satRight;
            LastSatLeft = satLeft; LastSatRight = satRight; LastCountLeft = leftApps.Count; LastCountRight = rightApps.Count;
            if (uiUpdater != null) uiUpdater(satLeft, satRight);

            double currentDiff = Math.Abs(effectiveSatLeft - effectiveSatRight);
            NextScanDelayMs = GetScanDelayMs(currentDiff);
            // Load and saturation are refreshed on every call. A move needs deltaMs of at least
            // 900, no global cooldown, and a biased gap above 5 points.
            if (deltaMs < SCAN_INTERVAL_MS) return;
            if (inCooldown) return;
            if (currentDiff <= TOLERANCE_PERCENT) return;

            bool sourceIsLeft = (effectiveSatLeft > effectiveSatRight);
            // Candidates must show more than 1% load, must not have moved in the last 20 s, must
            // not be blocked, and must not be the anchor.
            List<AppProcess> candidates = (sourceIsLeft ? leftApps : rightApps)
                .Where(x => x.AverageLoad > 1 && !x.IsCooldownActive(APP_COOLDOWN_SEC) && !x.IsMoveBlocked && !x.Name.Equals(ANCHOR_PROCESS_NAME, StringComparison.OrdinalIgnoreCase)).ToList();

            // The sides are passed as source and target, so the same scoring works in both
            // directions.
            int bestIndex = PickBestMove(candidates.Select(x => x.AverageLoad).ToList(),
                sourceIsLeft ? effectiveSatLeft : effectiveSatRight, sourceIsLeft ? CapLeft : CapRight,
                sourceIsLeft ? effectiveSatRight : effectiveSatLeft, sourceIsLeft ? CapRight : CapLeft, currentDiff);
            if (bestIndex < 0) return;

            AppProcess moveApp = candidates[bestIndex];
            bool moveToLeft = !sourceIsLeft; string targetSideName = moveToLeft ? "Trái" : "Phải";
            if (_isMultiGroup) targetSideName += $" (G{(moveToLeft ? GroupLeft : GroupRight)})";
            string moveResult = ApplyAffinityAndVerify(moveApp, moveToLeft);
            if (moveResult.StartsWith("OK"))
                { _locationCache[moveApp.Id] = moveToLeft; if (logger != null) logger($"[CÂN BẰNG] {moveApp.Name} -> {targetSideName} (Load {moveApp.AverageLoad:F0}). Bias {_systemBiasLeft:F0}%"); _lastGlobalActionTime = DateTime.Now; }
            else if (moveResult == "ParameterError" && !_isMultiGroup)
            {
                // ParameterError: thu mask an toan 32-bit.
                ulong safeMask = ((ulong)(moveToLeft ? MaskLeft : MaskRight)) & 0xFFFFFFFF;
                // Keeping only the low 32 bits can leave zero when the slice lies entirely above
                // CPU 31. That case, or a failed retry, ends in a 300 s block.
                if (safeMask != 0 && moveApp.SetAffinityAndVerify((IntPtr)safeMask).StartsWith("OK"))
                { _locationCache[moveApp.Id] = moveToLeft; if (logger != null) logger($"[OK 32-bit] {moveApp.Name} -> {targetSideName}."); _lastGlobalActionTime = DateTime.Now; }
                else { ErrorReporter.Report("move_failed", $"{moveApp.Name}: ParameterError, mask an toàn cũng thất bại"); BlockMove(moveApp); }
            }
            else
            {
                // Blacklist app di chuyen that bai 5 phut
                if (logger != null) logger($"[BỎ QUA] {moveApp.Name} lỗi: {moveResult}. Thử lại sau {MOVE_RETRY_SEC}s");
                // Any other failure, including a ParameterError when there are several groups,
                // blocks the app for MOVE_RETRY_SEC.
                ErrorReporter.Report("move_failed", $"{moveApp.Name}: {moveResult}"); BlockMove(moveApp);
            }
        }

        /// <summary>
        /// Nhip quet theo do chenh: chenh > 20% -> 1s, con lai 5s.
        /// App tai nang mang toi thieu duoc loc bang load>1 o call site.
        /// </summary>
        internal static int GetScanDelayMs(double diff)
            => diff > FAST_SCAN_DIFF_PERCENT ? FAST_SCAN_MS : SLOW_SCAN_MS;

        /// <summary>
        /// Pure scheduling: chọn app di chuyển nhằm giảm
        /// |satSource − sat_i/capSource − (satTarget + sat_i/capTarget)|. Không cho đảo chiều quá 60% khoảng
        /// cách hiện tại (cái nào gần 0 nhất thì thôi — không cần chính xác 1:1).
        /// loads là mức tải từng app.
        /// </summary>
        internal static int PickBestMove(IList<double> loads, double satSource, double capSource,
                                         double satTarget, double capTarget, double currentDiff)
        {
            int bestIndex = -1;
            // Starting from currentDiff means a candidate is chosen only if it strictly narrows
            // the gap. If none does, the result is −1.
            double minDiff = currentDiff;
            for (int i = 0; i < loads.Count; i++)
            {
                // Worked example with satSource 50, satTarget 30, both caps 8 and a gap of 20.
                // Load 80 predicts 40 − 40 = 0, which is the best score. Load 40 predicts 10. Load
                // 160 predicts −20, which is beyond 0.6 × 20 = 12 the other way, so it is skipped.
                double predicted = satSource - (loads[i] / capSource) - (satTarget + (loads[i] / capTarget));
                double absPredicted = Math.Abs(predicted);
                if (predicted < 0 && absPredicted > currentDiff * MAX_OVERSHOOT_RATIO) continue;
                if (absPredicted < minDiff) { minDiff = absPredicted; bestIndex = i; }
            }
            return bestIndex;
        }

        /// <summary>
        /// App mới chọn bên thiếu tải hơn sau khi tính app đang chờ thực hiện.
        /// Cho nhiều app khởi động cùng lúc phân tán thay vì dồn bên đang thấp.
        /// </summary>
        internal static bool ChooseLeft(double satLeft, double satRight,
                                        int pendingLeft, int pendingRight,
                                        double newAppLoad, double capLeft, double capRight)
        {
            // Worked example: satLeft 40, satRight 30, one pending app on the right, an estimated
            // load of 100 and capRight 8. Right projects to 42.5, so the result is left. On a tie
            // the result is right.
            double projectedLeft = satLeft + (pendingLeft * newAppLoad / capLeft);
            double projectedRight = satRight + (pendingRight * newAppLoad / capRight);
            return projectedLeft < projectedRight;
        }

        private double EstimateNewAppLoad()
        {
            var learned = _apps.Values.Select(x => x.AverageLoad).Where(x => x > 1).ToList();
            // Averages only loads above 1%, so idle or still-unmeasured apps do not pull the
            // estimate toward zero. With no such apps the estimate falls back to 100.
            return learned.Count == 0 ? DEFAULT_NEW_APP_LOAD : learned.Average();
        }

        private bool IsAnchor(AppProcess app)
        {
            return app.Name.Equals(ANCHOR_PROCESS_NAME, StringComparison.OrdinalIgnoreCase);
        }

        private bool TryPlace(AppProcess app, bool toLeft)
        {
            // On failure no cache entry is written and the app is blocked for 300 s. The per-app
            // loop then keeps charging half its load to each side.
            string result = ApplyAffinityAndVerify(app, toLeft);
            if (!result.StartsWith("OK"))
            {
                ErrorReporter.Report("move_failed", $"{app.Name}: {result}");
                BlockMove(app); return false;
            }
            _locationCache[app.Id] = toLeft;
            return true;
        }

        private void BlockMove(AppProcess app)
        {
            app.MoveBlockedUntil = DateTime.Now.AddSeconds(MOVE_RETRY_SEC);
        }

        private void ApplyAffinity(AppProcess app, bool toLeft)
        {
            // Unlike ApplyAffinityAndVerify, this ignores the result and does not read the mask
            // back. Enforcement therefore relies on the next pass's IsInAffinity check.
            if (_isMultiGroup)
                app.SetGroupAffinity(toLeft ? GroupLeft : GroupRight, toLeft ? MaskLeft : MaskRight);
            else
                app.SetAffinity(toLeft ? MaskLeft : MaskRight);
        }

        private string ApplyAffinityAndVerify(AppProcess app, bool toLeft)
        {
            if (_isMultiGroup)
                return app.SetGroupAffinity(toLeft ? GroupLeft : GroupRight, toLeft ? MaskLeft : MaskRight);
            else
                return app.SetAffinityAndVerify(toLeft ? MaskLeft : MaskRight);
        }

        public string GetDebugInfo()
        {
            return $"Auto Bias: {_systemBiasLeft:F1}% | Apps: {_apps.Count}";
        }
    }
}
