/*
 * Runs a fixed series of self-checks from one entry point, Run, and saves a plain-text report of
 * PASS, FAIL, WARN and info lines to the log folder. Each section goes through Test, which times
 * it and turns an exception into a FAIL line, so the sections after it still run. The report
 * builder and the three counters are static state shared by all the helpers, which is why Run
 * resets them first. The sections share one Engine and one AppConfig: the profile section loads
 * the config, and later sections read it, with defaults used if loading failed. All work runs on
 * the calling thread, so a small topmost window reports progress and is kept alive with
 * Application.DoEvents.
 */
using System;
using System.Threading;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Security.Cryptography;

namespace BeastTuner
{
    // Exercises every part that can be tested without a game - profile handling, stage logic,
    // the setup wizard's readings, NVIDIA frame caps, the PC check, the Windows graphics
    // preference, backups, report redaction and the battery rules - and writes a report
    // (featuretest-*.txt) to the log folder.
    public static class FeatureTest
    {
        /// <summary>
        /// Holds the whole report text; Run replaces it on each call, so a saved report never
        /// carries lines from an earlier run.
        /// </summary>
        private static StringBuilder rep = new StringBuilder();
        /// <summary>
        /// Counts of PASS, FAIL and WARN lines. Only Ok, Bad and Warn change them, and they feed
        /// the result line and the closing message box.
        /// </summary>
        private static int pass, fail, warn;

        /// <summary>
        /// Every prefix is six characters wide, the same as the blank indent Info uses, so all
        /// messages start in one column.
        /// </summary>
        private static void Ok(string s) { rep.AppendLine("PASS  " + s); pass++; }
        private static void Bad(string s) { rep.AppendLine("FAIL  " + s); fail++; }
        private static void Warn(string s) { rep.AppendLine("WARN  " + s); warn++; }
        private static void Info(string s) { rep.AppendLine("      " + s); }
        /// <summary>
        /// A blank line and then the heading mark where each Test section begins in the report.
        /// </summary>
        private static void Section(string s) { rep.AppendLine(); rep.AppendLine("== " + s + " =="); }

        // A check that a plain bool tells: one call, PASS or FAIL by itself.
        private static void Check(bool good, string what)
        {
            if (good) Ok(what);
            else Bad(what);
        }

        // Runs one test section and catches anything that would have crashed the app.
        private static void Test(string name, Action body)
        {
            Section(name);
            var sw = Stopwatch.StartNew();
            // The body runs synchronously. The catch writes the exception type, message and stack
            // trace as a FAIL line plus an info line, so one crashing section does not end the
            // run.
            try { body(); }
            catch (Exception ex) { Bad(name + " crashed: " + ex.GetType().Name + ": " + ex.Message); Info(ex.StackTrace ?? ""); }
            // This sits after the try/catch, so the elapsed time is written even when the body
            // crashed.
            Info("(" + sw.ElapsedMilliseconds + " ms)");
        }

        /// <summary>
        /// Blocks the calling UI thread for the whole run, showing forms and pumping messages
        /// itself, and ends with a modal message box.
        /// </summary>
        public static void Run()
        {
            // Both the report and the counters are reset so that the totals and the saved file
            // cover only this run.
            rep = new StringBuilder();
            pass = fail = warn = 0;

            var win = new Form
            {
                Text = "EveryRig™ - feature test",
                Width = 560, Height = 150,
                StartPosition = FormStartPosition.CenterScreen,
                BackColor = IconFactory.Background, ForeColor = IconFactory.TextColor, TopMost = true,
                FormBorderStyle = FormBorderStyle.FixedDialog
            };
            var msg = new Label
            {
                Dock = DockStyle.Fill, Font = new Font("Segoe UI", 11, FontStyle.Regular),
                TextAlign = ContentAlignment.MiddleCenter,
                Text = "Testing... about a minute. Please don't close this."
            };
            win.Controls.Add(msg);
            // Show followed by DoEvents paints the window before the first slow section starts;
            // without the pump it would stay blank while the thread is busy.
            win.Show();
            Application.DoEvents();
            // Sets the status text and pumps messages at once, so each new text appears before the
            // next blocking section starts.
            Action<string> show = s => { msg.Text = s; Application.DoEvents(); };

            rep.AppendLine("EveryRig™ feature test  -  version " + typeof(FeatureTest).Assembly.GetName().Version
                + "  -  " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            rep.AppendLine("Windows " + Environment.OSVersion.Version + ", " + Environment.ProcessorCount
                + " threads, folder " + Store.Dir);
            // The copy notice line is written only when it is not empty.
            if (Brand.CopyNotice.Length > 0) rep.AppendLine(Brand.CopyNotice);

            // Profiles, migration and backups.
            var capLog = new List<string>();
            // This callback is passed to License, Gpu and the download thread, so entries can
            // arrive from other threads; the same lock guards these writes and the later reads in
            // the frame-rate section.
            var log = new Action<string>(s => { lock (capLog) { capLog.Add(DateTime.Now.ToString("HH:mm:ss") + "  " + s); } });
            var engine = new Engine();
            License.Init(log);
            string err;
            // Stays null if the profile section throws before loading; the line after that section
            // then puts defaults in its place.
            AppConfig cfg = null;
            show("Profiles, backups, export / import...");
            Test("Profiles, new settings, backups, export / import", delegate
            {
                // err is null on success; otherwise its text is appended to the FAIL message.
                cfg = Store.LoadConfig(out err);
                Check(err == null, "profiles.json loads" + (err == null ? "" : ": " + err));
                engine.Cfg = cfg;
                engine.State = new AppState();
                Check(cfg.FindStage("hands-off") != null, "stage 'hands-off' exists (added to existing profiles)");
                var s = cfg.Settings;
                Info("settings: MeasureFps=" + s.MeasureFps + " FrameCapsOn=" + s.FrameCapsOn
                    + " ForceFastGpu=" + s.ForceFastGpu + " BatteryQuiet=" + s.BatteryQuiet
                    + " ShowTooltips=" + s.ShowTooltips);
                Info("profiles: " + cfg.Profiles.Count + ", stages: "
                    + string.Join(", ", cfg.Stages.Select(p => p.Name).ToArray()));
                // Round trip: the exported JSON goes back through the import parser, and only the
                // profile and stage counts are compared, not what they contain.
                string rt = Store.ExportJson(cfg);
                AppConfig rtCfg = Store.ParseImport(rt);
                Check(rtCfg.Profiles.Count == cfg.Profiles.Count && rtCfg.Stages.Count == cfg.Stages.Count,
                    "export -> import round trip keeps " + cfg.Profiles.Count + " profiles and " + cfg.Stages.Count + " stages");
                bool refused = false;
                // Any exception from ParseImport on an object with one unrelated field counts as a
                // refusal; if the call returns normally, the check fails.
                try { Store.ParseImport("{\"x\":1}"); } catch { refused = true; }
                Check(refused, "import refuses a file that isn't a profiles file");
                // The save is expected to leave a backup named with today's date in yyyyMMdd form.
                // The check looks for that exact name and only reports how many profiles-*.json
                // files exist. A missing backups folder gives an empty list and a FAIL.
                Store.SaveConfig(cfg);
                string bdir = Path.Combine(Store.Dir, "backups");
                var bk = !Directory.Exists(bdir) ? new string[0]
                    : Directory.GetFiles(bdir, "profiles-*.json");
                Check(bk.Any(f => Path.GetFileName(f) == "profiles-" + DateTime.Now.ToString("yyyyMMdd") + ".json"),
                    "daily backup written (backups\\profiles-" + DateTime.Now.ToString("yyyyMMdd") + ".json, " + bk.Length + " kept)");
            });
            // Later sections need a config and engine state, so if loading crashed they run
            // against AppConfig.Defaults() with a fresh AppState.
            if (cfg == null) { cfg = AppConfig.Defaults(); engine.Cfg = cfg; engine.State = new AppState(); }

            // Stage logic.
            show("Stage logic: hands-off and battery...");
            Test("Stage logic: hands-off (anti-cheat) and laptop on battery", delegate
            {
                // A temporary profile is added to the shared config so that Engine sees it; the
                // finally below removes it even if a check throws.
                var prof = new Profile { Name = "Test game", Stage = "strong" };
                prof.Exes.Add("testgame");
                cfg.Profiles.Add(prof);
                try
                {
                    // Keeps the user's BatteryQuiet value so that it can be put back after the
                    // checks switch it on and off.
                    bool bq = cfg.Settings.BatteryQuiet;
                    cfg.Settings.BatteryQuiet = true;
                    // The checks treat Simulate false as plugged in and true as on battery; the
                    // finally sets it back to null.
                    Power.Simulate = false;
                    Check(engine.StageOf(prof) == "strong" && engine.CpuOf(prof) == cfg.EffectiveCpu(prof),
                        "plugged in: stage strong stays strong (CPU " + engine.CpuOf(prof) + ")");
                    Power.Simulate = true;
                    int c, m, cap;
                    // On battery a strong profile must run as the undervolt stage. The three GPU
                    // targets must therefore equal that stage's core offset, memory offset and
                    // clock cap, and the CPU mode must be cool-uv.
                    engine.Targets(prof, out c, out m, out cap);
                    int ec = cfg.FindStage("undervolt").CoreOffsetMHz, em = cfg.FindStage("undervolt").MemOffsetMHz, ecap = cfg.FindStage("undervolt").MaxClockMHz;
                    Check(engine.StageOf(prof) == "undervolt" && engine.CpuOf(prof) == "cool-uv" && c == ec && m == em && cap == ecap,
                        "on battery: strong -> undervolt (GPU " + c + "/" + m + "/cap " + cap + ", CPU " + engine.CpuOf(prof) + ")");
                    Check(!engine.BatteryMode(cfg.Desktop), "on battery: the Desktop profile is left alone");
                    cfg.Settings.BatteryQuiet = false;
                    Check(engine.StageOf(prof) == "strong", "on battery with the switch off: stays strong");
                    cfg.Settings.BatteryQuiet = true;
                    // hands-off must override the battery rule: with BatteryQuiet on and battery
                    // still simulated, the stage must read as stock, all three GPU targets must be
                    // 0 and BatteryMode must be false.
                    prof.Stage = "hands-off";
                    engine.Targets(prof, out c, out m, out cap);
                    Check(Engine.HandsOff(prof) && engine.StageOf(prof) == "stock" && engine.CpuOf(prof) == "stock"
                        && c == 0 && m == 0 && cap == 0 && !engine.BatteryMode(prof),
                        "hands-off: no GPU or CPU changes, even on battery");
                    cfg.Settings.BatteryQuiet = bq;
                }
                finally { Power.Simulate = null; cfg.Profiles.Remove(prof); }
            });

            // Monitors, machine checks, GPU preference and the PC check.
            show("Monitor, battery, graphics chips...");
            Test("Monitor refresh rate", delegate
            {
                var r = Displays.RefreshRates();
                Check(r.Count > 0, r.Count + " monitor(s) read");
                // Item2 is the current refresh rate and Item3 the best one. Only a gap of more
                // than 5 Hz gives a WARN: 60 against 144 warns, while 59 against 60 gives an info
                // line.
                foreach (var d in r)
                    if (d.Item3 > d.Item2 + 5) Warn(d.Item1 + ": running " + d.Item2 + " Hz, can do " + d.Item3 + " Hz");
                    else Info(d.Item1 + ": " + d.Item2 + " Hz (best " + d.Item3 + " Hz)");
            });
            Test("Network link (Ethernet speed)", delegate
            {
                foreach (var nic in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (nic.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Loopback) continue;
                    // Speed is in bits per second. A value of 0 or less prints "-", 1 Gbps and
                    // above prints in Gbps with one decimal (2500000000 gives 2.5 Gbps), and lower
                    // speeds print as whole Mbps (100000000 gives 100 Mbps).
                    Info(string.Format("{0} | {1} | {2} | {3} | {4}", nic.Name, nic.Description, nic.NetworkInterfaceType,
                        nic.OperationalStatus,
                        nic.Speed <= 0 ? "-" : nic.Speed >= 1000000000L ? (nic.Speed / 1e9).ToString("0.#") + " Gbps" : (nic.Speed / 1000000) + " Mbps"));
                }
                try
                {
                    // Lists only physical adapters from WMI; if the query fails, the result is one
                    // info line rather than a FAIL.
                    using (var s = new System.Management.ManagementObjectSearcher(
                        "SELECT Name, NetConnectionID, Speed, NetConnectionStatus FROM Win32_NetworkAdapter WHERE PhysicalAdapter = TRUE"))
                        foreach (System.Management.ManagementObject o in s.Get())
                            Info("WMI: " + o["NetConnectionID"] + " | " + o["Name"] + " | status " + o["NetConnectionStatus"] + " | speed " + o["Speed"]);
                }
                catch (Exception ex) { Info("WMI adapters: " + ex.Message); }
                try
                {
                    // The scan gets a NoGpu, and only its network reading is reported; any error
                    // becomes an info line.
                    var hw = HardwareScan.Scan(new NoGpu());
                    Info("setup-wizard reading: " + hw.NetLink);
                }
                catch (Exception ex) { Info("scan: " + ex.Message); }
                var neg = NetCheck.Problems();
                // Each problem string from NetCheck becomes its own WARN; an empty list gives the
                // single PASS.
                if (neg.Count == 0) Ok("no slow Ethernet link or VPN"); else foreach (var w in neg) Warn(w);
            });
            Test("Power / battery", delegate
            {
                Info("battery: " + (Power.HasBattery ? "yes" : "no (desktop PC)") + ", on battery now: " + (Power.OnBattery ? "yes" : "no"));
                // Passes whenever both power properties can be read; an exception from either is
                // caught by Test and counted as a FAIL.
                Ok("power status read");
            });
            Test("Graphics chips / fast GPU setting", delegate
            {
                Info("real graphics chips: " + GpuPref.RealGpuCount + " -> two-GPU mode " + (GpuPref.Hybrid ? "ON (games get the fast GPU)" : "off (nothing is changed)"));
                // A fixed path that is not a real program. Its value is written, read back
                // straight from the per-user key and deleted inside the same using block, so the
                // check leaves nothing behind.
                const string probe = @"C:\BeastTunerFeatureTest\notagame.exe";
                bool done = GpuPref.SetHighPerformance(probe);
                string value = null;
                // OpenSubKey returns null when the key is missing; value then stays null and the
                // check fails.
                using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\DirectX\UserGpuPreferences", true))
                {
                    if (key != null) { value = key.GetValue(probe) as string; key.DeleteValue(probe, false); }
                }
                // Passes only if SetHighPerformance returned true and the stored string is exactly
                // GpuPreference=2;.
                Check(done && value == "GpuPreference=2;", "Windows graphics preference can be written (test value written and removed again)");
            });
            show("GPU and PC check (takes a few seconds)...");
            Test("PC check", delegate
            {
                // engine.Gpu is set here, and both the NVIDIA section and the Shutdown call at the
                // end use it.
                engine.Gpu = Gpu.Detect(log);
                Info("GPU back end: " + engine.Gpu.Name + " (" + engine.Gpu.Vendor + ", driver " + engine.Gpu.Driver + ", ok=" + engine.Gpu.Ok + ")");
                var sw = Stopwatch.StartNew();
                var items = PcHealth.Run(engine);
                // Levels 2, 1 and 0 are counted as FIX, LOOK and OK; the check itself only needs
                // at least five items.
                Check(items.Count >= 5, "PC check ran " + items.Count + " checks in " + sw.ElapsedMilliseconds
                    + " ms (FIX " + items.Count(i => i.Level == 2) + ", LOOK " + items.Count(i => i.Level == 1)
                    + ", OK " + items.Count(i => i.Level == 0) + ")");
                // Blank lines are dropped, and TrimEnd also removes any trailing '\r' left by the
                // split on '\n'.
                foreach (var line in PcHealth.Text(items).Split('\n'))
                    if (line.Trim().Length > 0) Info(line.TrimEnd());
            });

            // PresentMon download + measurement window, then the NVIDIA frame cap.
            show("Frame-rate tool (Intel PresentMon) - downloading if needed...");
            Test("Frame rate measurement (Intel PresentMon " + PresentMonTool.Version + ")", delegate
            {
                if (!PresentMonTool.Ready)
                {
                    // EnsureAsync returns at once and downloads on a background thread. The loop
                    // below checks Ready every 250 ms for up to 120 s and keeps pumping messages
                    // while it waits.
                    PresentMonTool.EnsureAsync(log);
                    var sw = Stopwatch.StartNew();
                    while (!PresentMonTool.Ready && sw.Elapsed.TotalSeconds < 120) { Thread.Sleep(250); Application.DoEvents();
                        // It stops waiting early when the downloader logs "could not" or "did not
                        // match", the wording of its failure messages; read under the lock the
                        // downloader's thread writes under.
                        lock (capLog) { if (capLog.Any(l => l.Contains("could not") || l.Contains("did not match"))) break; } }
                }
                // Everything logged so far, including the download messages, is copied into the
                // report under the lock.
                lock (capLog) { foreach (var l in capLog) Info(l); }
                Check(PresentMonTool.Ready, "PresentMon downloaded and matches Intel's official release (SHA-256) -> " + PresentMonTool.ExePath);
                if (!PresentMonTool.Ready) return;
                // Measure the desktop compositor while a box moves on screen: it must redraw,
                // or there are no frames to count.
                show("Measuring frames for 10 seconds - a moving test window will show...");
                var box = new Form
                {
                    Text = "Frame test - moving box", Width = 520, Height = 300,
                    StartPosition = FormStartPosition.CenterScreen, TopMost = true, BackColor = Color.Black
                };
                // moverX % 480 keeps the 40-pixel box inside the 520-wide window: at moverX 486 it
                // is drawn at x 6.
                int moverX = 0;
                box.Paint += (o, pe) => pe.Graphics.FillRectangle(Brushes.OrangeRed, moverX % 480, 100, 40, 40);
                box.Show();
                var cap = new FrameCapture(new[] { "dwm" }, log);
                Check(cap.Start(), "PresentMon started (below-normal priority, hidden)");
                var sw2 = Stopwatch.StartNew();
                // fps6 at -1 means not read yet. The tool's CPU time is sampled before and after,
                // so its own load over the run can be worked out.
                double fps6 = -1, tool0 = cap.ToolCpuSeconds;
                // Each pass moves the box 6 px, requests a repaint and sleeps 8 ms, which keeps
                // redraws coming. The live reading is taken once, on the first pass after 6 s.
                while (sw2.Elapsed.TotalSeconds < 10)
                {
                    moverX += 6; box.Invalidate();
                    Application.DoEvents();
                    Thread.Sleep(8);
                    if (sw2.Elapsed.TotalSeconds > 6 && fps6 < 0) fps6 = cap.LiveFps;
                }
                double tool1 = cap.ToolCpuSeconds; var sum = cap.Summary();
                // The summary and process id are taken before Dispose, because the check below
                // needs the id to see whether the process ended.
                int pid = cap.ToolPid; cap.Dispose(); box.Close(); box.Dispose();
                Info("live reading after 6 s: " + (fps6 >= 0 ? fps6.ToString("0") + " fps" : "-"));
                Info("summary: " + sum.Text());
                Check(sum.Frames >= 100, sum.Frames + " frames captured");
                // Runs only when both CPU readings are zero or more. For example, 0.3 s of CPU
                // over 10 s is 3% of one core, which is under the 5% limit.
                if (tool0 >= 0 && tool1 >= 0)
                {
                    double pct = (tool1 - tool0) / sw2.Elapsed.TotalSeconds * 100;
                    Info(string.Format("PresentMon CPU use: {0:0.0}% of one core", pct));
                    if (pct < 5) Ok("PresentMon is light (under 5% of one core)"); else Warn("PresentMon used more CPU than expected");
                }
                Thread.Sleep(500);
                bool gone = true;
                // Waits half a second first. GetProcessById throws once the process is gone, and
                // that also counts as closed; a pid of 0 or less is taken as nothing to check.
                try { if (pid > 0) gone = Process.GetProcessById(pid).HasExited; } catch { gone = true; }
                Check(gone, "PresentMon closed again after the test");
            });
            show("NVIDIA frame cap (test profile, removed again)...");
            Test("Frame cap in the NVIDIA driver", delegate
            {
                if (!string.Equals(engine.Gpu.Vendor, "NVIDIA", StringComparison.OrdinalIgnoreCase))
                { Info("not an NVIDIA card - frame caps are NVIDIA only (AMD: Radeon Chill)"); Info(FrameCap.Set(new[] { "x" }, 60, "x")); return; }
                // Sets a 57 fps cap on a test-only exe name, reads it back, sets 0 to clear it and
                // then deletes the driver profile. A Get result of -1 is taken to mean that no
                // profile is left.
                string exe = "beasttuner-captest.exe", src;
                string r1 = FrameCap.Set(new[] { exe }, 57, "Feature test");
                Info(r1);
                int got = FrameCap.Get(exe, out src);
                Check(got == 57, "cap written and read back: " + got + " fps (" + src + ")");
                string r2 = FrameCap.Set(new[] { exe }, 0, "Feature test");
                Info(r2);
                int gone = FrameCap.Get(exe, out src);
                Check(gone == 0, "cap removed again (" + src + ")");
                // Delete the test profile from the driver, too.
                string del = FrameCap.DeleteProfileOf(exe);
                int after = FrameCap.Get(exe, out src);
                Check(del == "deleted" && after == -1, "test profile deleted from the NVIDIA driver (" + del + ", " + src + ")");
            });

            Test("Read me + terms", delegate
            {
                // The read me is optional, so its absence gives only an info line, not a FAIL.
                if (Readme.Exists)
                { Ok("read me built in (" + Readme.Text.Length + " characters) - shown before every install and on the first start of a new version");
                  Info("first line: " + Readme.Text.Split('\n')[0].Trim()); }
                else Info("no read me built into this copy (Beast Tuner builds for your own PC have none)");
            });

            Test("Support report redaction and session history comparison", delegate
            {
                // The sample holds a token field, an e-mail address, a path inside a user folder
                // and an install path. The first three must be removed and the install path kept,
                // so redaction must not strip every path.
                string json = "{\"access_token\":\"secret-access-value\",\"email\":\"person@example.com\",\"path\":\"C:\\\\Users\\\\alice\\\\Games\\\\Title\",\"install\":\"D:\\\\Apps\\\\EveryRig\\\\beast.exe\"}";
                string clean = ClaudeReport.Scrub(json);
                Check(clean.IndexOf("secret-access-value", StringComparison.Ordinal) < 0
                    && clean.IndexOf("person@example.com", StringComparison.Ordinal) < 0
                    && clean.IndexOf("Users\\\\alice", StringComparison.OrdinalIgnoreCase) < 0
                    && clean.IndexOf("D:\\\\Apps\\\\EveryRig", StringComparison.OrdinalIgnoreCase) >= 0,
                    "report sanitizer removes secret fields, email addresses and the user name in paths (other paths kept)");
                // GetTempFileName creates an empty file; the finally deletes it even when a check
                // throws, and a failed delete is ignored.
                string tmp = Path.GetTempFileName();
                try
                {
                    // The sample follows the session report layout; Load reads values from these
                    // labeled lines, such as 1.0 spikes per minute and a 75°C maximum.
                    File.WriteAllText(tmp, "Game:      Sample Game\r\nPlayed:    2026-01-02 12:00  for 10 min (600 samples)\r\nStage:     stock\r\nFrames: avg 100 fps   1% low 80   0.1% low 60   stutter spikes 6 (1.0 per minute)\r\nGPU:  temp avg 65°C / max 75°C\r\nAdvice: Balanced.\r\n");
                    var before = Reports.SessionReport.Load(tmp);
                    // The stage is matched with StartsWith, so text after the stage name still
                    // passes; the maximum temperature is compared within 0.01.
                    Check(before.Game == "Sample Game" && before.Stage.StartsWith("stock") && before.AvgFps == 100
                        && before.Low1Fps == 80 && before.SpikesPerMinute == 1 && Math.Abs(before.GpuMaxTemp - 75) < 0.01,
                        "session history reads comparison metrics from the existing report format");
                    // The later session has a higher average (100 to 106 fps, +6%), a better 1%
                    // low, fewer spikes and a cooler maximum than the first.
                    File.WriteAllText(tmp, "Game:      Sample Game\r\nPlayed:    2026-01-02 12:10  for 11 min (660 samples)\r\nStage:     strong\r\nFrames: avg 106 fps   1% low 90   0.1% low 70   stutter spikes 3 (0.5 per minute)\r\nGPU:  temp avg 64°C / max 72°C\r\nAdvice: Balanced.\r\n");
                    var later = Reports.SessionReport.Load(tmp);
                    // BuildComparison is private and static, so it is reached through reflection.
                    // If it is not found, cmp is empty and the check fails instead of crashing.
                    MethodInfo build = typeof(SessionHistoryForm).GetMethod("BuildComparison", BindingFlags.Static | BindingFlags.NonPublic);
                    string cmp = build != null ? (string)build.Invoke(null, new object[] { before, later }) : "";
                    Check(cmp.Contains("100.0fps -> 106.0fps (+6.0fps)") && cmp.Contains("improved by at least 3%")
                        && cmp.Contains("does not change any profile or hardware setting"),
                        "session comparison reports measured deltas and informational-only guidance");
                }
                finally { try { File.Delete(tmp); } catch { } }
            });

            Test("Intel XTU generation safety boundary", delegate
            {
                // The two HwInfo values differ only in IntelGen. Generation 14 must be tunable and
                // 15 must not be, and the text for 15 must mention XTU 10.
                var current = new HwInfo { CpuVendor = "Intel", IntelGen = 15, XtuInstalled = true };
                var tested = new HwInfo { CpuVendor = "Intel", IntelGen = 14, XtuInstalled = true };
                Check(!current.CpuTunable && current.CpuTuningText.Contains("XTU 10") && tested.CpuTunable,
                    "XTU 7 control remains limited to validated 10th-14th gen; Core Ultra 200S remains disabled");
                string reason;
                // What this machine's CPU gets is only reported; it does not change the counts.
                bool allowedHere = HardwareScan.SupportsXtu7Cpu(out reason);
                Info("current CPU/XTU decision: " + (allowedHere ? "XTU 7 path allowed" : "CPU tuning held off") + " - " + reason);
            });

            // Shutdown is wrapped so that a missing or failing GPU back end cannot stop the report
            // from being saved.
            try { engine.Gpu.Shutdown(); } catch { }
            Section("Result");
            rep.AppendLine(pass + " passed, " + fail + " failed, " + warn + " warnings.");
            // The name carries the date and the minute, so two runs within the same minute write
            // to the same file.
            string path = Path.Combine(Store.LogDir, "featuretest-" + DateTime.Now.ToString("yyyyMMdd-HHmm") + ".txt");
            File.WriteAllText(path, rep.ToString());
            win.Close();
            // The icon turns to a warning when any check failed; warnings alone keep the
            // information icon.
            MessageBox.Show(pass + " passed, " + fail + " failed, " + warn + " warnings.\n\nSaved to:\n" + path,
                "EveryRig™ - feature test", MessageBoxButtons.OK,
                fail > 0 ? MessageBoxIcon.Warning : MessageBoxIcon.Information);
            // Opens the saved report in Notepad; if Notepad fails to start, this is ignored.
            try { Process.Start("notepad.exe", "\"" + path + "\""); } catch { }
        }
    }
}
