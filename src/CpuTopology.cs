using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace BeastTuner
{
  // Which logical CPUs are performance cores, read from the efficiency class Windows reports per
  // core. .NET 4.5 exposes no API for this. On a hybrid chip the cores with the highest efficiency
  // class form the mask; on a uniform chip there is no split and the mask stays 0.
  public static class CpuTopology
  {
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetLogicalProcessorInformationEx(int relationship, IntPtr buffer, ref int returnedLength);

    const int RelationProcessorCore = 0;   // LOGICAL_PROCESSOR_RELATIONSHIP.RelationProcessorCore
    const int Processor = 8;               // PROCESSOR_RELATIONSHIP starts after Relationship + Size

    /// <summary>
    /// Probe runs once per process; any failure leaves the not-hybrid answer for good.
    /// </summary>
    static bool _done; static long _pCores; static bool _hybrid;

    public static bool IsHybrid { get { Probe(); return _hybrid; } }
    // 0 on uniform chip = nothing to steal from (callers must not apply these on IsHybrid == false)
    public static long PCoreMask { get { Probe(); return _pCores; } }

    static void Probe()
    {
      if (_done) return;
      _done = true;
      try { Walk(); }
      catch { _pCores = 0; _hybrid = false; }   // P/E detection must never crash Beast Mode - safe "unused" reads
    }

    static void Walk()
    {
      int len = 0;
      // The first call only asks for the size; len comes back with the bytes the buffer needs.
      GetLogicalProcessorInformationEx(RelationProcessorCore, IntPtr.Zero, ref len);
      if (len <= 0) return;
      IntPtr buf = Marshal.AllocHGlobal(len);
      try
      {
        if (!GetLogicalProcessorInformationEx(RelationProcessorCore, buf, ref len)) return;
        // efficiency class -> union of its cores' affinity masks
        Dictionary<byte, long> classes = new Dictionary<byte, long>();
        long @base = buf.ToInt64();
        int off = 0;
        // Variable-length records, never trust pointer math past `len`.
        while (off + 8 <= len)
        {
          IntPtr rec = new IntPtr(@base + off);
          int relationship = Marshal.ReadInt32(rec, 0);
          int rec_size = Marshal.ReadInt32(rec, 4);
          if (rec_size <= 0) break;   // corrupt - cannot advance; keep what we have
          // Needs the record to reach offset 40 within the buffer so the mask read at Processor +
          // 24 does not run past len.
          if (relationship == RelationProcessorCore && off + 40 <= len)
          {
            byte effClass = Marshal.ReadByte(rec, Processor + 1);   // BYTE EfficiencyClass at +8+1, after Flags
            long mask = IntPtr.Size == 8 ? Marshal.ReadInt64(rec, Processor + 24) : (long)(uint)Marshal.ReadInt32(rec, Processor + 24);   // GroupMask.Mask: KAFFINITY is 64-bit on amd64, 32-bit on x86 - read the real width
            long cur;
            classes.TryGetValue(effClass, out cur);
            classes[effClass] = cur | mask;
          }
          // Records vary in size, so the step is each record's own Size field, never a fixed
          // stride.
          off += rec_size;
        }
        if (classes.Count > 1)
        {
          _hybrid = true;
          byte topClass = 0;
          // Windows gives a higher efficiency class to faster cores, so the largest class is the
          // performance cores.
          foreach (byte c in classes.Keys) if (c > topClass) topClass = c;
          // Masks are combined per class, so several P-cores in the same group give a single bit
          // set.
          _pCores = classes[topClass];
        }
        // One class (uniform chips, VMs): _pCores stays 0 - the callers' "no split" state
      }
      finally { Marshal.FreeHGlobal(buf); }
    }
  }
}
