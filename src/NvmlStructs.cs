/*
 * Blittable structs that mirror native NVML layouts so the P/Invoke calls can fill them directly.
 * Sequential layout keeps the fields in declared order, which must match the native order.
 */
using System.Runtime.InteropServices;

namespace BeastTuner
{
    [StructLayout(LayoutKind.Sequential)]
    public struct NvmlBAR1Memory
    {
        public ulong bar1Total;
        public ulong bar1Free;
        public ulong bar1Used;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct NvmlClockOffset
    {
        /// <summary>
        /// Carries the struct version for the native call and must be set before the struct is
        /// passed.
        /// </summary>
        public uint version;
        public int type;
        public int pstate;
        public int clockOffsetMHz;
        public int minClockOffsetMHz;
        public int maxClockOffsetMHz;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct NvmlMemory
    {
        public ulong total;
        public ulong free;
        public ulong used;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct NvmlUtilization
    {
        public uint gpu;
        public uint memory;
    }
}
