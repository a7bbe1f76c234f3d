using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace AutoCpuBalancer
{
    // Phát hiện topology CPU.
    // Windows giới hạn 64 luồng cho mỗi Processor Group, vì vậy trên máy nhiều core PHẢI đọc
    // topology để biết mỗi slice dùng processor group nào.
    public static class CpuTopology
    {
        /// <summary>
        /// Only package records are requested, so each record returned here describes one physical
        /// chip and its group affinities.
        /// </summary>
        private const int RELATION_PROCESSOR_PACKAGE = 3;     // phần tử trả về có kiểu PROCESSOR
        /// <summary>
        /// The byte offsets follow the native record layout; a wrong value misreads every later
        /// field.
        /// </summary>
        private const int OFFSET_SIZE = 4;
        private const int OFFSET_GROUP_COUNT = 30;            // WORD sau Reserved[20]
        private const int OFFSET_GROUP_MASK = 32;
        private const int GROUP_AFFINITY_SIZE = 16;           // KAFFINITY (8) + WORD Group + pad
        private const int OFFSET_GROUP_IN_AFFINITY = 8;

        public static CpuLayout Detect()
        {
            var chips = ReadChips();
            bool countKnown = chips != null && chips.Count > 0;
            if (!countKnown) chips = BuildFallbackChips();
            CpuLayout layout = BuildLayout(chips);
            layout.ChipCountKnown = countKnown;
            return layout;
        }

        /// <summary>
        /// Returns null when the size query or the read fails, so Detect switches to the per-group
        /// fallback.
        /// </summary>
        private static List<List<CpuSlice>> ReadChips()
        {
            int size = 0;
            // lần gọi đầu tiên chỉ để lấy kích thước
            SystemUtils.GetLogicalProcessorInformationEx(RELATION_PROCESSOR_PACKAGE, IntPtr.Zero, ref size);
            // A size of zero means the query failed, and allocating nothing would make the second
            // call pointless.
            if (size <= 0) return null;
            IntPtr buf = Marshal.AllocHGlobal(size);
            try
            {
                if (!SystemUtils.GetLogicalProcessorInformationEx(RELATION_PROCESSOR_PACKAGE, buf, ref size))
                    return null;
                var chips = new List<List<CpuSlice>>();
                int offset = 0;
                while (offset < size)
                {
                    IntPtr rec = IntPtr.Add(buf, offset);
                    int recSize = Marshal.ReadInt32(rec, OFFSET_SIZE);
                    // A zero or negative record size would never advance the offset and would loop
                    // forever, so the walk stops.
                    if (recSize <= 0) break;
                    short groupCount = Marshal.ReadInt16(rec, OFFSET_GROUP_COUNT);
                    var slices = new List<CpuSlice>();
                    for (int i = 0; i < groupCount; i++)
                    {
                        int ga = OFFSET_GROUP_MASK + i * GROUP_AFFINITY_SIZE;
                        // The slot is read as a signed value and cast back, so a full 64-thread
                        // group keeps all bits set.
                        ulong mask = (ulong)Marshal.ReadInt64(rec, ga);
                        ushort group = (ushort)Marshal.ReadInt16(rec, ga + OFFSET_GROUP_IN_AFFINITY);
                        slices.Add(new CpuSlice(group, mask));
                    }
                    chips.Add(slices);
                    // Records vary in length with their group count, so the walk steps by each
                    // record's own size.
                    offset += recSize;
                }
                return chips;
            }
            finally
            {
                Marshal.FreeHGlobal(buf);
            }
        }

        /// <summary>
        /// Puts every active group into one chip; with this, Detect marks the chip count as
        /// unknown.
        /// </summary>
        private static List<List<CpuSlice>> BuildFallbackChips()
        {
            var all = new List<CpuSlice>();
            int groups = SystemUtils.GetActiveProcessorGroupCount();
            for (ushort g = 0; g < groups; g++)
            {
                int cnt = SystemUtils.GetActiveProcessorCount(g);
                // Shifting by 64 is not allowed, so a full group uses all ones; for example, 8
                // threads give 0xFF.
                ulong full = cnt >= 64 ? ulong.MaxValue : ((1UL << cnt) - 1UL);
                all.Add(new CpuSlice(g, full));
            }
            if (all.Count == 0)
            {
                // rất hiếm: đoán đơn giản.
                int threads = Math.Min(Environment.ProcessorCount, 64);
                // With no groups reported, this guesses one group 0 of at most 64 threads.
                ulong full = threads >= 64 ? ulong.MaxValue : ((1UL << threads) - 1UL);
                all.Add(new CpuSlice(0, full));
            }
            return new List<List<CpuSlice>> { all };
        }

        // chips: mỗi phần tử = danh sách CpuSlice thuộc một chip vật lý.
        public static CpuLayout BuildLayout(List<List<CpuSlice>> chips)
        {
            // Sắp xếp chip theo group đầu tiên rồi theo bit thấp nhất của mask, để việc gán
            // luôn giống hệt nhau.
            var ordered = chips
                .Select(chip => chip
                    .Where(s => s.Mask != 0)
                    .OrderBy(s => s.Group).ToList())
                .Where(x => x.Count > 0)
                .OrderBy(x => x[0].Group).ThenBy(x => x[0].Mask & (unchecked(~x[0].Mask) + 1UL))
                .ToList();
            // Includes threads on chips beyond the first two, which is why threads can be left
            // unused.
            int total = ordered.Sum(chip => chip.Sum(s => s.Count));

            CpuSlice left, right;
            if (ordered.Count >= 2)
            {
                // With two or more chips, each side gets the biggest slice of its chip, and ties
                // go to the lower group.
                left = Largest(ordered[0]);
                right = Largest(ordered[1]);
            }
            else if (ordered[0].Count >= 2)
            {
                // chip đơn 2 slice trở lên — chọn hai slice đầu tiên.
                left = ordered[0][0];
                // The other slices on this chip count as missing.
                right = ordered[0][1];
            }
            else
            {
                // chip đơn một slice: tách đôi.
                SplitInHalf(ordered[0][0], out left, out right);
            }
            // bỏ luồng 0 của group 0 khỏi slice trái.
            bool shavedCore0 = left.Group == 0 && (left.Mask & 1UL) != 0 && left.Count > 1;
            // Thread 0 is removed only when the slice has another thread, so the left side never
            // becomes empty.
            if (shavedCore0) left = new CpuSlice(left.Group, left.Mask & unchecked(~1UL));

            // Đếm số luồng đã dùng; hai slice trùng nhau chỉ tính một lần.
            int used = left.Count;
            // Split halves or single-thread slices can leave left and right equal; counting them
            // twice would hide unused threads.
            if (!(left.Group == right.Group && left.Mask == right.Mask))
                used += right.Count;
            // The removed thread 0 still counts as used; for example, 16 threads on one chip with
            // 16 used give 0 missing, not 1.
            int missing = total - used - (shavedCore0 ? 1 : 0);
            return new CpuLayout
            {
                ChipCount = ordered.Count,
                TotalThreads = total,
                ChipCountKnown = true,
                Left = left,
                Right = right,
                Warning = missing > 0
                    ? string.Format("Có {0} luồng chưa được dùng (máy trên 2 chip hoặc chip trải qua nhiều group).", missing)
                    : ""
            };
        }

        private static CpuSlice Largest(List<CpuSlice> chip)
        {
            return chip.OrderByDescending(s => s.Count).ThenBy(s => s.Group).First();
        }

        // Tách slice làm hai: nửa số luồng có bit thấp cho bên trái, phần còn lại cho bên phải.
        private static void SplitInHalf(CpuSlice slice, out CpuSlice left, out CpuSlice right)
        {
            if (slice.Count < 2) { left = slice; right = slice; return; }
            // Odd counts give the extra thread to the right; for example, 7 threads give 3 on the
            // left and 4 on the right.
            int want = slice.Count / 2;
            int kept = 0;
            ulong leftMask = 0;
            for (int c = 0; c < 64 && kept < want; c++)
            {
                ulong bit = 1UL << c;
                if ((slice.Mask & bit) != 0) { leftMask |= bit; kept++; }
            }
            left = new CpuSlice(slice.Group, leftMask);
            right = new CpuSlice(slice.Group, slice.Mask & ~leftMask);
        }
    }
}
