using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;

namespace BeastTuner
{
    public class FrameSummary
    {
        public int Frames;
        public double AvgFps, Low1Fps, Low01Fps, MedianMs;
        public int Hitches;           // spikes well above normal pacing
        public double Minutes;
        public double GpuBusyPct = -1; // -1 = not captured
        public string Text()
        {
            if (Frames < 100) return "not measured (no frames seen - VR games that render straight into the headset runtime, or the tool isn't ready yet)";
            return string.Format(CultureInfo.InvariantCulture,
                "avg {0:0} fps   1% low {1:0}   0.1% low {2:0}   stutter spikes {3} ({4:0.0} per minute)   median frame {5:0.0} ms{6}",
                AvgFps, Low1Fps, Low01Fps, Hitches, Minutes > 0 ? Hitches / Minutes : 0, MedianMs,
                GpuBusyPct >= 0 ? string.Format(CultureInfo.InvariantCulture, "   GPU busy {0:0}% of each frame", GpuBusyPct) : "");
        }
    }

    // Runs PresentMon in console mode for the duration of a session and parses its frame times.
    public class FrameCapture : IDisposable
    {
        /// <summary>
        /// Guards frames, gpuBusy and recent, which the Read thread fills while LiveFps and Summary
        /// read them from other threads.
        /// </summary>
        private readonly object gate = new object();
        private readonly List<float> frames = new List<float>();
        private readonly List<float> gpuBusy = new List<float>();
        /// <summary>
        /// Pairs of stopwatch milliseconds at parse time and frame time in ms, trimmed to about the
        /// last second.
        /// </summary>
        private readonly Queue<KeyValuePair<long, float>> recent = new Queue<KeyValuePair<long, float>>();
        private readonly List<string> names;
        private readonly Action<string> log;
        private Process proc;
        private readonly Stopwatch clock = Stopwatch.StartNew();
        public DateTime Started = DateTime.Now;
        public FrameCapture(IEnumerable<string> exeNames, Action<string> logger)
        {
            // Blank names are dropped and ".exe" is appended when missing, compared
            // case-insensitively: "game" becomes "game.exe" while "Game.EXE" is kept as is.
            names = exeNames.Where(n => !string.IsNullOrEmpty(n)).Select(n => n.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? n : n + ".exe").ToList();
            log = logger;
        }
        public bool Start()
        {
            // Returns false without launching anything when the tool isn't ready or no usable
            // names remain.
            if (!PresentMonTool.Ready || names.Count == 0) return false;
            try
            {
                // Quotes are stripped so a name cannot break out of its quoted argument. The fixed
                // session name lets Dispose terminate this same session later, and
                // --stop_existing_session clears a leftover one first.
                string args = string.Join(" ", names.Select(n => "--process_name \"" + n.Replace("\"", "") + "\"").ToArray())
                    + " --output_stdout --no_console_stats --stop_existing_session --session_name " + Session
                    + " --no_track_input";
                var psi = new ProcessStartInfo(PresentMonTool.ExePath, args)
                { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden };
                // Both output pipes are redirected, so both need continuous reading by the threads
                // below, or the tool can stall once a pipe buffer fills.
                proc = Process.Start(psi);
                // Keep the measuring tool itself well out of the way - it must never become the thing being measured.
                try { proc.PriorityClass = ProcessPriorityClass.BelowNormal; } catch { }
                var th = new Thread(Read); th.IsBackground = true; th.Start();
                th = new Thread(Drain); th.IsBackground = true; th.Start();
                return true;
            }
            catch (Exception ex) { log("Frame-rate measurement did not start: " + ex.Message); return false; }
        }
        /// <summary>
        /// Runs until standard output closes, which happens when the tool exits or Dispose kills
        /// it. Any exception silently ends the reading.
        /// </summary>
        private void Read()
        {
            int iCpu = -1, iGpu = -1;
            var inv = CultureInfo.InvariantCulture;
            try
            {
                string line;
                while ((line = proc.StandardOutput.ReadLine()) != null)
                {
                    string[] p = line.Split(',');
                    if (iCpu < 0)
                    {
                        // Until a line contains a frame-time column, each line is treated as a
                        // possible header, so leading non-CSV output is skipped. A missing GPU
                        // column leaves iGpu at -1.
                        iCpu = Array.FindIndex(p, c => c == "FrameTime" || c == "MsBetweenPresents");
                        iGpu = Array.FindIndex(p, c => c == "GPUBusy" || c == "MsGPUBusy");
                        continue;
                    }
                    if (iCpu >= p.Length) continue;
                    float ms;
                    // Rejects unparsable values and frame times that are not positive or exceed
                    // 5000 ms.
                    if (!float.TryParse(p[iCpu], NumberStyles.Float, inv, out ms) || ms <= 0f || ms > 5000f) continue;
                    float busy = -1f;
                    // A failed parse sets busy to 0, so it is put back to -1 to mean "no sample".
                    if (iGpu >= 0 && iGpu < p.Length && !float.TryParse(p[iGpu], NumberStyles.Float, inv, out busy)) busy = -1f;
                    long t = clock.ElapsedMilliseconds;
                    lock (gate)
                    {
                        // Storage stops at three million frames, but recent keeps updating so
                        // LiveFps still works. GPU busy is stored as a fraction of the frame,
                        // capped at 1: 12 ms busy in a 16 ms frame gives 0.75.
                        if (frames.Count < 3000000) { frames.Add(ms); if (busy >= 0) gpuBusy.Add(Math.Min(1f, busy / ms)); }
                        recent.Enqueue(new KeyValuePair<long, float>(t, ms));
                        // trim cheaply: only track the last second live
                        while (recent.Count > 0 && t - recent.Peek().Key > 1000) recent.Dequeue();
                    }
                }
            }
            catch { }
        }
        /// <summary>
        /// Trims against the current time, so it falls to -1 soon after frames stop arriving. It
        /// returns frames divided by their summed time: 60 frames totalling 1000 ms gives 60 fps.
        /// </summary>
        public double LiveFps
        {
            get
            {
                lock (gate)
                {
                    long now = clock.ElapsedMilliseconds;
                    while (recent.Count > 0 && now - recent.Peek().Key > 1000) recent.Dequeue();
                    if (recent.Count < 2) return -1;
                    double sum = 0; foreach (var kv in recent) sum += kv.Value;
                    return 1000.0 * recent.Count / sum;
                }
            }
        }
        public FrameSummary Summary()
        {
            float[] times, busy;
            // Snapshots the lists under the lock, then computes outside it so Read is not held up.
            lock (gate) { times = frames.ToArray(); busy = gpuBusy.ToArray(); }
            var s = new FrameSummary { Frames = times.Length };
            if (times.Length < 100) return s;
            double tot = 0; for (int i = 0; i < times.Length; i++) tot += times[i];
            // Uses total time rather than averaging per-frame fps: 100 frames totalling 2000 ms
            // gives 50 fps.
            s.AvgFps = 1000.0 * times.Length / tot;
            s.Minutes = tot / 60000.0;
            var sorted = (float[])times.Clone(); Array.Sort(sorted);
            s.MedianMs = sorted[sorted.Length / 2];
            // The frame time at the 99th-percentile position of the ascending sort, turned into
            // fps. With 1000 frames this is index 990.
            s.Low1Fps = 1000.0 / sorted[Math.Min(sorted.Length - 1, (int)(sorted.Length * 0.99))];
            s.Low01Fps = 1000.0 / sorted[Math.Min(sorted.Length - 1, (int)(sorted.Length * 0.999))];
            // Stutter = frame times well above the local norm (how hitchy it felt, not just how slow on average)
            var win = new Queue<float>();
            // Each frame is compared with the median of the previous 30, so the first 30 frames
            // are never counted. Both tests must pass. At a 16 ms median, a 45 ms frame counts
            // (over 40 ms and 29 ms above). At an 8 ms median, a 25 ms frame does not, being only
            // 17 ms above.
            for (int i = 0; i < times.Length; i++)
            {
                if (win.Count >= 30)
                {
                    var arr = win.ToArray(); Array.Sort(arr); float med = arr[arr.Length / 2];
                    if (times[i] > med * 2.5f && times[i] - med > 20f) s.Hitches++;
                    win.Dequeue();
                }
                win.Enqueue(times[i]);
            }
            // Needs more than 50 samples; otherwise the value stays -1.
            if (busy.Length > 50) s.GpuBusyPct = 100.0 * busy.Average();
            return s;
        }
        /// <summary>
        /// Returns -1 and 0 respectively when there is no process or the query throws.
        /// </summary>
        public double ToolCpuSeconds { get { try { return proc == null ? -1 : proc.TotalProcessorTime.TotalSeconds; } catch { return -1; } } }
        public int ToolPid { get { try { return proc != null ? proc.Id : 0; } catch { return 0; } } }
        /// <summary>
        /// Killing the tool ends Read's loop. The tool is then run again to terminate the named
        /// session, waiting up to 3 seconds.
        /// </summary>
        public void Dispose()
        {
            try { if (proc != null && !proc.HasExited) proc.Kill(); } catch { }
            try
            {
                var stop = new ProcessStartInfo(PresentMonTool.ExePath, "--terminate_existing_session --session_name " + Session)
                { UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden };
                using (var x = Process.Start(stop)) if (x != null) x.WaitForExit(3000);
            }
            catch { }
            if (proc != null) proc.Dispose();
        }
        /// <summary>
        /// Reads standard error to the end only to keep that pipe from filling.
        /// </summary>
        private void Drain() { try { proc.StandardError.ReadToEnd(); } catch { } }
        private const string Session = "BeastTunerPM";
    }
}
