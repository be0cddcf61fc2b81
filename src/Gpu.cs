using System;
using System.Management;

namespace BeastTuner
{
    // One GPU vendor driver. The app auto-detects which one this PC has.
    public abstract class Gpu
    {
        /// <summary>
        /// Callers disable every tuning control while this is false.
        /// </summary>
        public bool Ok;
        public string Vendor = "none";   // "NVIDIA" or "AMD"
        public string Name = "?";
        public string Driver = "?";
        public string LastError = string.Empty;

        // sensors / power / fans
        public double DefaultPowerW;
        public double MinPowerW;
        public double MaxPowerW;
        public uint FanCount;
        public uint FanMin = 30, FanMax = 100;   // percent range we may set

        // capabilities
        public int MaxBoostMHz;          // heuristic over default clock
        public double VramGB;
        public bool MemOffsetDoubled;    // some drivers report memory as double the real clock
        public bool CanLockClocks;
        public bool CanVolt;
        public int VoltOffMin, VoltOffMax;
        public int CoreOffMin = -1000, CoreOffMax = 1000;
        public int MemOffMin = -2000, MemOffMax = 6000;

        // identity for the per-GPU preset
        public string Family = string.Empty;
        public int PcieWidth;      // current link width (grows when the card is busy)
        public int PcieMaxWidth;   // widest link the card + board can do (e.g. x16)
        public int PcieGen;        // current generation (drops to 1 when idle)
        public int PcieMaxGen;     // fastest generation the card + board can do
        /// <summary>
        /// Same encoding as HwInfo.ReBar, which ReBarOff reads as 2.
        /// </summary>
        public byte ReBar;         // 0 = unknown, 1 = on, 2 = off (derived from the prefetchable BAR)

        protected Gpu() { }

        // --- lifecycle / sensors (mandatory) ---
        public abstract bool Init();
        public abstract void Shutdown();
        public abstract GpuSample Sample();

        // --- tuning, in MHz offsets like MSI Afterburner ---
        public abstract int GetOffset(bool memory);          // current offset
        public abstract bool SetOffset(bool memory, int mhz); // apply offset
        public abstract bool SetPowerLimitW(double w);
        public abstract bool LockClocks(int maxMHz);         // soft cap on top boost
        public abstract bool UnlockClocks();

        // --- fans ---
        public abstract bool SetFanPct(int pct);
        public abstract bool FanAuto();

        public virtual bool SetVoltOffset(int mv) { return true; }
        // Frame cap. `how` says what the card really did so the app never
        // claims a limit it could not set (NVIDIA won't switch a cap on
        // without a value to hold it at).
        public virtual bool SetFrameCap(int fps, out string how)
        { how = "not supported"; return false; }
        // Take back whatever frame cap was set - including whatever the
        // driver had already saved before the app ran. `saved` is what
        // FrameCapSaved returned earlier. Returns false when the driver
        // refused, so the app knows the game might still be capped.
        public virtual bool ClearFrameCap(string saved) { return false; }
        // A driver setting found already in place when the app starts that
        // it did not store itself (the classic case: a frame cap of 240
        // left over from a game launcher). Empty when there is none.
        public virtual string FrameCapSaved { get { return string.Empty; } }
        // The graphics driver's OWN per-game / per-program settings - the
        // same list you could set in its control panel by hand. Empty when
        // there are none. They outrank the global settings, so stale
        // entries here will quietly override what this app sets.
        public virtual string GameSettingsText() { return string.Empty; }
        // Did the card disappear and come back since the last look (driver
        // update, driver reset, cable wiggle)? Returns true exactly once
        // per such reconnect so the app can put its overrides back on.
        public virtual bool TakeReconnected() { return false; }
        public virtual int GetVoltOffset() { return 0; }

        /// <summary>
        /// Order matters little, but the voltage offset is reset last; drivers that keep the
        /// default SetVoltOffset just report success.
        /// </summary>
        public virtual void ResetToStock()
        {
            SetOffset(false, 0);
            SetOffset(true, 0);
            UnlockClocks();
            SetVoltOffset(0);
            // fan auto is handled by the app's restore path
        }

        // Detect which GPU is present and return the matching driver.
        public static Gpu Detect(Action<string> log)
        {
            // NVIDIA is probed first, so on a PC where both drivers could initialise the NVIDIA
            // driver always wins and AMD is never tried.
            NvidiaGpu nv = new NvidiaGpu();
            if (nv.Init()) { return nv; }
            // Each failed probe's error is kept so the fallback's LastError can say why both
            // vendors were rejected.
            string nvErr = nv.LastError;
            AmdGpu amd = new AmdGpu();
            if (amd.Init()) { return amd; }
            string amdErr = amd.LastError;
            // The fallback is returned even though its Init reports false; callers read Ok, never
            // null, so a NoGpu must always come back.
            NoGpu none = new NoGpu();           // no recognized card: monitoring off,
            none.Init();                        // every control greyed out
            none.LastError = "no supported NVIDIA or AMD tuning found (NVIDIA: "
                + nvErr + "; AMD: " + amdErr + ")";
            return none;
        }

        // The card's name as Windows itself sees it (the display adapters),
        // for tuning setups where neither supported driver finds anything
        // (Intel Arc, an unusual OEM card). Windows Basic adapters and
        // virtual display devices are skipped; a GPU-looking name is
        // preferred over an onboard/IGD one when both show up.
        public static string WindowsGpuName()
        {
            // Empty means nothing usable was found; callers substitute their own label.
            string best = string.Empty;
            try
            {
                // Any WMI failure (service off, query refused) is swallowed below and leaves the
                // result empty, so this never throws.
                using (ManagementObjectSearcher s = new ManagementObjectSearcher(
                    "SELECT Name, AdapterRAM FROM Win32_VideoController"))
                {
                    foreach (ManagementObject o in s.Get())
                    {
                        // A missing Name turns into an empty string and is skipped like a Basic or
                        // Virtual adapter.
                        string n = Convert.ToString(o["Name"]) ?? string.Empty;
                        if (n.Length == 0 || n.IndexOf("Basic", StringComparison.OrdinalIgnoreCase) >= 0
                            || n.IndexOf("Virtual", StringComparison.OrdinalIgnoreCase) >= 0)
                        { continue; }
                        // The match is a plain substring test, so any name containing "Arc" in any
                        // case counts as GPU-like.
                        bool gpuLike = n.IndexOf("NVIDIA", StringComparison.OrdinalIgnoreCase) >= 0
                            || n.IndexOf("Radeon RX", StringComparison.OrdinalIgnoreCase) >= 0
                            || n.IndexOf("Arc", StringComparison.OrdinalIgnoreCase) >= 0;
                        // The first usable name is kept as a fallback, and every later GPU-looking
                        // name replaces it, so with two such cards the last one listed wins.
                        if (best.Length == 0 || gpuLike) { best = n; }
                    }
                }
            }
            catch { }
            return best;
        }
    }

}
