/*
 * Feeds CpuTopology.BuildLayout hand-made chips, each a list of CpuSlice group and mask pairs, and
 * checks the left and right sides it picks.
 */
using System.Collections.Generic;
using AutoCpuBalancer;
using Xunit;

namespace RequiredProcessor.Tests
{
    public class CpuTopologyTests
    {
        /// <summary>
        /// Each params array becomes one chip's slice list, in the order given.
        /// </summary>
        private static List<List<CpuSlice>> Chips(params CpuSlice[][] chips)
        {
            var list = new List<List<CpuSlice>>();
            foreach (var chip in chips) list.Add(new List<CpuSlice>(chip));
            return list;
        }

        [Fact]
        public void OneChipOneGroup_IsSplitInHalf_WithThread0ShavedOffTheLeft()
        {
            // 0xFF is 8 threads: the left gets the low four, 0x0F, less thread 0 of group 0,
            // giving 0x0E, while TotalThreads still counts all 8.
            var layout = CpuTopology.BuildLayout(Chips(new[] { new CpuSlice(0, 0xFF) }));
            Assert.Equal(0x0EUL, layout.Left.Mask);
            Assert.Equal(0xF0UL, layout.Right.Mask);
            Assert.Equal(8, layout.TotalThreads);
            Assert.Equal("", layout.Warning);
        }

        [Fact]
        public void OddCount_GivesTheExtraThreadToTheRight()
        {
            // 0x7F is 7 threads: the left gets the low three, 0x07, keeping bit 0 because this
            // slice is group 1, and the right gets the upper four, 0x78.
            var layout = CpuTopology.BuildLayout(Chips(new[] { new CpuSlice(1, 0x7F) }));
            Assert.Equal(0x07UL, layout.Left.Mask);
            Assert.Equal(0x78UL, layout.Right.Mask);
        }

        [Fact]
        public void TwoChips_TakeEachChipsLargestSlice_AndWarnOfUnusedThreads()
        {
            // With two chips, each side is one chip's largest slice taken whole, so chip one's
            // group 0 with 4 threads goes unused and is warned about.
            var layout = CpuTopology.BuildLayout(Chips(
                new[] { new CpuSlice(0, 0x0F), new CpuSlice(1, 0xFF) },
                new[] { new CpuSlice(2, 0xFF) }));
            Assert.Equal(2, layout.ChipCount);
            Assert.Equal((ushort)1, layout.Left.Group);
            Assert.Equal(0xFFUL, layout.Left.Mask);
            Assert.Equal((ushort)2, layout.Right.Group);
            Assert.Contains("Có 4 luồng chưa được dùng", layout.Warning);
        }

        [Fact]
        public void OneChipInTwoGroups_TakesItsFirstTwoSlices()
        {
            // Although group 1 is listed first, the left comes out as group 0 with thread 0
            // shaved, and nothing else is left unused.
            var layout = CpuTopology.BuildLayout(Chips(new[] { new CpuSlice(1, 0xFF), new CpuSlice(0, 0xFF) }));
            Assert.Equal(1, layout.ChipCount);
            Assert.Equal((ushort)0, layout.Left.Group);
            Assert.Equal(0xFEUL, layout.Left.Mask);
            Assert.Equal((ushort)1, layout.Right.Group);
            Assert.Equal("", layout.Warning);
        }
    }
}
