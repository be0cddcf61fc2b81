/*
 * Runs a fixed sequence of checks on the PC and returns them as a list of health items, then
 * formats that list as text. Run adds items through a local helper in the order the checks run.
 * Each check sits in its own try/catch, so an exception ends only that check and keeps the items
 * it already added. Run blocks its calling thread for about 1.5 seconds while it samples CPU use.
 * Text only reorders and prints what Run produced.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
namespace BeastTuner {

    /// <summary>One line of the health check: level 0 = fine, 1 = could be better, 2 = something the user should do.</summary>
    public class HealthItem {
        /// <summary>
        /// Compared numerically: Text sorts on it, and the checks set it to 0, 1 or 2.
        /// </summary>
        public int Level;
        public string Title;
        public string Detail;
        /// <summary>
        /// Null on most items; only some checks set a label, together with either ActionUrl or
        /// Action.
        /// </summary>
        public string ActionText;   // optional button
        /// <summary>
        /// A settings URI or web address for the action; items with a URL set no Action.
        /// </summary>
        public string ActionUrl;
        /// <summary>
        /// Runs in this process instead of opening a URL. Used by the Task Manager and
        /// cache-clearing items.
        /// </summary>
        public Action Action;
    }

    /// <summary>
    /// The "my PC is slow" checklist (Settings button). Mostly things a user cannot see but that make games
    /// stutter or underperform: monitor refresh rate, memory speed / BIOS / Windows, security features that eat
    /// performance, a nearly full drive, stale drivers, network problems, and what is already using the CPU.
    /// Checking changes nothing; an item's button does only what it says.
    /// </summary>
    public static class PcHealth {
        /// <summary>
        /// Every check only reads state. Changes happen only inside an item's Action delegate, when
        /// something later invokes it.
        /// </summary>
        public static List<HealthItem> Run(Engine e) {
            List<HealthItem> items = new List<HealthItem>();
            // Returns the new item so a check can attach ActionText, ActionUrl or Action after
            // adding it.
            Func<int, string, string, HealthItem> add = delegate(int lvl, string title, string detail) {
                HealthItem it = new HealthItem { Level = lvl, Title = title, Detail = detail };
                items.Add(it); return it;
            };

            // ---- monitor refresh rate --------------------------------------------------------
            try {
                // Each tuple is (display name, current Hz, highest Hz).
                foreach (var d in Displays.RefreshRates()) {
                    // The 5 Hz margin avoids flagging near-equal rates. At 60 Hz current and 144
                    // Hz max, 144 > 65, so a level 2 item is added. At 60 and 64 the display
                    // counts as fine.
                    if (d.Item3 > d.Item2 + 5) {
                        HealthItem mon = add(2, "Monitor runs at " + d.Item2 + " Hz but can do " + d.Item3 + " Hz",
                            d.Item1 + ": games are held to " + d.Item2 + " fps on screen. Pick " + d.Item3 +
                            " Hz in Advanced display settings.");
                        mon.ActionText = "Display settings";
                        mon.ActionUrl = "ms-settings:display-advanced";
                    }
                    else
                        add(0, "Monitor at " + d.Item2 + " Hz", d.Item1 + " runs at its highest refresh rate.");
                }
            } catch (Exception) {}

            // ---- hardware / firmware ---------------------------------------------------------
            try {
                // The scan receives the GPU object, which can be null here; the NVIDIA check below
                // tests for null itself.
                HwInfo hw = HardwareScan.Scan(e.Gpu);
                List<string> tips = new List<string>(hw.Tips());
                // The Ryzen item is added only on AMD CPUs with a non-empty verdict, at the level
                // RyzenCheck chose.
                if (RyzenCheck.IsAmd && RyzenCheck.Verdict.Length > 0)
                    add(RyzenCheck.Level, "AMD Ryzen tuning check", RyzenCheck.Verdict + " (Details: logs\\ryzen-check.txt - sent with Report a problem.)");
                if (RyzenTune.On) add(0, "Ryzen tuning on (beta)", RyzenTune.Status);
                else if (RyzenTune.Failed) add(1, "Ryzen tuning stopped", "A check didn't match, so the CPU went back to its BIOS settings for this session - details in events.log (sent with Report a problem).");
                AmdGpu amd = e.Gpu as AmdGpu;
                // The as-cast leaves amd null for any other vendor, so this line is skipped.
                if (amd != null && amd.ResetNeeded)
                    add(1, "AMD Software tuning is on", "AMD Software's own automatic or preset tuning is on, so the card ignores TellaVan™'s fan settings. In AMD Software's Tuning page set tuning back to Default (or Custom) and switch its automatic tuning off.");
                foreach (string t in tips) {
                    // Tips that mention XMP or EXPO, case-insensitively, are raised to level 2.
                    // Every other tip stays at level 1.
                    int lvl = (t.IndexOf("XMP", StringComparison.OrdinalIgnoreCase) < 0
                               && t.IndexOf("EXPO", StringComparison.OrdinalIgnoreCase) < 0) ? 1 : 2;
                    add(lvl, "Hardware / BIOS", t);
                }
                // The all-fine line is added only when the scan produced no tips at all.
                if (tips.Count == 0) add(0, "Hardware / BIOS", "Memory speed, BIOS and Windows version look fine.");
                // Build numbers below 22000 count as Windows 10. An OsBuild of 0 means unknown and
                // skips the check.
                if (hw.OsBuild > 0 && hw.OsBuild < 22000 && e.Gpu != null
                    && String.Equals(e.Gpu.Vendor,"NVIDIA",StringComparison.OrdinalIgnoreCase))
                    add(1, "Windows 10 + NVIDIA", "Windows 10 no longer gets NVIDIA game-ready updates or new DLSS – Windows 11 recommended. (617.42 was the last Game Ready driver for Windows 10.)");
            } catch (Exception) {}

            // ---- licence server connection ----------------------------------------------------
            // Game tunes, updates and licence renewal come from the server, so say plainly when it could not be
            // reached, with the last-check time.
            try {
                // When licensing is off, this whole section adds nothing.
                if (Brand.Licensing) {
                    string conn = Api.ConnectionStatus;
                    // Takes the first HH:MM found in parentheses in the status text. Without one,
                    // the detail has no time.
                    Match tm = Regex.Match(conn, "\\((\\d{2}:\\d{2})\\)");
                    string when = tm.Success ? " (last checked " + tm.Groups[1].Value + ")" : "";
                    // The test is a case-insensitive substring match. A status containing "not
                    // checked" falls through both branches and adds no item.
                    if (conn.IndexOf("reachable", StringComparison.OrdinalIgnoreCase) >= 0)
                        add(0, "Connection to tellavan.org", "Working" + when + ".");
                    else if (conn.IndexOf("not checked", StringComparison.OrdinalIgnoreCase) < 0)
                        add(1, "Can't reach tellavan.org", "The last check" + when + " got no answer. Games started for the first time run at stock until TellaVan™ can get their tune, and updates and license renewal wait. Check the internet connection, firewall or VPN.");
                    // Saved per-game tunes that could not be read or written
                    string cacheErr = BaseTune.CacheError;
                    // Any non-empty cache error is enough. Its text is not shown to the user.
                    if (cacheErr.Length > 0)
                        add(1, "Saved game tunes", "The saved game tunes couldn't be read or saved. Games get their tunes from tellavan.org again when they start.");
                }
            } catch (Exception) {}

            // ---- memory integrity (HVCI) on -----------------------------------------------------
            try {
                // A missing key or value gives null, which skips the item. Only a value of exactly
                // 1 counts as on.
                object mi = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Control\DeviceGuard\Scenarios\HypervisorEnforcedCodeIntegrity", "Enabled", null);
                if (mi != null && Convert.ToInt32(mi) == 1) {
                    HealthItem hv = add(1, "Memory integrity is on", "A Windows security feature. It can cost a few percent in some games and blocks CPU undervolting in Intel XTU. "
                        + "Your choice: security vs a little speed - it's one of the recommended fixes under 'Fix Windows settings' (with a note), or switch it in Core isolation.");
                    hv.ActionText = "Core isolation";
                    hv.ActionUrl = "windowsdefender://coreisolation";
                }
            } catch (Exception) {}

            // ---- display driver age ------------------------------------------------------------
            try {
                // WMI lists every video controller. Adapters whose names don't match the pattern
                // on the next line are skipped.
                using (var q = new ManagementObjectSearcher("SELECT Name, DriverDate, DriverVersion FROM Win32_VideoController"))
                    foreach (ManagementObject mo in q.Get()) {
                        string name = mo["Name"] as string ?? ""; if (!Regex.IsMatch(name, "nvidia|radeon|amd|arc", RegexOptions.IgnoreCase)) continue;
                        // DriverDate is a WMI datetime string starting with yyyyMMdd, so at least
                        // 8 characters are needed.
                        string dd = mo["DriverDate"] as string; if (string.IsNullOrEmpty(dd) || dd.Length < 8) continue;
                        // If those digits don't parse, the exception ends the whole driver-age
                        // check, including adapters not yet visited.
                        DateTime dt = new DateTime(int.Parse(dd.Substring(0,4)), int.Parse(dd.Substring(4,2)), int.Parse(dd.Substring(6,2)));
                        int age = (int)(DateTime.Now - dt).TotalDays;
                        bool nv = name.IndexOf("nvidia", StringComparison.OrdinalIgnoreCase) >= 0;
                        // The month count uses integer division by 30: a 200-day-old driver shows
                        // as 6 months.
                        if (age > 180) {
                            HealthItem drvOld = add(1, "Graphics driver is " + (age/30) + " months old", name + " driver from " + dt.ToString("yyyy-MM-dd")
                                + ". Newer drivers often fix stutter and add game fixes (keep the old one if a mod / injector needs it).");
                            drvOld.ActionText = "Get driver";
                            // Any adapter that isn't NVIDIA, including Arc, gets the AMD support
                            // link.
                            drvOld.ActionUrl = nv ? "https://www.nvidia.com/Download/index.aspx" : "https://www.amd.com/en/support";
                        }
                        else add(0, "Graphics driver", name + " driver from " + dt.ToString("yyyy-MM-dd") + ".");
                    }
            } catch (Exception) {}

            // ---- NVIDIA 621.14 / 621.24 -> driver writes the SSD nonstop (NVDisplay.Container) ----------------
            // These two drivers are flagged; the 621.35 hotfix is the way out.
            try {
                // Uses the driver string NVML reported at Init. The ordinal-ignore-case compare
                // handles differences in letter case.
                if (e.Gpu != null && String.Equals(e.Gpu.Vendor, "NVIDIA", StringComparison.OrdinalIgnoreCase)) {
                    string drv = (e.Gpu.Driver ?? "").Trim();
                    // An exact match after trimming is required, so other versions, even close
                    // ones, are not flagged.
                    if (drv == "621.14" || drv == "621.24") {
                        HealthItem ssd = add(2, "Graphics driver " + drv + " is wearing out your SSD", "This NVIDIA driver makes"
                            + " NVDisplay.Container.exe write to the SSD nonstop in the background (reported up to ~30 GB/hour), even"
                            + " at idle. The 621.35 hotfix fixes it - a manual download, as the NVIDIA app won't offer it automatically.");
                        ssd.ActionText = "Get 621.35";
                        ssd.ActionUrl = "https://nvidia.custhelp.com/app/answers/detail/a_id/5940";
                    }
                }
            } catch (Exception) {}

            // ---- disk space ---------------------------------------------------------------------
            try {
                // Only fixed drives that are ready are checked, so removable and empty drives are
                // skipped.
                foreach (DriveInfo di in DriveInfo.GetDrives().Where(delegate(DriveInfo d){ return d.DriveType == DriveType.Fixed && d.IsReady; })) {
                    double freeGb = di.AvailableFreeSpace / 1073741824.0, pctFree = 100.0 * di.AvailableFreeSpace / di.TotalSize;
                    // Either condition flags the drive. A 500 GB drive with 40 GB free (8%) gets
                    // level 1; with 8 GB free it gets level 2.
                    if (pctFree < 10 || freeGb < 20) {
                        HealthItem full = add(freeGb < 10 ? 2 : 1, "Drive " + di.Name.TrimEnd('\\') + " is almost full", string.Format("{0:0} GB free ({1:0}%). Games stutter and updates / shader caches fail on a full drive.", freeGb, pctFree));
                        full.ActionText = "Storage";
                        full.ActionUrl = "ms-settings:storagesense";
                    }
                }
            } catch (Exception) {}

            // ---- network ----------------------------------------------------------------------
            try {
                // just the problems, one short line each
                List<String> netProblems = NetCheck.Problems();
                // Each problem string becomes its own level 1 item, unchanged.
                foreach (String p in netProblems) add(1, "Network", p);
                if (netProblems.Count == 0) add(0, "Network", "No slow Ethernet link or VPN found.");
            } catch (Exception) {}

            // ---- what is busy right now (only meaningful when not in a game) -------------------
            try {
                // First snapshot: total CPU time per process id. Processes whose time can't be
                // read are left out, and each Process object is disposed either way.
                Dictionary<int, TimeSpan> before = new Dictionary<int, TimeSpan>();
                foreach (Process p in Process.GetProcesses()) { try { before[p.Id] = p.TotalProcessorTime; } catch (Exception) {} finally { p.Dispose(); } }
                Thread.Sleep(1500);
                List<String> busy = new List<String>(); int procs = Environment.ProcessorCount;
                foreach (Process p in Process.GetProcesses()) {
                    try {
                        // Processes started after the snapshot, PID 0 and this program itself are
                        // skipped.
                        TimeSpan t0; if (!before.TryGetValue(p.Id, out t0) || p.Id == 0 || p.Id == Process.GetCurrentProcess().Id) continue;
                        // The CPU-time delta is turned into a share of all logical processors.
                        // With 8 processors and 720 ms used, 720/1500*100/8 = 6%, which passes the
                        // 3% cutoff.
                        double cpu = (p.TotalProcessorTime - t0).TotalMilliseconds / 1500.0 * 100.0 / procs;
                        // System processes named in the pattern are never listed, however busy
                        // they are.
                        if (cpu >= 3 && !Regex.IsMatch(p.ProcessName, "^(Idle|System|dwm|csrss|audiodg|Memory Compression|AnyCam.*)$", RegexOptions.IgnoreCase))
                            busy.Add(p.ProcessName + " " + cpu.ToString("0") + "%");
                    } catch (Exception) {} finally { p.Dispose(); }
                }
                // While a game runs, neither branch applies and this check adds no item at all.
                if (busy.Count > 0 && !e.IsGame) {
                    // Only the first six busy processes are named, in the order the system
                    // enumerated them, not sorted by load.
                    HealthItem bg = add(1, "Busy in the background", "Using CPU right now with no game running: " + string.Join(", ", busy.Take(6).ToArray()) + ". Close what you don't need before playing (or ask Claude what they are).");
                    bg.ActionText = "Task Manager";
                    bg.Action = delegate { try { Process.Start("taskmgr.exe"); } catch (Exception) {} };
                }
                else if (!e.IsGame) add(0, "Background load", "Nothing is using much CPU in the background.");
            } catch (Exception) {}

            // ---- laptop power / power plan / hybrid GPU ---------------------------------------
            try {
                // The battery item appears only on machines that have a battery. Its level is 1
                // only while running on battery.
                if (Power.HasBattery)
                    add(Power.OnBattery ? 1 : 0, "Laptop power", Power.OnBattery
                        ? "Running on battery - games get the cooler 'undervolt' tune until you plug in" + (e.Cfg.Settings.BatteryQuiet ? "." : " (switched off in Settings).")
                        : "Plugged in - games get their full stage.");
                string activeGuid;
                // The dictionary maps plan name to GUID, so the active plan is found by searching
                // the values.
                Dictionary<string, string> plans = SystemOps.PowerPlans(out activeGuid);
                string activeName = null;
                if (!string.IsNullOrEmpty(activeGuid)) foreach (KeyValuePair<string, string> kv in plans) if (string.Equals(kv.Value, activeGuid, StringComparison.OrdinalIgnoreCase)) { activeName = kv.Key; break; }
                // If no active GUID matches, no power-plan item is added.
                if (activeName != null) add(0, "Power plan", "Now: " + activeName + ". Games switch to their own plan by themselves.");
            } catch (Exception) {}
            try {
                // Only reported on hybrid-graphics machines, and always at level 0.
                if (GpuPref.Hybrid) add(0, "Two graphics chips", !e.Cfg.Settings.ForceFastGpu ? "Forcing games onto the fast graphics chip is switched off in Settings." : "Games are set to use the fast graphics chip when they start (Windows graphics setting).");
            } catch (Exception) {}

            // ---- saved map cache check ----------------------------------------------------------
            try {
                // Each tuple is (level, title, detail), passed straight to add.
                foreach (Tuple<int,string,string> mitem in MapCache.Check())
                    add(mitem.Item1, mitem.Item2, mitem.Item3);
            } catch (Exception) {}

            // ---- GPU shader / driver cache size (safe to clear - it rebuilds) ------------------
            try {
                // The cache size is read once here. The item text does not update after clearing.
                long scBytes = ShaderCache.SizeBytes();
                // Level 1 only above 4 GiB; at or below that it stays 0. The clear button is
                // offered either way.
                HealthItem sc = add(scBytes <= 4L * 1024 * 1024 * 1024 ? 0 : 1, "GPU shader cache: " + ShaderCache.SizeText(),
                    "Windows and the graphics driver cache compiled shaders here. They rebuild by themselves, so clearing is safe - do it if you get stutter right after a graphics-driver or sim update.");
                sc.ActionText = "Clear caches";
                sc.Action = delegate { try {
                        // Log lines from the clear go to the engine log. The message box reports
                        // the returned byte count in whole MB.
                        long freed = ShaderCache.Clear(delegate(string m){ e.Log(m); });
                        MessageBox.Show("Cleared the GPU shader cache (~" + (freed / 1048576L) + " MB). It rebuilds as you play - the first launch of each game may take a little longer.", "TellaVan™");
                    } catch (Exception) {} };
            } catch (Exception) {}

            // ---- Windows gaming settings ------------------------------------------------------
            // (Game Mode, Hardware-accelerated GPU scheduling, background recording - one line listing what is off)
            try {
                // Each registry read gives null when the value is missing, and each flag below
                // treats null in its own way.
                object gm = Registry.GetValue(@"HKEY_CURRENT_USER\Software\Microsoft\GameBar", "AutoGameModeEnabled", null);
                object hags = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Control\GraphicsDrivers", "HwSchMode", null);
                object dvr = Registry.GetValue(@"HKEY_CURRENT_USER\System\GameConfigStore", "GameDVR_Enabled", null);
                List<string> bad = new List<string>();
                // A missing Game Mode value is not counted as off; only an explicit 0 is.
                if (gm != null && Convert.ToInt32(gm) == 0) bad.Add("Game Mode is off");
                // A HwSchMode of 1 is read as GPU scheduling off. A missing value is not listed.
                if (hags != null && Convert.ToInt32(hags) == 1) bad.Add("GPU scheduling is off");
                // Here a missing value counts as on. Only an explicit 0 counts as recording off.
                if (dvr == null || Convert.ToInt32(dvr) != 0) bad.Add("background recording (Game DVR) is on");
                HealthItem gaming = add(bad.Count > 0 ? 1 : 0, "Windows gaming settings", bad.Count > 0 ? string.Join(", ", bad.ToArray()) + "." : "Game Mode, GPU scheduling and Game DVR are set for gaming.");
                // The hint is appended to Detail after the item is added, so it appears only when
                // something was listed.
                if (bad.Count > 0) gaming.Detail += " Press 'Fix Windows settings' below - the recommended fixes are switched on for you to review.";
            } catch (Exception) {}

            // The list is in check order, not sorted by level; Text does the sorting.
            return items;
        }

        /// <summary>
        /// The checklist as plain text, most urgent items first.
        /// </summary>
        public static string Text(List<HealthItem> items) {
            StringBuilder sb = new StringBuilder();
            // OrderByDescending is a stable sort, so items of the same level keep the order Run
            // added them in.
            foreach (HealthItem h in items.OrderByDescending(delegate(HealthItem x){ return x.Level; }))
                sb.AppendLine((h.Level == 2 ? "[FIX] " : h.Level == 1 ? "[LOOK] " : "[OK]  ") + h.Title + " - " + h.Detail);
            return sb.ToString();
        }
    }
}
