using System;
using System.Runtime.InteropServices;
using System.Text;
using Nvml = BeastTuner.Interop.NvmlNative;

namespace BeastTuner {
    /// <summary>
    /// Filled by NvidiaGpu.Sample; a new instance stays Ok = false with every number 0, so callers
    /// check Ok before showing any field.
    /// </summary>
    public class GpuSample {
        public bool Ok;
        public int TempC;
        public double PowerW;
        public double PowerLimitW;
        public int CoreMHz;
        public int MemMHz;
        public int MaxCoreMHz;
        public int MaxMemMHz;
        public int UtilPct;
        public int FanPct;
        public double VramUsedGB;
        public ulong Reasons;
        public int FanRpm = -1;    // -1 = not read
        public int HotspotC = -1;  // -1 = not read

        // plain words for what is holding the clocks back
        public string LimitText {
            // Each bit tested here is one clock event reason. When bit 6 or 7 is also set, bit 3
            // gets no "hw-slowdown" of its own, because "thermal" or "power-brake" already names
            // the cause.
            get {
                // An unread sample gives an empty string rather than "none", so "no reading" and
                // "nothing limiting" look different.
                if (!Ok) return "";
                StringBuilder b = new StringBuilder();
                if ((Reasons & (1UL << 2)) != 0) b.Append("power ");
                if ((Reasons & ((1UL<<5) | (1UL<<6))) != 0) b.Append("thermal ");
                if ((Reasons & (1UL << 7)) != 0) b.Append("power-brake ");
                if ((Reasons & (1UL << 3)) != 0 && (Reasons & ((1UL << 6) | (1UL << 7))) == 0)
                    b.Append("hw-slowdown ");
                if ((Reasons & (1UL << 0)) != 0) b.Append("idle ");
                string s = b.ToString().Trim();
                // Reasons of 0, or only bits not tested above, come out as "none".
                return s.Length > 0 ? s : "none";
            }
        }
    }

    // ---------------------------------------------------------------------------------
    //  NVIDIA - through nvml.dll
    // ---------------------------------------------------------------------------------
    public class NvidiaGpu : Gpu {
        const int NVML_CLOCK_GRAPHICS = 0;
        const int NVML_CLOCK_MEM = 2;
        /// <summary>
        /// The handle of device index 0 only; every call below works on the first GPU.
        /// </summary>
        IntPtr device = IntPtr.Zero;
        /// <summary>
        /// Cleared at most once, the first time the v2 entry point is missing. After that every
        /// sample reads the v1 call.
        /// </summary>
        bool useV2 = true;                    // clock event reasons v2 until the entry point turns out to be missing
        /// <summary>
        /// Set only after a VF-offset write reads back the exact value, so GetOffset and SetOffset
        /// go to the same path from then on.
        /// </summary>
        readonly bool[] vfOffsetOk = new bool[2]; // per clock: 0 = core, 1 = memory - the older VF-offset call applied and read back -> keep using it
        readonly bool[] ignored = new bool[2];  // sticky per clock: this driver takes no clock offsets, so stop retrying every cycle

        public NvidiaGpu() { Vendor = "NVIDIA"; MemOffsetDoubled = true; CanLockClocks = true; }

        /// <summary>
        /// The ANSI text comes from NVML's error-string call. If that call throws, for example
        /// because the library failed to load, only the bare code is returned.
        /// </summary>
        public static string Err(int rc) {
            try { return Marshal.PtrToStringAnsi(Nvml.ErrorString(rc)) + " (rc " + rc + ")"; }
            catch { return "rc " + rc; }
        }

        /// <summary>
        /// Only the init call and the handle lookup can make Init fail. Every static query after
        /// them is optional, and a field whose call fails keeps its default.
        /// </summary>
        public override bool Init() {
            try {
                int rc = Nvml.Init();
                if (rc != 0) { LastError = "nvmlInit: " + Err(rc); return false; }
                rc = Nvml.DeviceGetHandleByIndex(0, out device);
                if (rc != 0) { LastError = "GetHandle: " + Err(rc); Nvml.Shutdown(); return false; }

                // static info
                StringBuilder nm = new StringBuilder(96);
                if (Nvml.DeviceGetName(device, nm, 96) == 0) Name = nm.ToString();
                nm = new StringBuilder(96);
                if (Nvml.SystemGetDriverVersion(nm, 96) == 0) Driver = nm.ToString();
                uint pw;
                // NVML reports power in milliwatts: 250000 becomes 250.0 W.
                if (Nvml.DeviceGetPowerManagementDefaultLimit(device, out pw) == 0) DefaultPowerW = pw / 1000.0;
                uint w1, w2;
                if (Nvml.DeviceGetPowerManagementLimitConstraints(device, out w1, out w2) == 0) { MinPowerW = w1 / 1000.0; MaxPowerW = w2 / 1000.0; }
                if (Nvml.DeviceGetNumFans(device, out pw) == 0) FanCount = pw;
                if (Nvml.DeviceGetMinMaxFanSpeed(device, out w1, out w2) == 0) { FanMin = w1; FanMax = w2; }
                var o1 = GetOffsetStruct(NVML_CLOCK_GRAPHICS);
                // The offset ranges stay 0..0 when this call fails, so SetOffset clamps any
                // request to 0.
                if (Nvml.DeviceGetClockOffsets(device, ref o1) == 0) { CoreOffMin = o1.minClockOffsetMHz; CoreOffMax = o1.maxClockOffsetMHz; }
                o1 = GetOffsetStruct(NVML_CLOCK_MEM);
                if (Nvml.DeviceGetClockOffsets(device, ref o1) == 0) { MemOffMin = o1.minClockOffsetMHz; MemOffMax = o1.maxClockOffsetMHz; }
                uint mb;
                if (Nvml.DeviceGetMaxClockInfo(device, NVML_CLOCK_GRAPHICS, out mb) == 0) MaxBoostMHz = (int)mb;
                // can this driver lock clocks at all? (probed with a reset: 3 = NOT_SUPPORTED -> no)
                try { int rcL = Nvml.DeviceResetGpuLockedClocks(device); CanLockClocks = rcL != 3; }
                catch (Exception) { CanLockClocks = false; }
                NvmlMemory mem;
                // 1073741824 is 2^30, so the VRAM size is in GiB: 8589934592 bytes becomes 8.0.
                if (Nvml.DeviceGetMemoryInfo(device, out mem) == 0) VramGB = mem.total / 1073741824.0;
                // PCIe link, current and max, for the bottleneck check
                try {
                    uint pv;
                    if (Nvml.DeviceGetCurrPcieLinkWidth(device, out pv) == 0) PcieWidth = (int)pv;
                    if (Nvml.DeviceGetMaxPcieLinkWidth(device, out pv) == 0) PcieMaxWidth = (int)pv;
                    if (Nvml.DeviceGetCurrPcieLinkGeneration(device, out pv) == 0) PcieGen = (int)pv;
                    if (Nvml.DeviceGetMaxPcieLinkGeneration(device, out pv) == 0) PcieMaxGen = (int)pv;
                    // Resizable BAR from the BAR1 size: over half the VRAM = on, under ~600 MB = off, else unknown
                    NvmlBAR1Memory b1;
                    // Needs VramGB first, which is why the memory info is read above. With 8 GiB
                    // of VRAM, a BAR1 over 4 GiB gives 1 (on), under 600000000 bytes gives 2
                    // (off), and anything between gives 0.
                    if (Nvml.DeviceGetBAR1MemoryInfo(device, out b1) == 0 && VramGB > 0)
                        ReBar = b1.bar1Total > (ulong)(VramGB * 1073741824.0 * 0.5) ? (byte)1
                              : b1.bar1Total < 600000000 ? (byte)2 : (byte)0;
                } catch (Exception) {}
                // PCIe and BAR failures are swallowed above, so they never stop Init from
                // succeeding.
                Ok = true; return true;
            } catch (DllNotFoundException) { LastError = "nvml.dll not found (NVIDIA driver missing?)"; return false; }
            catch (Exception e) { LastError = e.Message; try { if (device != IntPtr.Zero) Nvml.Shutdown(); } catch (Exception) {} return false; }
        }

        /// <summary>
        /// Shutdown is skipped when Init never completed: a failed start has already shut NVML
        /// down again itself once its init had succeeded.
        /// </summary>
        public override void Shutdown() { try { if (Ok) Nvml.Shutdown(); } catch (Exception) {} }

        /// <summary>
        /// The version word puts the struct size in the low bits and version 1 at bit 24, as the
        /// versioned NVML structs expect. pstate 0 selects the top performance state.
        /// </summary>
        static NvmlClockOffset GetOffsetStruct(int type) {
            return new NvmlClockOffset {
                version = (uint)(Marshal.SizeOf(typeof(NvmlClockOffset)) | (1 << 24)),
                type = type, pstate = 0 };
        }

        public override GpuSample Sample() {
            var s = new GpuSample();
            // Returns a sample with Ok = false when the card was never initialised.
            if (!Ok) return s;
            try {
                uint v;
                if (Nvml.DeviceGetTemperature(device, 0, out v) == 0) s.TempC = (int)v;
                if (Nvml.DeviceGetPowerUsage(device, out v) == 0) s.PowerW = v / 1000.0;
                if (Nvml.DeviceGetEnforcedPowerLimit(device, out v) == 0) s.PowerLimitW = v / 1000.0;
                if (Nvml.DeviceGetClockInfo(device, NVML_CLOCK_GRAPHICS, out v) == 0) s.CoreMHz = (int)v;
                if (Nvml.DeviceGetClockInfo(device, NVML_CLOCK_MEM, out v) == 0) s.MemMHz = (int)v;
                uint mb;
                if (Nvml.DeviceGetMaxClockInfo(device, NVML_CLOCK_GRAPHICS, out mb) == 0) s.MaxCoreMHz = (int)mb;
                if (Nvml.DeviceGetMaxClockInfo(device, NVML_CLOCK_MEM, out mb) == 0) s.MaxMemMHz = (int)mb;
                NvmlUtilization u;
                if (Nvml.DeviceGetUtilizationRates(device, out u) == 0) s.UtilPct = (int)u.gpu;
                // Only the first fan is read. The check FanCount > 0 avoids a call that would fail
                // on a card with no fans.
                if (FanCount > 0 && Nvml.DeviceGetFanSpeed(device, 0u, out v) == 0) s.FanPct = (int)v;
                NvmlMemory m;
                if (Nvml.DeviceGetMemoryInfo(device, out m) == 0) s.VramUsedGB = m.used / 1073741824.0;

                // throttle reasons: v2 first, fall back to v1
                ulong r = 0;
                if (useV2) {
                    // Only a missing entry point switches to v1. Any other error leaves r at 0 and
                    // keeps trying v2 on the next sample.
                    try { Nvml.DeviceGetCurrentClocksEventReasons(device, out r); } catch (EntryPointNotFoundException) { useV2 = false; }
                }
                if (!useV2) { try { Nvml.DeviceGetCurrentClocksThrottleReasons(device, out r); } catch (Exception) {} }
                // If both calls fail, Reasons is 0 and LimitText shows "none".
                s.Reasons = r;
                s.Ok = true;
            } catch (Exception e) { LastError = e.Message; }
            return s;
        }

        public override int GetOffset(bool memory) {
            if (!Ok) return 0;
            var st = GetOffsetStruct(memory ? NVML_CLOCK_MEM : NVML_CLOCK_GRAPHICS);
            // Reading must use the same path that writing used. Otherwise the other call's value
            // would be reported, which is usually 0.
            if (vfOffsetOk[memory ? 1 : 0]) {       // older VF-offset path in use: read it back from there
                try { int vfOffset; if ((memory ? Nvml.DeviceGetMemClkVfOffset(device, out vfOffset) : Nvml.DeviceGetGpcClkVfOffset(device, out vfOffset)) == 0) return vfOffset; }
                catch (Exception) {}
                return 0;
            }
            // Returns 0 both on failure and for a real offset of 0.
            return Nvml.DeviceGetClockOffsets(device, ref st) == 0 ? st.clockOffsetMHz : 0;
        }

        public override bool SetOffset(bool memory, int mhz) {
            if (!Ok) return false;
            int min = memory ? MemOffMin : CoreOffMin, max = memory ? MemOffMax : CoreOffMax;
            // The request is clamped to the range read at Init. If that read failed the range is
            // 0..0, so every request becomes 0.
            if (mhz < min) mhz = min; if (mhz > max) mhz = max;
            int key = memory ? 1 : 0;
            // Returns true so a caller that repeats this every cycle does not show the same error
            // again. The value is not applied.
            if (ignored[key]) return true;        // already reported once; don't retry it every cycle
            string what = memory ? "Memory" : "Core";
            // Try nvmlDeviceSetClockOffsets first. A success only counts once a read-back shows the value landed.
            // Any other error is reported; unverified or NOT_SUPPORTED falls back to the older VF-offset call.
            if (!vfOffsetOk[key]) {
                var st = GetOffsetStruct(memory ? NVML_CLOCK_MEM : NVML_CLOCK_GRAPHICS);
                st.clockOffsetMHz = mhz;
                int rc = Nvml.DeviceSetClockOffsets(device, ref st);
                // The read-back goes through GetOffset, which uses this same struct path because
                // vfOffsetOk is still false here.
                if (rc == 0 && GetOffset(memory) == mhz) return true;   // verified - keep this path
                // Any error other than 3 stops here and does not try the older call.
                if (rc != 0 && rc != 3) { LastError = what + " offset: " + Err(rc); return false; }
                // (0 = not verified on this card; 3 = not supported) -> the older call below.
            }
            try {
                int rc = memory ? Nvml.DeviceSetMemClkVfOffset(device, mhz) : Nvml.DeviceSetGpcClkVfOffset(device, mhz);
                int back;
                // Success counts only when the write returns 0, the read-back returns 0 and the
                // value read equals mhz.
                if (rc == 0 && (memory ? Nvml.DeviceGetMemClkVfOffset(device, out back) : Nvml.DeviceGetGpcClkVfOffset(device, out back)) == 0 && back == mhz) {
                    vfOffsetOk[key] = true; return true;  // this path applied and read back correctly - remember it
                }
            } catch (EntryPointNotFoundException) {}
            // Neither path applied -> this driver takes no clock offsets through NVML. At 0 there is nothing to undo.
            if (mhz == 0) return true;
            // The flag is never cleared, so offsets stay off for this clock until the object is
            // rebuilt.
            ignored[key] = true;
            LastError = what + " offset: this card / driver does not accept clock offsets through NVIDIA's NVML (normal for GTX 10-series and older). Power limit, fans and everything else still work; " + what.ToLowerInvariant() + " offsets are skipped from now on.";
            return false;
        }

        // true once a clock offset has been refused on this driver
        public bool OffsetsIgnored { get { return ignored[0] || ignored[1]; } }

        public override bool SetPowerLimitW(double w) {
            if (!Ok) return false;
            // Clamped to the limits read at Init. If those were never read, both are 0 and any
            // request becomes 0 W.
            if (w < MinPowerW) w = MinPowerW; if (w > MaxPowerW) w = MaxPowerW;
            // NVML takes milliwatts: 220.5 W is sent as 220500.
            int rc = Nvml.DeviceSetPowerManagementLimit(device, (uint)(w * 1000.0));
            if (rc != 0) { LastError = "Power limit: " + Err(rc); return false; }
            return true;
        }

        public override bool LockClocks(int maxMHz) {
            // Without lock support this returns true, so callers treat it as done even though
            // nothing was applied.
            if (!Ok) return false; if (!CanLockClocks) return true;
            // maxMHz is cast to uint without a check, so callers must pass a positive value of 210
            // or more.
            int rc = Nvml.DeviceSetGpuLockedClocks(device, 210, (uint)maxMHz);   // min 210 MHz, max as given
            if (rc != 0) { LastError = "Clock lock: " + Err(rc); return false; }
            return true;
        }
        public override bool UnlockClocks() {
            if (!Ok) return false; if (!CanLockClocks) return true;
            int rc = Nvml.DeviceResetGpuLockedClocks(device);
            if (rc != 0) { LastError = "Clock unlock: " + Err(rc); return false; }
            return true;
        }

        public override bool SetFanPct(int pct) {
            if (!Ok || FanCount == 0) return false;
            // Clamped to the range NVML reports. If that read failed, both ends are 0 and every
            // request becomes 0 %.
            if (pct < (int)FanMin) pct = (int)FanMin;
            if (pct > (int)FanMax) pct = (int)FanMax;
            bool allOk = true;
            // Every fan is tried even after one fails. LastError keeps the last failure seen.
            for (uint f = 0; f < FanCount; f++) {
                int rc = Nvml.DeviceSetFanSpeed(device, f, (uint)pct);
                if (rc != 0) { LastError = "Fan: " + Err(rc); allOk = false; }
            }
            return allOk;
        }
        public override bool FanAuto() {
            if (!Ok || FanCount == 0) return false;
            bool allOk = true;
            for (uint f = 0; f < FanCount; f++)
                if (Nvml.DeviceSetDefaultFanSpeed(device, f) != 0) allOk = false;
            return allOk;
        }
    }
}
