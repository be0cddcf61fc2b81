/*
 * Drives the engine through every profile except the desktop one and reads back whether each tune
 * took, building a fixed-width text report as it goes. The step list is built up front so progress
 * can report a total. Each step applies a profile, waits, compares GPU offsets, CPU preset and
 * power plan with what the engine wants, then returns to the desktop. engine.Testing and
 * engine.TestVr are changed only while the loop runs and are reset in a finally block, even when a
 * step throws past its own handler.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Text.RegularExpressions;
using System.IO;
using System.IO.Compression;
using System.Threading;
using System.Timers;
using System.Globalization;
using System.ServiceProcess;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Web.Script.Serialization;
using Timer = System.Timers.Timer;

namespace BeastTuner {
    public static class SelfTest {
        // "Test all": applies every profile's tune in turn (a second pass with the headset tune where a
        // profile has a VR stage of its own), checks the graphics card and CPU took it, goes back to the
        // desktop after each one and writes logs\selftest-*.txt. progress(done, total, name) runs on the
        // caller's thread; the report's path comes back.
        public static async Task<string> Run(Engine engine, Action<int, int, string> progress) {
            List<KeyValuePair<Profile, bool>> steps = new List<KeyValuePair<Profile, bool>>();
            // Null entries and the desktop profile are skipped: the desktop is where every step
            // returns, not a step of its own.
            foreach (Profile p in engine.Cfg.Profiles.Where(x => x != null && x != engine.Cfg.Desktop)) {
                steps.Add(new KeyValuePair<Profile, bool>(p, false));
                // A second, VR step is added only for non-app profiles whose VR stage differs from
                // their normal stage; for example, five profiles of which two have a distinct VR
                // stage make seven steps.
                if (!p.IsApp && Engine.VrStageOf(p) != p.Stage) steps.Add(new KeyValuePair<Profile, bool>(p, true));
            }
            // Without Intel XTU or Ryzen tuning the CPU column shows n/a and the CPU never counts
            // as missed.
            bool cpuTuning = (engine.Xtu != null && engine.Xtu.Ok) || RyzenTune.On;
            StringBuilder b = new StringBuilder();
            b.AppendLine(Brand.Product + " self-test   " + DateTime.Now.ToString("yyyy-MM-dd HH:mm"));
            b.AppendLine("GPU: " + engine.Gpu.Name + (engine.Gpu.Ok ? ", driver " + engine.Gpu.Driver : " - no GPU control (" + engine.Gpu.LastError + ")"));
            b.AppendLine("CPU tuning: " + (engine.Xtu != null && engine.Xtu.Ok ? "Intel XTU" : RyzenTune.On ? "Ryzen" : "not available"));
            if (engine.State.SafeMode) b.AppendLine("Safe mode is on: every profile is checked at stock. " + engine.State.SafeModeReason);
            b.AppendLine();
            // Negative widths pad on the right, so each column starts at a fixed place; names,
            // stage, CPU and plan are clipped below to the same widths.
            string columns = "{0,-30} {1,-18} {2,-24} {3,-22} {4,-22} {5}";
            b.AppendLine(string.Format(columns, "Profile", "Stage", "GPU core / memory", "CPU preset", "Power plan", "Result"));
            int passed = 0, failed = 0;
            engine.Testing = true;
            try {
                for (int i = 0; i < steps.Count; i++) {
                    Profile p = steps[i].Key;
                    bool vr = steps[i].Value;
                    // The count is 1-based: the first of seven steps reports 1 of 7.
                    progress(i + 1, steps.Count, p.Name + (vr ? " (VR)" : ""));
                    string row;
                    try {
                        // TestVr tells the engine which of a profile's two passes this Apply
                        // belongs to.
                        engine.TestVr = vr;
                        engine.Apply(p, true);
                        // The driver gets a few seconds to settle before the settings are read back.
                        await Task.Delay(4000);
                        List<string> missed = new List<string>();
                        string gpu = "n/a (no GPU control)";
                        if (engine.Gpu.Ok) {
                            int core, mem, clockCap;
                            engine.Targets(p, out core, out mem, out clockCap);
                            int gotCore = engine.Gpu.GetOffset(false), gotMem = engine.Gpu.GetOffset(true);
                            // The format always shows the sign except on zero: offsets 150 and -50
                            // give "+150 / -50 MHz".
                            gpu = string.Format("{0:+0;-0;0} / {1:+0;-0;0} MHz", gotCore, gotMem);
                            // A difference in either offset is a miss, and a trailing "!" marks
                            // the GPU column.
                            if (gotCore != core || gotMem != mem) { missed.Add(string.Format("GPU wanted {0:+0;-0;0} / {1:+0;-0;0}", core, mem)); gpu += " !"; }
                        }
                        string cpu = "n/a";
                        if (cpuTuning) {
                            // In safe mode the wanted preset is "stock" whatever the profile
                            // names, as the report header states.
                            string want = engine.State.SafeMode ? "stock" : engine.CpuOf(p);
                            cpu = engine.AppliedCpu;
                            if (cpu != want) missed.Add("CPU wanted " + want);
                            // Problems the engine recorded while applying the CPU count as misses
                            // even when the preset name matches.
                            foreach (string problem in engine.LastCpuProblems) missed.Add("CPU: " + problem);
                        }
                        string plan = "-";
                        // The plan is checked only when the profile names one, the engine is not
                        // hands-off for it and not in battery mode; otherwise the column shows
                        // "-".
                        if (!string.IsNullOrEmpty(p.PowerPlan) && !Engine.HandsOff(p) && !engine.BatteryMode(p)) {
                            string active;
                            // KeyFor maps the active plan back to its key so it can be compared
                            // with the profile's PowerPlan; a null active plan becomes an empty
                            // string.
                            plan = KeyFor(SystemOps.PowerPlans(out active), active ?? "");
                            if (!string.Equals(plan, p.PowerPlan, StringComparison.OrdinalIgnoreCase)) missed.Add("power plan wanted " + p.PowerPlan);
                        }
                        // A step passes only with an empty miss list; a step that throws counts as
                        // failed below.
                        if (missed.Count == 0) passed++; else failed++;
                        row = string.Format(columns, Clip(p.Name + (vr ? " (VR)" : ""), 30), Clip(engine.State.SafeMode ? "safe" : engine.StageOf(p), 18), gpu, Clip(cpu, 22), Clip(plan, 22),
                            missed.Count == 0 ? "OK" : "DID NOT TAKE: " + string.Join("; ", missed.ToArray()));
                    } catch (Exception ex) {
                        failed++;
                        // A step that throws still gets a row, with blank middle columns, so the
                        // report keeps one row per step.
                        row = string.Format(columns, Clip(p.Name + (vr ? " (VR)" : ""), 30), "", "", "", "", "ERROR: " + ex.Message);
                    }
                    b.AppendLine(row);
                    engine.Log("Self-test " + (i + 1) + "/" + steps.Count + ": " + row.Trim());
                    // The return to the desktop runs after every step, failed ones included, so
                    // the next step starts from stock; a failed return is logged rather than
                    // thrown so the remaining steps still run.
                    try { engine.RevertToDesktop(); }
                    catch (Exception ex) { engine.Log("Self-test: back to desktop failed: " + ex.Message); }
                    await Task.Delay(1000);
                }
            } finally {
                engine.TestVr = false;
                engine.Testing = false;
            }
            b.AppendLine();
            b.AppendLine(passed + " passed, " + failed + " failed. Back to desktop (stock) at the end.");
            // The file name carries the local time down to the second.
            string path = Path.Combine(Store.LogDir, "selftest-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".txt");
            // A failure to write here reaches the caller after the engine's test flags have
            // already been reset.
            File.WriteAllText(path, b.ToString());
            engine.Log("Self-test finished: " + passed + " passed, " + failed + " failed - " + path);
            return path;
        }

        // The key whose value matches the given text, or the text itself when none does.
        static string KeyFor(Dictionary<string, string> map, string value) {
            // First match wins, compared without case; the dictionary's order decides between
            // duplicate values.
            foreach (KeyValuePair<string, string> pair in map)
                if (string.Equals(pair.Value, value, StringComparison.OrdinalIgnoreCase))
                    return pair.Key;
            return value;
        }

        static string Clip(string text, int max) {
            // max must be at least 1; for example, a text of 12 characters with max 10 becomes 9
            // characters plus "~".
            return text.Length > max ? text.Substring(0, max - 1) + "~" : text;
        }
    }
}
