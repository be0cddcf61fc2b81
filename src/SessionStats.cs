/*
 * Collects sums, maxima and counters from each Snapshot passed to Add, then works out averages and
 * percentages from them when asked. Snapshots without a working GPU reading are dropped, so most
 * averages divide by the count of accepted samples. CPU temperature, CPU power and headset figures
 * keep their own counts because those readings can be missing. ShareData packs rounded figures
 * into a dictionary, HealthLine and StutterNote give short lines, and Advice picks one
 * recommendation by testing rules in a fixed order. Report builds the full text under the
 * invariant culture.
 */
using System;
using System.Text; using System.Linq;
using System.Threading;
using System.Globalization;
using System.Collections.Generic;

namespace BeastTuner
{
    // Keeps track of what went on during a game session: how long it ran, what the GPU and CPU reached,
    // what held them back, and the advice that follows from it.
    public class SessionStats
    {
        public string Game;
        /// <summary>
        /// Both start at the constructor's stage. StageEnd then follows the last non-empty stage a
        /// snapshot reports.
        /// </summary>
        public string StageStart, StageEnd;
        /// <summary>
        /// Start is fixed when the object is built, and Duration measures wall-clock time from it
        /// to now, so time-based values change with every call.
        /// </summary>
        public DateTime Start = DateTime.Now;
        public string CpuPreset;                 // CPU preset the game ran at

        int samples;
        int gpuBound;                            // GPU-bound samples
        int cpuBound;                            // CPU-bound samples
        int balanced;                            // neither (balanced, or waiting on a frame cap)
        /// <summary>
        /// powerLimited and heatLimited count samples. heatSteps keeps the highest TempSteps seen,
        /// not a sum.
        /// </summary>
        int powerLimited, heatLimited, heatSteps;
        double gpuTempSum;
        double gpuTempMax;                       // GPU temperature sum / max
        double gpuLoadSum;                       // GPU load sum
        double gpuClockSum;                      // GPU core clock sum
        double gpuPowerSum;                      // GPU power sum
        double gpuPowerMax;                      // GPU power max
        double cpuTempSum;                       // CPU temperature sum
        double cpuTempMax;                       // CPU temperature max over the session
        double cpuBusySum;                       // CPU busy % sum
        double busiestSum;                       // busiest thread % sum (one core maxed while the rest sit = a main-thread wall)
        double cpuClockSum;                      // CPU package clock sum
        double cpuPowerSum;                      // CPU package power sum
        double cpuPowerMax;                      // CPU package power max
        double vramSum;                          // VRAM used sum
        double vramMax;                          // VRAM used max
        int cpuTempSamples, cpuPowerSamples;     // samples that had a CPU temperature / a CPU power reading
        double vrFpsSum;                         // headset fps sum
        double vrHzSum;                          // headset refresh sum
        int vrFpsSamples;                        // VR samples behind those two sums
        /// <summary>
        /// These counters are set from outside this class and take priority in Advice.
        /// </summary>
        public int DriverResets;
        public int WheaErrors;
        public bool FansMaxUsed;
        public string VrRuntime = string.Empty;  // "Virtual Desktop", "SteamVR", "Meta Link"
        public string ModChange = string.Empty;  // extra line for the report
        public int VrSamples;                    // samples where VR was on
        /// <summary>
        /// -1 means no free-RAM reading has been taken yet.
        /// </summary>
        public double MinFreeRamGB = -1;         // lowest free RAM seen (heavy mods can run short)
        public FrameSummary Frames;              // PresentMon frame-time overlay result, when it ran
        public ModScan Mods;                     // graphics mods the game loads

        public SessionStats(string game, string stage) { Game = game; StageStart = stage; StageEnd = stage; }

        // True when at least half of the samples were taken in VR.
        public bool MostlyVr { get { return samples > 0 && VrSamples * 2 >= samples; } }

        public void Add(Snapshot s, bool fansMax)
        {
            // Rejected snapshots do not count toward samples, so they change no average or
            // percentage.
            if (s == null || s.Gpu == null || !s.Gpu.Ok) return;
            samples++;
            GpuSample gpu = s.Gpu;
            gpuTempSum += gpu.TempC; if (gpu.TempC > gpuTempMax) gpuTempMax = gpu.TempC;
            gpuLoadSum += gpu.UtilPct; gpuClockSum += gpu.CoreMHz; gpuPowerSum += gpu.PowerW;
            if (gpu.PowerW > gpuPowerMax) gpuPowerMax = gpu.PowerW;
            vramSum += gpu.VramUsedGB; if (gpu.VramUsedGB > vramMax) vramMax = gpu.VramUsedGB;
            string limit = gpu.LimitText;
            // These are substring checks, so one sample can count as both power-limited and
            // heat-limited.
            if (limit.Contains("power")) powerLimited++;
            if (limit.Contains("thermal") || limit.Contains("hw-slowdown")) heatLimited++;
            // A negative CPU temperature means no reading, so it is left out of the sum, the
            // maximum and the count.
            if (s.CpuTempC >= 0) { cpuTempSum += s.CpuTempC; if (s.CpuTempC > cpuTempMax) cpuTempMax = s.CpuTempC; cpuTempSamples++; }
            // Readings that SaneCpuW turns negative are skipped, so CPU power averages cover only
            // samples with a usable value.
            double cpuW = Snapshot.SaneCpuW(s.CpuPowerW); if (cpuW >= 0) { cpuPowerSum += cpuW; if (cpuW > cpuPowerMax) cpuPowerMax = cpuW; cpuPowerSamples++; }
            cpuBusySum += s.CpuBusyPct; busiestSum += s.BusiestCorePct; cpuClockSum += s.CpuMHz;
            // Each accepted sample lands in exactly one of the three counters, so their
            // percentages add up to 100.
            if (s.Bottleneck.StartsWith("GPU")) gpuBound++;
            else if (s.Bottleneck.StartsWith("CPU")) cpuBound++;
            else balanced++;
            if (s.TempSteps > heatSteps) heatSteps = s.TempSteps;
            if (fansMax) FansMaxUsed = true;
            if (s.Stage.Length > 0) StageEnd = s.Stage;
            // A sample counts as VR if either the flag or the stage name says so. The headset fps
            // sums below also need InVr and positive fps and refresh values.
            if (s.InVr || s.Stage.EndsWith("(VR)")) VrSamples++;
            if (s.InVr && s.VrFps > 0 && s.VrHz > 0) { vrFpsSum += s.VrFps; vrHzSum += s.VrHz; vrFpsSamples++; }
            // Free RAM is read only on samples 1, 31, 61 and so on. The first valid reading seeds
            // the minimum.
            if (samples % 30 == 1) { double ram = MemTools.FreeRamGB(); if (ram >= 0) MinFreeRamGB = MinFreeRamGB < 0 ? ram : Math.Min(MinFreeRamGB, ram); }
        }

        public TimeSpan Duration { get { return DateTime.Now - Start; } }
        public int Samples { get { return samples; } }

        // What the session found, in a form the server will take: rounded, and keeping the units the numbers are written in.
        public Dictionary<string, object> ShareData()
        {
            Dictionary<string, object> data = new Dictionary<string, object>();
            if (samples == 0) return data;
            // Minutes come from wall-clock time, not from the sample count.
            data["minutes"] = Math.Round(Duration.TotalMinutes, 1);
            data["stage"] = StageEnd ?? string.Empty;
            data["stageStart"] = StageStart ?? string.Empty;
            // Lets the server tell headset sessions from monitor sessions.
            data["vr"] = MostlyVr;
            data["vrRuntime"] = VrRuntime ?? string.Empty;
            data["gpuTempAvg"] = Math.Round(gpuTempSum / samples, 1);
            data["gpuTempMax"] = Math.Round(gpuTempMax, 1);
            data["gpuLoadAvg"] = Math.Round(gpuLoadSum / samples, 1);
            data["gpuMhzAvg"] = Math.Round(gpuClockSum / samples);
            data["gpuWattsAvg"] = Math.Round(gpuPowerSum / samples);
            data["vramMaxGB"] = Math.Round(vramMax, 1);
            // -1.0 is sent when no CPU temperature was ever read.
            data["cpuTempMax"] = cpuTempSamples <= 0 ? -1.0 : Math.Round(cpuTempMax, 1);
            data["cpuBusyAvg"] = Math.Round(cpuBusySum / samples, 1);
            data["cpuThreadAvg"] = Math.Round(busiestSum / samples, 1);
            // Example: 12 GPU-bound samples out of 40 gives 30.
            data["gpuBoundPct"] = Math.Round(Pct(gpuBound));
            data["cpuBoundPct"] = Math.Round(Pct(cpuBound));
            data["powerLimitPct"] = Math.Round(Pct(powerLimited));
            data["thermalPct"] = Math.Round(Pct(heatLimited));
            data["heatSteps"] = heatSteps;
            data["driverResets"] = DriverResets;
            data["wheaErrors"] = WheaErrors;
            // The frame figures need at least 100 frames and a positive length, which also keeps
            // spikesPerMin from dividing by zero. Example: 45 hitches over 15 minutes gives 3.
            if (Frames != null && Frames.Frames >= 100 && Frames.Minutes > 0)
            {
                // Only with the frame-time overlay on, when PresentMon ran for long enough to mean something.
                data["fpsAvg"] = Math.Round(Frames.AvgFps, 1);
                data["fpsLow1"] = Math.Round(Frames.Low1Fps, 1);
                data["spikesPerMin"] = Math.Round(Frames.Hitches / Frames.Minutes, 2);
                data["gpuBusyPct"] = Math.Round(Frames.GpuBusyPct, 1);
            }
            if (Mods != null) data["mods"] = Mods.Print;
            return data;
        }

        static string Temp(double t, bool fahrenheit) { return IconFactory.FormatTemperature(t, fahrenheit); }
        double Pct(int p) { return samples == 0 ? 0 : 100.0 * p / samples; }

        public double CpuBoundPct { get { return Pct(cpuBound); } }
        public double GpuBoundPct { get { return Pct(gpuBound); } }

        /// <summary>
        /// Heat counts when heat-limited samples exceed one in twenty, using integer division.
        /// Example: with 40 samples, 3 or more are needed; below 20 samples, a single one is
        /// enough. Any heat back-off step, or a GPU maximum at the limit, also counts.
        /// </summary>
        public bool RanHot(int gpuLimitC) { return samples > 0 && (heatLimited > samples / 20 || heatSteps > 0 || gpuTempMax >= gpuLimitC); }
        /// <summary>
        /// Unlike RanHot, this ignores the GPU temperature limit and looks only at heat limiting
        /// and back-off steps.
        /// </summary>
        public bool HotEvenWithFans { get { return samples > 0 && (heatSteps > 0 || heatLimited > samples / 20); } }
        public string HealthLine(bool fahrenheit, int gpuLimitC)
        {
            // Rounds to whole degrees. Example: 83.6 C shows as 84 C, or as 83.6 × 9 / 5 + 32 =
            // 182.48, which shows as 182 F.
            Func<double, string> temp = t => fahrenheit ? Math.Round(t * 9 / 5 + 32) + " F" : Math.Round(t) + " C";
            List<string> parts = new List<string>();
            parts.Add((int)Duration.TotalMinutes + " min");
            if (Frames != null && Frames.Frames >= 100 && Frames.AvgFps > 0) parts.Add(string.Format("{0:0} fps avg, 1% low {1:0}", Frames.AvgFps, Frames.Low1Fps));
            if (samples > 0) parts.Add("GPU max " + temp(gpuTempMax));
            if (cpuTempSamples > 0) parts.Add("CPU max " + temp(cpuTempMax));
            parts.Add(RanHot(gpuLimitC) ? "ran hot / throttled" : "no throttling");
            // Example: 1 gives "1 driver reset", 3 gives "3 driver resets", and 0 gives "no driver
            // resets".
            parts.Add(DriverResets > 0 ? DriverResets + " driver reset" + (DriverResets == 1 ? "" : "s") : "no driver resets");
            return string.Join(", ", parts.ToArray()) + ".";
        }

        // A stutter line from the frame-time log (PresentMon), judged per minute, and only when it points at something a clock change cannot fix.
        public string StutterNote()
        {
            // Returns an empty string when License.Pro is false, or when there is too little frame
            // data.
            if (!License.Pro) return string.Empty;
            if (Frames == null || Frames.Frames < 100 || Frames.Minutes <= 0) return string.Empty;
            // The spike rate is checked first and wins. Otherwise, uneven frames are reported when
            // the average is more than twice the 1% low. Example: 90 fps average with a 40 fps low
            // gives 2.25.
            double h = Frames.Hitches / Frames.Minutes;
            if (h >= 3) return string.Format(" Stutter: {0:0.0} spikes a minute - a clock change won't fix that; look at shader cache, background apps, mods or streaming settings (ask Claude with the report).", h);
            if (Frames.Low1Fps > 0 && Frames.AvgFps / Frames.Low1Fps > 2) return " 1% lows are less than half the average - uneven frames; a frame cap a little under the average fps often feels smoother.";
            return string.Empty;
        }

        public string Advice(int gpuLimitC, bool fahrenheit)
        {
            // Rules are tested in order and the first match decides: driver resets, then CPU
            // hardware errors, heat, CPU temperature, CPU-bound share, GPU-bound with power limit,
            // GPU-bound alone, and finally balanced.
            if (samples == 0) return "Not enough data.";
            if (DriverResets > 0)
            {
                // Graphics mods that inject code are pointed out as a possible cause of the reset.
                string text = "GPU driver reset during the session - EveryRig™ already lowered this game's GPU overclock. Keep it there.";
                // If any detected mod reports Injects, a hint to test without mods is added.
                return text + (Mods != null && Mods.Found.Any(Injects) ? " Graphics mods were found in this game too - if it happens again at stock, test without them." : "");
            }
            if (WheaErrors > 0) return "CPU hardware error during the session - this game's CPU tuning was set to stock. Keep it there.";
            // This is the same test as RanHot, written out here.
            if (heatLimited > samples / 20 || heatSteps > 0 || gpuTempMax >= gpuLimitC) return "Ran hot (GPU held back by heat). Try the 'undervolt' stage or Fans 100% for this game.";
            // The CPU threshold is a fixed 95 degrees Celsius. The wording depends on whether CPU
            // presets are hidden on this machine.
            if (cpuTempSamples > 0 && cpuTempMax >= 95) return "CPU reached " + Temp(cpuTempMax, fahrenheit) + (HardwareScan.CpuPresetsHidden() ? ". Check the CPU cooler and case airflow (Ryzen tuning: Settings > Ryzen tuning (beta) on supported Ryzens)." : ". Try a cooler CPU preset (stage 'undervolt' or CPU 'cool-uv').");
            if (Pct(cpuBound) >= 40) return "Mostly CPU-bound (main thread). More GPU overclock won't help - keep 'sim' and lower CPU-heavy game settings (traffic, draw distance, AI units).";
            // Example: 60% GPU-bound with 55% power-limited matches here. At 60% GPU-bound with
            // 30% power-limited, the next rule is used instead.
            if (Pct(gpuBound) >= 50 && Pct(powerLimited) >= 50) return "GPU-bound and at its power limit most of the time - a higher stage gains little. 'undervolt' may keep the same fps cooler and quieter.";
            if (Pct(gpuBound) >= 50)
            {
                // Any stage other than these three gets the "top everyday stage" message.
                if (StageEnd == "stock" || StageEnd == "mild" || StageEnd == "sim") return "Mostly GPU-bound and cool - this game can try the next stage up ('strong'). Test one session, then check again.";
                return "Mostly GPU-bound at '" + StageEnd + "'. That is the top everyday stage - to go further lower render resolution / supersampling a notch.";
            }
            return "Balanced or frame-capped (reprojection / fps limit). No stage change needed.";
        }

        public string Report(bool fahrenheit, int gpuLimitC)
        {
            // The invariant culture makes every number use a dot as the decimal mark. The thread's
            // culture is restored in finally, even if ReportCore throws.
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            try { Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture; return ReportCore(fahrenheit, gpuLimitC); }
            finally { Thread.CurrentThread.CurrentCulture = culture; }
        }

        string ReportCore(bool fahrenheit, int gpuLimitC)
        {
            StringBuilder b = new StringBuilder();
            b.AppendLine("EveryRig™ session report");
            b.AppendLine("Game:      " + Game);
            b.AppendLine("Played:    " + Start.ToString("yyyy-MM-dd HH:mm") + "  for " + (int)Duration.TotalMinutes + " min (" + samples + " samples)");
            // No VR samples prints "monitor", under half prints monitor with the VR share, and
            // otherwise VR with the runtime. The share is added only when not every sample was VR.
            // Math.Max(1, samples) keeps the division safe at zero. Example: 30 of 40 samples
            // gives "VR - 75% of the time".
            b.AppendLine("Played in: " + (VrSamples == 0 ? "monitor" : !MostlyVr ? string.Format("monitor, VR {0:0}% of the time", 100.0 * VrSamples / Math.Max(1, samples)) : "VR" + (VrRuntime.Length > 0 ? " (" + VrRuntime + ")" : "") + (VrSamples >= samples ? "" : string.Format(" - {0:0}% of the time", 100.0 * VrSamples / Math.Max(1, samples)))));
            b.AppendLine("Stage:     " + StageStart + (StageEnd != StageStart ? " -> " + StageEnd : "")
                         + (HardwareScan.CpuPresetsHidden() ? "   CPU preset: n/a (AMD)" : "   CPU preset: " + (!string.IsNullOrEmpty(CpuPreset) ? CpuPreset : "n/a") + (RyzenTune.On ? " (Ryzen tuning)" : "")));
            if (samples > 0)
            {
                b.AppendLine();
                b.AppendLine(string.Format("GPU:  temp avg {0} / max {1}   load avg {2:0}%   core avg {3:0} MHz   power avg {4:0} W / max {5:0} W   VRAM max {6:0.0} GB",
                    Temp(gpuTempSum / samples, fahrenheit), Temp(gpuTempMax, fahrenheit), gpuLoadSum / samples, gpuClockSum / samples, gpuPowerSum / samples, gpuPowerMax, vramMax));
                b.AppendLine(string.Format("      held back by power {0:0}% of the time, by heat {1:0}%{2}", Pct(powerLimited), Pct(heatLimited), heatSteps > 0 ? ", heat back-off steps " + heatSteps : ""));
                // CPU temperature and power averages divide by their own sample counts and show
                // "-" or nothing when there were no readings.
                b.AppendLine(string.Format("CPU:  temp avg {0} / max {1}   busy avg {2:0}%   busiest thread avg {3:0}%   clock avg {4:0} MHz{5}",
                    cpuTempSamples <= 0 ? "-" : Temp(cpuTempSum / cpuTempSamples, fahrenheit), cpuTempSamples <= 0 ? "-" : Temp(cpuTempMax, fahrenheit), cpuBusySum / samples, busiestSum / samples, cpuClockSum / samples, cpuPowerSamples <= 0 ? "" : string.Format("   power avg {0:0} W / max {1:0} W", cpuPowerSum / cpuPowerSamples, cpuPowerMax)));
                b.AppendLine(string.Format("Limit: GPU-bound {0:0}%   CPU-bound {1:0}%   balanced / capped {2:0}%", Pct(gpuBound), Pct(cpuBound), Pct(balanced)));
                b.AppendLine(string.Format("Other: lowest free RAM {0}   fans 100% used: {1}   driver resets: {2}   CPU errors: {3}",
                    MinFreeRamGB < 0 ? "-" : MinFreeRamGB.ToString("0.0") + " GB", FansMaxUsed ? "yes" : "no", DriverResets, WheaErrors));
                if (vrFpsSamples > 0)
                {
                    double hz = vrHzSum / vrFpsSamples, fps = vrFpsSum / vrFpsSamples;
                    // The note appears when the game renders below 90% of the headset rate.
                    // Example: 90 Hz and 45 fps gives 45 < 81.
                    b.AppendLine(string.Format("VR:   headset shows {0:0} fps   game renders {1:0} fps{2}", hz, fps,
                        fps < hz * 0.9 ? "   (the headset fills in the missing frames - reprojection / motion smoothing)" : ""));
                }
            }
            if (Frames != null) b.AppendLine("Frames: " + Frames.Text());
            if (Mods != null)     { b.AppendLine(); b.Append(Mods.Text()); }
            if (ModChange.Length > 0) b.AppendLine(ModChange);
            b.AppendLine();
            // StutterNote is either empty or starts with a space, so it joins the advice sentence
            // directly.
            b.AppendLine("Advice: " + Advice(gpuLimitC, fahrenheit) + StutterNote());
            return b.ToString();
        }
        /// <summary>
        /// A named predicate, so it can be passed to Any as a method group.
        /// </summary>
        static bool Injects(ModInfo i) { return i.Injects; }

    }
}
