/*
 * Checks three static rules of BalancingEngine with fixed numbers: which load PickBestMove picks,
 * how ChooseLeft breaks ties and counts pending placements, and where the scan delay switches.
 */
using AutoCpuBalancer;
using Xunit;

namespace RequiredProcessor.Tests
{
    public class BalancingRulesTests
    {
        /// <summary>
        /// By the formula below, 16 leaves 6, 40 leaves 0 and 30 leaves 2.5, so index 1 wins.
        /// </summary>
        [Fact]
        public void PickBestMove_TakesTheSmallestGap_RefusesOvershoot_OrGivesMinusOne()
        {
            // satSource 20, satTarget 10, 8 threads a side: a load L leaves a gap of 10 - L/4.
            Assert.Equal(1, BalancingEngine.PickBestMove(new[] { 16.0, 40.0, 30.0 }, 20, 8, 10, 8, 10));
            // 68 leaves -7, beyond 60% of the gap of 10; 60 leaves -5 and is allowed.
            Assert.Equal(-1, BalancingEngine.PickBestMove(new[] { 68.0 }, 20, 8, 10, 8, 10));
            Assert.Equal(0, BalancingEngine.PickBestMove(new[] { 60.0 }, 20, 8, 10, 8, 10));
            // A load of 0 leaves the gap at 10 and gains nothing, so no move is picked.
            Assert.Equal(-1, BalancingEngine.PickBestMove(new[] { 0.0 }, 20, 8, 10, 8, 10));
        }

        [Fact]
        public void ChooseLeft_CountsPendingPlacements_AndATieGoesRight()
        {
            Assert.True(BalancingEngine.ChooseLeft(10, 12, 0, 0, 100, 8, 8));
            // The only change from the line above is one pending placement, and that alone sends
            // the next one right.
            Assert.False(BalancingEngine.ChooseLeft(10, 12, 1, 0, 100, 8, 8));
            Assert.False(BalancingEngine.ChooseLeft(10, 10, 0, 0, 100, 8, 8));
        }

        [Fact]
        public void GetScanDelayMs_IsFastOnlyAboveTwentyPercent()
        {
            // 20.1 is fast and exactly 20 is slow, so the switch is strictly above twenty.
            Assert.Equal(BalancingEngine.FAST_SCAN_MS, BalancingEngine.GetScanDelayMs(20.1));
            Assert.Equal(BalancingEngine.SLOW_SCAN_MS, BalancingEngine.GetScanDelayMs(20));
        }
    }
}
