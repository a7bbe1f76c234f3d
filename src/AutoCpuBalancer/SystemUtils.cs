using System;
using System.Runtime.InteropServices;

namespace AutoCpuBalancer
{
    // Khai báo Win32 (kernel32) cho affinity theo luồng và topology CPU.
    // Nhập từ "kernel32" (không có .dll): trên Windows vẫn là kernel32.dll, trên Linux là
    // libkernel32.so trong stubs/kernel32.
    public static class SystemUtils
    {
        /// <summary>
        /// Native GROUP_AFFINITY: KAFFINITY Mask, WORD Group, WORD Reserved[3] (16 bytes on 64-bit).
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct GROUP_AFFINITY
        {
            public IntPtr Mask;
            public ushort Group;
            public ushort Reserved0, Reserved1, Reserved2;
        }

        [DllImport("kernel32", SetLastError = true)]
        public static extern IntPtr OpenThread(uint dwDesiredAccess, bool bInheritHandle, int dwThreadId);

        [DllImport("kernel32", SetLastError = true)]
        public static extern IntPtr SetThreadAffinityMask(IntPtr hThread, IntPtr dwThreadAffinityMask);

        [DllImport("kernel32", SetLastError = true)]
        public static extern bool SetThreadGroupAffinity(IntPtr hThread, ref GROUP_AFFINITY groupAffinity, IntPtr previousGroupAffinity);

        [DllImport("kernel32", SetLastError = true)]
        public static extern bool CloseHandle(IntPtr hObject);

        [DllImport("kernel32", SetLastError = true)]
        public static extern bool GetLogicalProcessorInformationEx(int relationshipType, IntPtr buffer, ref int returnedLength);

        [DllImport("kernel32")]
        public static extern ushort GetActiveProcessorGroupCount();

        [DllImport("kernel32")]
        public static extern int GetActiveProcessorCount(ushort groupNumber);
    }
}
