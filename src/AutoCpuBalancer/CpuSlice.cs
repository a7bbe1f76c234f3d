namespace AutoCpuBalancer
{
    /// <summary>
    /// Một phần CPU để đặt affinity: (Group, Mask). Mask là 64-bit logical processors
    /// trong processor group đó.
    /// </summary>
    public class CpuSlice
    {
        public ushort Group;
        public ulong Mask;
        public CpuSlice(ushort group, ulong mask) { Group = group; Mask = mask; }
        /// <summary>
        /// Counts the set bits by clearing the lowest one each step, e.g. 0b1011 gives 3.
        /// </summary>
        public int Count { get { int c = 0; for (ulong x = Mask; x != 0; x &= x - 1) c++; return c; } }
    }

    public class CpuLayout
    {
        public int ChipCount;          // số chip (L3 group)
        public int TotalThreads;       // tổng số luồng
        public CpuSlice Left;
        public CpuSlice Right;
        public bool ChipCountKnown;
        public string Warning = "";
    }
}
