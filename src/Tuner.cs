using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace BeastTuner
{
    // What the setup wizard asked: sims or other games first, how bold, which headset, the PC's name.
    public class SetupChoices
    {
        public bool Sims;
        public string Level;       // cautious / balanced / performance (older files: safest / max / sim)
        public string Headset;
        public string PcName;
    }

    // Sizes the stages and CPU presets for this PC at a tuning level, and builds the config setup saves.
    public static class Tuner
    {
        // Stamped on a finished setup; 0 means setup never finished.
        const int SetupVersion = 1;

        // Against "balanced": the cautious level halves every overclock and undervolt, performance goes a quarter further.
        static double Factor(string level)
        {
            switch ((level ?? string.Empty).ToLowerInvariant())
            {
                case "safest": case "cautious": return 0.5;
                case "max": case "performance": return 1.25;
            }
            return 1.0;
        }

        // Offsets are set in steps of 5 (MHz or mV).
        static int Step(double v) { return (int)(Math.Round(v / 5.0) * 5); }

        // The balanced 'strong' stage per card family: core and memory offset (MHz), voltage offset (mV, AMD).
        // A card that can't be tuned gets zeros, so an unsized stage never changes anything.
        static void Strong(HwInfo hw, out int core, out int mem, out int mv)
        {
            core = mem = mv = 0;
            if (!hw.GpuTuning) return;
            switch (hw.FamilyOverride.Length > 0 ? hw.FamilyOverride : hw.GpuFamily)
            {
                case "Blackwell": case "Ada": core = 150; mem = 1000; break;
                case "Ampere": case "Turing": core = 100; mem = 500; break;
                case "Pascal": core = 75; mem = 300; break;
                case "RDNA4": case "RDNA3": core = 75; mem = 100; mv = -50; break;
                case "RDNA2": core = 50; mem = 75; mv = -40; break;
                default:
                    if (hw.GpuVendor == "AMD") { core = 40; mem = 50; mv = -30; }
                    else { core = 50; mem = 200; }
                    break;
            }
            if (!hw.GpuCanVolt) mv = 0;
        }

        static StagePreset Make(string name, double core, double mem, int cap, double mv, string description)
        {
            StagePreset st = AppConfig.MakeStage(name, Step(core), Step(mem), cap, description);
            st.VoltOffsetMv = Step(mv);
            return st;
        }

        public static List<StagePreset> Stages(HwInfo hw, string level)
        {
            double k = Factor(level);
            int core, mem, mv;
            Strong(hw, out core, out mem, out mv);
            // The undervolt stage caps the top clock below the card's boost (lower on bolder levels);
            // the core offset then reaches that clock at a lower voltage.
            int cap = hw.GpuTuning && hw.GpuCanLock && hw.GpuMaxBoostMHz > 0 ? Step(hw.GpuMaxBoostMHz * (1 - 0.1 * k)) : 0;
            return new List<StagePreset>
            {
                Make("stock", 0, 0, 0, 0, "Stock clocks: the graphics card and CPU run as they ship."),
                Make("mild", core * k / 2, mem * k / 2, 0, mv * k / 2, "Half of 'strong': a little more speed at no noticeable heat. The everyday tune."),
                Make("sim", core * k / 2, mem * k / 2, 0, mv * k / 2, "For CPU-bound sims: the graphics card as on 'mild', the CPU holding its boost longer and cooler."),
                Make("strong", core * k, mem * k, 0, mv * k, "Full tune for GPU-bound games, sized for this card."),
                Make("max-oc", core * k * 1.5, mem * k * 1.5, 0, mv * k / 2, "The biggest overclock. Runs hot - test each game on it first."),
                Make("undervolt", core * k, 0, cap, mv * k * 1.5, "Cooler and quieter: top clock capped, less voltage. Used on battery and when a card runs hot."),
                Make("hands-off", 0, 0, 0, 0, "For games with strict anti-cheat: clocks, voltages and the CPU are left alone."),
            };
        }

        public static List<CpuPreset> CpuPresets(HwInfo hw, string level)
        {
            double k = Factor(level);
            // No extra all-core clocks on the cautious level, nor on 13th/14th gen i7/i9 (more clock asks more voltage there).
            bool noRatio = k < 1 || ((hw.IntelGen == 13 || hw.IntelGen == 14) && (hw.IntelTier == "i7" || hw.IntelTier == "i9"));
            List<CpuPreset> list = AppConfig.DefaultCpuPresets();
            foreach (CpuPreset cp in list)
            {
                // Undervolts scale with the level; power limits stay, XTU holds them to what the CPU allows.
                foreach (CpuSetting s in cp.Settings)
                {
                    Match m = Regex.Match(s.Value, @"^(-\d+)mV$");
                    if (m.Success) s.Value = Step(int.Parse(m.Groups[1].Value) * k) + "mV";
                }
                if (noRatio && cp.Settings.RemoveAll(s => s.Control == AppConfig.RxAllCoreRatios) > 0)
                    cp.Description = "Full power limits, no undervolt - no all-core overclock on this PC at this level.";
            }
            return list;
        }

        // The stage new games start on.
        static string DefaultStage(SetupChoices ch, string level)
        {
            if (Factor(level) < 1) return "mild";
            return ch.Sims || string.Equals(level, "sim", StringComparison.OrdinalIgnoreCase) ? "sim" : "strong";
        }

        public static AppConfig Build(HwInfo hw, SetupChoices ch, AppConfig existing)
        {
            // Always a copy: the wizard adds the ticked games to what comes back, builds again whenever the
            // Ready page opens and may be cancelled, so the live config only changes when Finish saves.
            AppConfig c = existing != null ? Store.ParseImport(Store.ExportJson(existing)) : AppConfig.Defaults();
            string level = string.IsNullOrEmpty(ch.Level) ? "balanced" : ch.Level;

            // Stages and CPU presets the user made keep their place after the sized built-in ones.
            List<StagePreset> stages = Stages(hw, level);
            foreach (StagePreset st in c.Stages)
                if (!stages.Any(x => string.Equals(x.Name, st.Name, StringComparison.OrdinalIgnoreCase))) stages.Add(st);
            c.Stages = stages;
            List<CpuPreset> presets = CpuPresets(hw, level);
            foreach (CpuPreset cp in c.CpuPresets)
                if (!presets.Any(x => string.Equals(x.Name, cp.Name, StringComparison.OrdinalIgnoreCase))) presets.Add(cp);
            c.CpuPresets = presets;

            // The template every new game profile copies; the cautious level keeps the card's stock power limit.
            Profile d = new Profile();
            d.Stage = DefaultStage(ch, level);
            d.PowerLimitW = Factor(level) < 1 || !hw.GpuTuning ? 0 : (int)hw.GpuMaxW;
            d.FanMode = "curve";
            d.PowerPlan = "Ultimate Performance";
            d.Priority = "AboveNormal";
            d.GameDvrOff = true;
            c.GameDefaults = d;

            AppSettings s = c.Settings;
            s.TuneLevel = level;
            s.Headset = string.IsNullOrEmpty(ch.Headset) ? "none" : ch.Headset;
            s.SimsFocus = ch.Sims;
            if (!string.IsNullOrEmpty(ch.PcName)) s.PcName = ch.PcName;
            s.SetupVersion = SetupVersion;
            return c;
        }

        // The plan in words, "\n" line ends. detailed adds each stage's description and the CPU presets' settings.
        public static string Explain(HwInfo hw, AppConfig cfg, bool detailed = true)
        {
            StringBuilder b = new StringBuilder();
            AppSettings s = cfg.Settings;
            b.Append("Level ").Append(s.TuneLevel).Append(s.SimsFocus ? ", sims first" : ", other games first").Append(", VR headset ").Append(s.Headset).Append(".\n");
            b.Append("Graphics card: ").Append(hw.GpuTuningText).Append('\n');
            b.Append("Processor: ").Append(hw.CpuTuningText).Append('\n');
            Profile d = cfg.GameDefaults;
            if (d != null)
                b.Append("New games start on '").Append(d.Stage).Append("', power limit ").Append(d.PowerLimitW > 0 ? d.PowerLimitW + " W" : "stock")
                 .Append(", fans on a curve, power plan ").Append(d.PowerPlan).Append(", Game DVR off.\n");
            b.Append("\nStages (graphics core / memory offset, clock cap, voltage; CPU preset):\n");
            foreach (StagePreset st in cfg.Stages)
            {
                b.Append(string.Format("  {0,-10} core {1:+0;-0;0} MHz, memory {2:+0;-0;0} MHz{3}{4}; CPU {5}\n", st.Name, st.CoreOffsetMHz, st.MemOffsetMHz,
                    st.MaxClockMHz > 0 ? ", cap " + st.MaxClockMHz + " MHz" : "", st.VoltOffsetMv != 0 ? ", " + st.VoltOffsetMv + " mV" : "",
                    string.IsNullOrEmpty(st.CpuPreset) ? "left to you" : st.CpuPreset));
                if (detailed && !string.IsNullOrEmpty(st.Description)) b.Append("             ").Append(st.Description).Append('\n');
            }
            if (detailed)
            {
                b.Append("\nCPU presets:\n");
                foreach (CpuPreset cp in cfg.CpuPresets)
                    b.Append("  ").Append(cp.Name).Append(": ").Append(cp.Description)
                     .Append(cp.Settings.Count > 0 ? " (" + string.Join(", ", cp.Settings.Select(x => x.Value).ToArray()) + ")" : "").Append('\n');
            }
            return b.ToString();
        }
    }
}
