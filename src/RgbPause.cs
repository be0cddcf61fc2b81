using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Threading;

namespace BeastTuner
{
    // "Pause RGB in games": stops the Razer (Synapse / Chroma) and MSI Mystic Light lighting software while a
    // game runs and starts it again on the desktop. Corsair iCUE only when RgbPauseCorsair asks for it - it runs
    // Corsair mice and keyboards. What was stopped is written to rgb-paused.txt, so a crash or a Windows
    // shutdown in a game still gets it back at the next start. The switch stays hidden while Brand.RgbFeature is off.
    public static class RgbPause
    {
        static readonly string[] Services = { "Razer Synapse Service", "Razer Chroma SDK Service", "Razer Chroma SDK Server",
            "Razer Chroma Stream Server", "LightKeeperService" };
        static readonly string[] Processes = { "RazerAppEngine", "Razer Synapse 3", "Razer Synapse", "RzChromaSDKServer",
            "RzChromaStreamServer", "MysticLight", "LEDKeeper", "LEDKeeper2" };
        static readonly string[] CorsairServices = { "CorsairService", "CorsairLLAService" };
        static readonly string[] CorsairProcesses = { "iCUE", "Corsair.Service" };
        const string ServicePrefix = "service:";

        static readonly object Gate = new object();
        static int busy;

        // Set when Windows is signing out or shutting down: programs started then would only be closed again,
        // so the record is kept for OnStartup instead.
        public static volatile bool Ending;

        static string RecordPath { get { return Path.Combine(Store.Dir, "rgb-paused.txt"); } }

        // A pause or a resume is still running.
        public static bool Busy { get { return Volatile.Read(ref busy) > 0; } }

        public static bool IsPaused { get { return File.Exists(RecordPath); } }

        // Brings back what an earlier run left stopped (crash, power loss, Windows ending in a game).
        public static void OnStartup(Action<string> log)
        {
            if (!IsPaused) return;
            log("RGB lighting software was still paused from the last run - starting it again.");
            ResumeAsync(log);
        }

        public static void PauseAsync(bool corsair, Action<string> log)
        {
            Run(delegate { Pause(corsair, log); });
        }

        public static void ResumeAsync(Action<string> log)
        {
            Run(delegate { Resume(log); });
        }

        // Returns false when a pause or resume still runs after timeoutMs.
        public static bool WaitIdle(int timeoutMs)
        {
            Stopwatch waited = Stopwatch.StartNew();
            while (Busy && waited.ElapsedMilliseconds < timeoutMs) Thread.Sleep(100);
            return !Busy;
        }

        // One at a time, in call order, off the UI thread: stopping a service can take seconds.
        static void Run(Action work)
        {
            Interlocked.Increment(ref busy);
            Thread t = new Thread(delegate()
            {
                try { lock (Gate) work(); }
                catch { }
                finally { Interlocked.Decrement(ref busy); }
            });
            t.IsBackground = true;
            t.Start();
        }

        static void Pause(bool corsair, Action<string> log)
        {
            List<string> stopped = Load();
            List<string> names = new List<string>();
            foreach (string name in corsair ? Services.Concat(CorsairServices) : Services)
            {
                try
                {
                    using (ServiceController sc = new ServiceController(name))
                    {
                        if (sc.Status != ServiceControllerStatus.Running) continue;
                        sc.Stop();
                        sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(20));
                        if (!stopped.Contains(ServicePrefix + name)) stopped.Add(ServicePrefix + name);
                        names.Add(name);
                    }
                }
                catch { }   // not installed on this PC, or Windows refused
            }
            foreach (string name in corsair ? Processes.Concat(CorsairProcesses) : Processes)
            {
                foreach (Process p in Process.GetProcessesByName(name))
                {
                    try
                    {
                        // The path is read before the kill, so the program can be started again from it.
                        string path = p.MainModule.FileName;
                        p.Kill();
                        p.WaitForExit(5000);
                        if (!stopped.Contains(path, StringComparer.OrdinalIgnoreCase)) stopped.Add(path);
                        names.Add(name);
                    }
                    catch (Exception ex) { log("Pause RGB: could not stop " + name + ": " + ex.Message); }
                    finally { p.Dispose(); }
                }
            }
            Save(stopped);
            log(names.Count == 0 ? "Pause RGB: no Razer / MSI Mystic Light lighting software is running - nothing to pause."
                                 : "RGB lighting software paused while you play: " + string.Join(", ", names.Distinct().ToArray()) + ".");
        }

        static void Resume(Action<string> log)
        {
            List<string> stopped = Load();
            if (stopped.Count == 0) return;
            if (Ending)
            {
                log("Windows is ending - the paused RGB lighting software is started again at the next start.");
                return;
            }
            List<string> back = new List<string>();
            foreach (string item in stopped)
            {
                try
                {
                    if (item.StartsWith(ServicePrefix))
                    {
                        using (ServiceController sc = new ServiceController(item.Substring(ServicePrefix.Length)))
                            if (sc.Status != ServiceControllerStatus.Running) sc.Start();
                        back.Add(item.Substring(ServicePrefix.Length));
                        continue;
                    }
                    string name = Path.GetFileNameWithoutExtension(item);
                    Process[] running = Process.GetProcessesByName(name);
                    foreach (Process p in running) p.Dispose();
                    // Started by its own autostart meanwhile: a second copy is not wanted.
                    if (running.Length > 0) continue;
                    string error;
                    // Through Explorer, so it runs as the signed-in user and not elevated like this app.
                    if (Launcher.Start(item, out error)) back.Add(name);
                    else log("Resume RGB: could not start " + item + " again: " + error);
                }
                catch (Exception ex) { log("Resume RGB: could not start " + item + " again: " + ex.Message); }
            }
            Save(new List<string>());
            if (back.Count > 0) log("RGB lighting software started again: " + string.Join(", ", back.ToArray()) + ".");
        }

        static List<string> Load()
        {
            try { return File.Exists(RecordPath) ? File.ReadAllLines(RecordPath).Where(l => l.Trim().Length > 0).ToList() : new List<string>(); }
            catch { return new List<string>(); }
        }

        static void Save(List<string> stopped)
        {
            try
            {
                if (stopped.Count > 0) File.WriteAllLines(RecordPath, stopped.ToArray());
                else File.Delete(RecordPath);
            }
            catch { }
        }
    }
}
