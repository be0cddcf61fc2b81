using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace BeastTuner
{
    // Everything the tool reads and controls about the machine. CPU and GPU
    // hardware counters use the official vendor libraries: Intel XTU (CPU),
    // NVML (NVIDIA GPUs) and AMD ADLX (Radeon). Power, disks, network and VR
    // software are read through ordinary Windows interfaces.
    public class HwInfo
    {
        // CPU
        public int Cores;
        public int Threads;
        public int IntelGen;            // 0 if not Intel
        public bool CpuUnlocked;        // K / KF suffix
        public bool AmdX3D;
        public string CpuName = string.Empty;
        public string CpuVendor = string.Empty;     // "Intel" or "AMD"
        public string IntelTier = string.Empty;     // "i3"/"i5"/"i7"/"i9" (for 13/14th-gen guidance)

        // GPU (filled when the runtime detects a supported NVIDIA or AMD GPU)
        public bool GpuTuning;           // true when tuning controls are usable
        public string GpuName = string.Empty;
        public string GpuVendor = "none";   // none | NVIDIA | AMD | Intel
        public string GpuFamily = string.Empty;   // Blackwell ... Pascal / RDNA4 ... GCN (nice label)
        public int GpuMaxBoostMHz;       // estimated from the default clock
        public double GpuDefaultW;
        public double GpuMaxW;
        public double GpuMinW;
        public double GpuVramGB;
        public string GpuDriver = string.Empty;
        public bool GpuCanVolt;
        public bool GpuCanLock;

        // RAM
        public double RamGB;
        public int RamSticks;
        public int RamRatedMHz;     // SPD rating of the installed modules
        public int RamRunningMHz;   // current speed (below rated = XMP/EXPO off)
        public int RamChannels;     // distinct memory channels in use (0 = unknown)

        // GPU bus link (shows PCIe 5.0-capable cards negotiating down, e.g. 4.0,
        // and whether Resizable BAR is active)
        public int PcieWidth;       // current link width (x16); 0 unknown
        public int PcieMaxWidth;    // widest link the card + board can do (x16)
        public int PcieGen;         // current generation (1 = idle down); 0 unknown
        public int PcieMaxGen;      // fastest generation the card + board can do
        public byte ReBar;          // 0 unknown, 1 on, 2 off

        // Disks, network and Windows settings
        public bool HasHdd;             // any non-NVMe C:\ or D:\ drive
        public bool AnyHdd;             // mechanical drive on any fixed local volume
        public double NetGbps;
        public bool Hags;
        public bool GameMode;
        public int OsBuild;

        // VR runtimes (presence only, used for a one-line summary)
        public bool HasVirtualDesktop;
        public bool HasMetaLink;
        public bool HasSteamVR;
        public bool HasPimax;
        public bool HasVarjo;
        public bool HasPico;
        public string OpenXrActive = string.Empty;

        // supporting tools
        public bool XtuInstalled;
        public bool PawnIoInstalled;
        public bool LhmPresent;     // LibreHardwareMonitor present (GPU load/memory-temp source)

        // hand-entered values
        public bool Manual;
        public string FamilyOverride = string.Empty;

        // Windows display names, for the "what did it detect" question.
        public string Board = string.Empty;
        public string Bios = string.Empty;
        public string Os = string.Empty;
        public List<string> Drives = new List<string>();
        public Dictionary<char, string> HddLetters = new Dictionary<char, string>();
        public string HddGames = string.Empty;
        public string NetLink = string.Empty;

        // --- status lines ---

        public bool XmpOff { get { return RamRatedMHz > 0 && RamRunningMHz > 0
                && RamRunningMHz < RamRatedMHz * 0.9; } }
        // The card's Resizable BAR setting, when it can be told. Card +
        // motherboard support but the BAR left small is switched off - on such
        // a PC this is worth real performance in the newest games.
        public bool ReBarOff { get { return ReBar == 2; } }
        // 2 sticks but one channel: they sit in the wrong slots.
        public bool RamSingleChannel { get { return RamChannels == 1 && RamSticks >= 2; } }

        public string CpuTuningText
        {
            get
            {
                // AMD is checked before the Intel tests, so IntelGen and XtuInstalled have no
                // effect on an AMD CPU.
                if (CpuVendor == "AMD")
                {
                    return RyzenTune.On
                        ? "AMD Ryzen tuning on (" + RyzenTune.Gen + ", beta): "
                          + (RyzenTune.HasCo ? "Curve Optimizer + power limits per game."
                                             : "power limits per game.")
                        : (RyzenTune.Supported
                            ? "AMD Ryzen tuning (beta) available for this " + RyzenTune.Gen
                              + " - switch it on in Settings > Ryzen tuning (beta)."
                            : "AMD Ryzen tuning: Ryzen 9000 and 3000 supported (opt in, beta); "
                              + "other Ryzen generations follow as testers confirm them. For now "
                              + "power plans, priorities and monitoring - the PC check shows this "
                              + "Ryzen's status.");
                }
                if (CpuVendor != "Intel") { return "Unknown CPU - no CPU tuning."; }
                // The order matters: generation 15 and up is answered before the XTU check, so
                // installing XTU never changes this line for those chips.
                if (IntelGen >= 15)
                { return "Core Ultra 200S: needs Intel XTU 10, which this app does not control yet - power plans and monitoring only."; }
                // IntelGen 0 means the generation is unknown, so it skips this branch and is
                // treated as tunable by generation.
                if (IntelGen > 0 && IntelGen < 10) { return "Older than 10th gen - no CPU tuning."; }
                if (!XtuInstalled)
                { return "Intel XTU (7.x) not installed - install it to enable CPU tuning" + (!CpuUnlocked ? " (power limits only on a non-K CPU)." : "."); }
                return !CpuUnlocked ? "Intel XTU found - locked (non-K) CPU: power limits only." : "Intel XTU found - undervolt, power limits and boost tuning available.";
            }
        }

        /// <summary>
        /// Must stay in step with the generation checks in CpuTuningText and the XTU tip in Tips:
        /// only gens 10 to 14 with XTU qualify.
        /// </summary>
        public bool CpuTunable
        { get { return CpuVendor == "Intel" && IntelGen >= 10 && IntelGen <= 14 && XtuInstalled; } }
        // AMD Ryzen tuning is in beta and opt-in (Settings > Ryzen tuning).

        public string GpuTuningText
        {
            get
            {
                // Without tuning, only an "Intel" vendor gets its own line; "none" and an NVIDIA
                // or AMD card that failed to initialise share the generic one.
                if (!GpuTuning)
                {
                    return GpuVendor == "Intel"
                        ? "Intel Arc - no tuning in this app (monitoring off)."
                        : "No NVIDIA / AMD tuning found - GPU not tuned.";
                }
                if (GpuVendor == "NVIDIA")
                { return "NVIDIA (NVML): core / memory offsets, power limit, " + (GpuCanLock ? "clock cap, " : "") + "fan control." + ((GpuFamily == "Pascal" || GpuFamily == "NVIDIA other") ? " (GTX 10-series and older may ignore clock offsets - the app checks and tells you.)" : ""); }
                // Any tunable vendor other than NVIDIA falls through to the AMD text.
                return "AMD (ADLX): max frequency, memory, " + (GpuCanVolt ? "voltage offset, " : "") + "power limit, fan curve.";
            }
        }

        public string Summary()
        {
            StringBuilder b = new StringBuilder();
            b.AppendLine("CPU:          " + CpuName + " (" + Cores + " cores / " + Threads + " threads)");
            b.AppendLine("  tuning:     " + CpuTuningText);
            // VRAM and driver are added only when known, so an undetected card prints just its
            // name.
            b.AppendLine("GPU:          " + GpuName + (GpuVramGB > 0 ? string.Format(" ({0:0} GB)", GpuVramGB) : "") + (GpuDriver.Length > 0 ? ", driver " + GpuDriver : ""));
            // Power and boost figures are shown only while tuning is on, since they are zero
            // otherwise.
            b.AppendLine("  tuning:     " + GpuTuningText + (GpuTuning ? string.Format(" Power {0:0}-{1:0} W (default {2:0}), max boost {3} MHz. Family: {4}.", GpuMinW, GpuMaxW, GpuDefaultW, GpuMaxBoostMHz, GpuFamily) : ""));
            b.AppendLine("Motherboard:  " + Board + (Bios.Length > 0 ? " (BIOS " + Bios + ")" : ""));
            b.AppendLine(string.Format("RAM:          {0:0} GB, {1} stick(s), running {2} MHz{3}",
                RamGB, RamSticks, RamRunningMHz,
                RamRatedMHz > 0 ? (" (rated " + RamRatedMHz + " MHz)") : ""));
            if (RamChannels > 0)
            { b.AppendLine("  channels:   " + RamChannels + (RamSingleChannel
                ? " (SINGLE channel - move the sticks to matching slots for dual channel)" : "")); }
            // The link line is printed when either the width or the BAR state is known; an unknown
            // generation with a known width prints "PCIe 0".
            if (PcieMaxWidth > 0 || ReBar != 0)
            { b.AppendLine("GPU link:     "
                + (PcieMaxWidth > 0 ? ("up to PCIe " + PcieMaxGen + " x" + PcieMaxWidth + "; ") : "")
                + "Resizable BAR " + (ReBar == 1 ? "on" : (ReBar == 2 ? "OFF" : "unknown"))
                + " (the live PCIe link idles down when not gaming)."); }
            foreach (string d in Drives) { b.AppendLine("Drive:        " + d); }
            b.AppendLine("Network:      " + (NetLink.Length > 0 ? NetLink : "?"));
            b.AppendLine("Windows:      " + Os + "  (HAGS " + (Hags ? "on" : "off") + ", Game Mode " + (GameMode ? "on" : "off") + ")");
            b.AppendLine("VR:           " + VrText());
            if (Manual)
            { b.AppendLine("Note:         some specs were entered / corrected by hand in the "
                + "setup wizard" + (FamilyOverride.Length > 0 ? " (card family " + FamilyOverride + ")" : "") + "."); }
            b.AppendLine("Tools:        Intel XTU " + (XtuInstalled ? "yes" : "no") + ", PawnIO driver " + (PawnIoInstalled ? "yes" : "no") + ", LibreHardwareMonitor " + (LhmPresent ? "yes" : "no"));
            return b.ToString();
        }

        public string VrText()
        {
            List<string> parts = new List<string>();
            if (HasVirtualDesktop) { parts.Add("Virtual Desktop"); }
            if (HasMetaLink) { parts.Add("Meta Quest Link"); }
            if (HasSteamVR) { parts.Add("SteamVR"); }
            if (HasPimax)
            {
                // The PimaxXR check reads the disk each call, so the summary reflects the current
                // install rather than the detected flag alone.
                bool xrBridge = File.Exists(Path.Combine(Environment.GetFolderPath(
                    Environment.SpecialFolder.ProgramFiles),
                    @"PimaxXR\pimax-openxr.json"));
                parts.Add(xrBridge ? "Pimax Play / PimaxXR" : "Pimax Play");
            }
            if (HasVarjo) { parts.Add("Varjo Base"); }
            if (HasPico) { parts.Add("PICO Connect"); }
            // Only the file name of the active OpenXR runtime's path is shown, keeping the line
            // short.
            return (parts.Count == 0 ? "no VR software found" : string.Join(", ", parts.ToArray()))
                + (OpenXrActive.Length > 0 ? "; active OpenXR runtime " + Path.GetFileName(OpenXrActive) : "");
        }

        public List<string> Tips()
        {
            List<string> t = new List<string>();
            if (XmpOff) { t.Add("Your RAM runs at " + RamRunningMHz + " MHz but is rated for " + RamRatedMHz + " MHz: turn on XMP / EXPO in the BIOS (free performance, big for CPU-bound sims)."); }
            if (RamSingleChannel) { t.Add("Your RAM is running in a single channel (the sticks are likely in the wrong slots): move them into the matching coloured slots - usually A2 and B2 - so both channels are used. Big gain for CPU-bound sims."); }
            if (ReBarOff) { t.Add("Resizable BAR is switched off (your card supports it): turn on "
                + "'Resizable BAR' (and 'Above 4G Decoding') in the BIOS - free performance, "
                + "especially in newer games."); }
            // The bound is under 31 rather than 32 because a 32 GB PC reports slightly less than
            // 32 after the hardware reserve; 30.9 still triggers the tip.
            if (RamGB > 0 && RamGB < 31) { t.Add(string.Format("{0:0} GB RAM: 32 GB is the comfortable minimum for MSFS / DCS in VR.", RamGB)); }
            if (HddGames.Length > 0) { t.Add(HddGames); }
            // Skipped when no GPU is detected at all, since the setting would not matter.
            if (!Hags && GpuVendor != "none") { t.Add("Hardware-accelerated GPU scheduling is off: Settings > System > Display > Graphics > Default graphics settings (usually smoother, needed for DLSS frame generation)."); }
            if (!GameMode) { t.Add("Windows Game Mode is off: Settings > Gaming > Game Mode."); }
            // 19045 is the final Windows 10 release; Windows 11 builds before
            // 22631 (e.g. 22000 = 21H2) are already past support.
            if ((OsBuild >= 22000 && OsBuild < 22631) || (OsBuild > 0 && OsBuild < 19045))
            { t.Add("Windows is on an old release (build " + OsBuild + ") that no longer gets updates: run Windows Update to the current version (security fixes + newer GPU scheduling)."); }
            // Requires a known speed under 1 Gbps on a link whose label starts with "Ethernet";
            // the label with that prefix removed is shown as the speed.
            if (NetLink.StartsWith("Ethernet") && NetGbps > 0 && NetGbps < 1) { t.Add("Ethernet runs at " + NetLink.Replace("Ethernet ", "") + ": a Cat5e/Cat6 cable or the router port should give 1 Gbps (matters for Virtual Desktop / Air Link)."); }
            if (HasVirtualDesktop && NetLink.StartsWith("Wi-Fi")) { t.Add("Virtual Desktop works best with the PC on Ethernet (PC wired, headset on a dedicated Wi-Fi 6/6E router)."); }
            // Mirrors CpuTunable: a supported Intel generation where only the missing XTU blocks
            // tuning.
            if (CpuVendor == "Intel" && IntelGen >= 10 && IntelGen <= 14 && !XtuInstalled) { t.Add("Install Intel XTU 7.x (intel.com) to let this app tune the CPU, then run Setup again."); }
            if (CpuVendor == "Intel")
            { if ((IntelGen == 13 || IntelGen == 14) && (IntelTier == "i7" || IntelTier == "i9")) { t.Add("13th/14th gen i7/i9: make sure the BIOS has Intel microcode 0x12B or newer (fixes the Vmin-shift instability). This app never raises CPU voltage on these chips."); } }
            if (!PawnIoInstalled) { t.Add("PawnIO driver not installed: needed for motherboard fans and AMD CPU temperatures (the installer can add it)."); }
            return t;
        }
    }
}
