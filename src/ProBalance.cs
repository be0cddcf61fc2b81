using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;

namespace BeastTuner
{
    /// <summary>
    /// ProBalance - while a game is running, background applications that keep the CPU busy are eased down to Below Normal so the game keeps the cores instead of background processes competing for them.
    /// Safety boundaries: system, driver, recording/streaming, antivirus and our own processes are excluded, as is every process the caller protects; a process already at Below Normal or Idle is left alone; Restore puts every eased process back.
    /// </summary>
    public static class ProBalance
    {
        static readonly object _lock = new object();
        // pid -> the priority class the process had before we eased it, so Restore only ever returns a process we made below-normal
        static readonly Dictionary<int, ProcessPriorityClass> Eased = new Dictionary<int, ProcessPriorityClass>();

        static readonly Regex Protect = new Regex(@"^(" + @"Idle|System|Registry|dwm|csrss|wininit|winlogon|services|lsass|smss|svchost|audiodg|Memory Compression|explorer|MsMpEng|SecurityHealthService|fontdrvhost|ctfmon" +
            @"|AnyCam.*|obs\d*|obs-.*|streamlabs.*|xsplit.*|nvcontainer|NVDisplay.*|nvsphelper.*|RadeonSoftware|atieclxx|amdow|EveryRig.*|BeastTuner.*|SimTuner.*" + @")$", RegexOptions.IgnoreCase);

        /// <summary>Ease every background process using at least 5% of the whole machine, averaged over a 1s sample, down to Below Normal.</summary>
        public static void Apply(IEnumerable<string> protectExes, Action<string> log)
        {
            // Protected names are normalised through SystemOps.Norm and compared
            // case-insensitively, so a caller may pass names in any case; a null list protects
            // nothing extra.
            var protect = new HashSet<string>((protectExes ?? Enumerable.Empty<string>()).Select(SystemOps.Norm), StringComparer.OrdinalIgnoreCase);
            // The first snapshot of processor time per pid; a process that starts during the
            // sample has no entry and is skipped below, so it is never eased.
            var cpuBefore = new Dictionary<int, TimeSpan>();
            foreach (var pr in Process.GetProcesses())
            {
                // Reading TotalProcessorTime can throw for processes we may not open; those are
                // simply left out of the sample.
                try { cpuBefore[pr.Id] = pr.TotalProcessorTime; } catch {} finally { pr.Dispose(); }
            }
            // The one-second wait is the sample window that the percentage below is measured over,
            // so Apply blocks its caller for at least a second.
            Thread.Sleep(1000);
            int cores = Environment.ProcessorCount;
            int me = Process.GetCurrentProcess().Id;
            int eased = 0;
            foreach (var pr in Process.GetProcesses())
            {
                try
                {
                    // Pid 0 is the idle pseudo-process and is never touched, and neither is this
                    // process.
                    if (pr.Id == me || pr.Id == 0) continue;
                    TimeSpan before;
                    if (!cpuBefore.TryGetValue(pr.Id, out before)) continue;
                    string name = pr.ProcessName;
                    if (protect.Contains(name) || Protect.IsMatch(name)) continue;
                    // Example: 400 ms of CPU in the 1 s sample on 8 cores is 400 / 1000 * 100 / 8
                    // = 5%, exactly the threshold.
                    double cpuPct = (pr.TotalProcessorTime - before).TotalMilliseconds / 1000.0 * 100.0 / cores; // share of the whole machine over the 1s sample
                    ProcessPriorityClass cur = pr.PriorityClass;
                    // A process already at Below Normal or Idle is left alone, so Eased never
                    // records a priority we did not lower ourselves.
                    if (cpuPct >= 5.0 && cur != ProcessPriorityClass.BelowNormal && cur != ProcessPriorityClass.Idle)
                    {
                        pr.PriorityClass = ProcessPriorityClass.BelowNormal;
                        // If Apply runs twice before Restore, the pid is already Below Normal and
                        // skipped, so the first recorded original is kept.
                        lock (_lock) { Eased[pr.Id] = cur; } // remember the original so Restore puts it back
                        eased++;
                    }
                }
                catch { } finally { pr.Dispose(); }
            }
            if (eased > 0 && log != null) { try { log("ProBalance: eased " + eased + " background app(s) to below-normal while the game runs."); } catch { } }
        }

        /// <summary>Put every process we eased back to what it was.</summary>
        public static void Restore(Action<string> log)
        {
            List<KeyValuePair<int, ProcessPriorityClass>> todo;
            // The map is copied and cleared under the lock so each eased process is restored at
            // most once, even if Restore runs twice.
            lock (_lock) { todo = Eased.ToList(); Eased.Clear(); }
            int restored = 0;
            foreach (var kv in todo)
            {
                try
                {
                    using (Process pr = Process.GetProcessById(kv.Key))
                    {
                        // The original is only put back while the process is still Below Normal;
                        // if something else changed it since, that change stands. Pids that have
                        // exited throw and are skipped.
                        if (pr.PriorityClass == ProcessPriorityClass.BelowNormal) pr.PriorityClass = kv.Value;
                        restored++;
                    }
                }
                catch { }
            }
            if (restored > 0 && log != null) { try { log("ProBalance: restored " + restored + " background app(s)."); } catch { } }
        }
    }
}
