using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace BeastTuner
{
    // ================================================================
    //  WINDOWS-LEVEL TWEAKS (things that are NOT BIOS settings - done
    //  through the registry and services, with full undo)
    // ================================================================
    public static class WinTune
    {
        public static readonly List<WinTweak> All;

        static WinTune()
        {
            List<WinTweak> list = new List<WinTweak>();
            list.Add(Recommend(Reg("gamemode", "Game Mode",
                "Windows gives the game priority and pauses Windows Update installs and notifications while playing (Microsoft's own gaming setting, on by default).",
                RegistryHive.CurrentUser, @"Software\Microsoft\GameBar", "AutoGameModeEnabled", 1, 0, false)));
            list.Add(Recommend(Reg("dvr1", "Game DVR / background recording off",
                "Stops Xbox Game Bar from recording the last minutes of every game in the background - that recording costs frames and video memory.",
                RegistryHive.CurrentUser, @"System\GameConfigStore", "GameDVR_Enabled", 0, 1, false)));
            list.Add(Recommend(Reg("dvr2", "Game Bar app capture off",
                "Second half of the Game DVR switch (screenshots with Win+Alt+PrtScn still work when you turn it back on).",
                RegistryHive.CurrentUser, @"Software\Microsoft\Windows\CurrentVersion\GameDVR", "AppCaptureEnabled", 0, 1, false)));
            list.Add(Recommend(Reg("hags", "Hardware-accelerated GPU scheduling",
                "The graphics card manages its own memory and work queue. Needed for DLSS Frame Generation. Takes effect after a restart.",
                RegistryHive.LocalMachine, @"SYSTEM\CurrentControlSet\Control\GraphicsDrivers", "HwSchMode", 2, 1, true)));
            // This tweak changes one "Flag=1" entry inside a shared string value, not a DWORD.
            // Value and OffValue are unused for it.
            WinTweak win = new WinTweak();
            win.Key = "winopt";
            win.Label = "Optimizations for windowed games";
            win.Why = "Older DirectX 10 / 11 games in windowed or borderless mode get the same lower input lag as full screen (Microsoft's 'Optimizations for windowed games' setting). Takes effect when the game next starts.";
            win.Hive = RegistryHive.CurrentUser;
            win.Path = @"Software\Microsoft\DirectX\UserGpuPreferences";
            win.Name = "DirectXUserGlobalSettings";
            win.Flag = "SwapEffectUpgradeEnable";
            win.Recommended = true;
            list.Add(win);
            list.Add(Recommend(Reg("hvcioff", "Memory integrity off (Core isolation)",
                "A Windows security feature that costs a few percent in some games and blocks CPU undervolting in Intel XTU. Note: switching it off trades a little protection for speed - untick it if you'd rather keep it. Takes effect after a restart.",
                RegistryHive.LocalMachine, @"SYSTEM\CurrentControlSet\Control\DeviceGuard\Scenarios\HypervisorEnforcedCodeIntegrity", "Enabled", 0, 1, true)));
            // OffValue null gives this tweak no fallback. Without a backup, TurnOff passes null to
            // RegSetDword.
            list.Add(Reg("wudrv", "Stop Windows Update replacing the graphics driver",
                "Keeps the exact driver you installed (sims and DLSS mods can depend on it); you update drivers yourself from NVIDIA / AMD.",
                RegistryHive.LocalMachine, @"SOFTWARE\Policies\Microsoft\Windows\WindowsUpdate", "ExcludeWUDriversInQualityUpdate", 1, null, false));
            // The last argument is the Start value restored on undo: 2 for Automatic, 3 for
            // Manual.
            list.Add(Service("SysMain", "Service: SysMain (Superfetch) off", "Preloads apps you use often into memory. On a PC with a fast SSD it mostly adds background disk and memory activity during games.", 2));
            list.Add(Service("WSearch", "Service: Windows Search indexing off", "Stops the background indexing of your files. The Start menu still finds apps and settings, but searching inside documents gets slower.", 2));
            list.Add(Service("DiagTrack", "Service: diagnostics & telemetry off", "Connected User Experiences and Telemetry - sends usage data to Microsoft in the background. Windows works the same without it.", 2));
            list.Add(Service("dmwappushservice", "Service: telemetry message routing off", "Device Management WAP Push - mostly used to route diagnostics data. Safe to switch off on a home PC.", 3));
            list.Add(Service("Spooler", "Service: Print Spooler off", "Only needed for printing (and 'Print to PDF'). Leave this off the list if you print from this PC.", 2));
            list.Add(Service("Fax", "Service: Fax off", "Only for sending faxes from Windows.", 3));
            list.Add(Service("MapsBroker", "Service: Downloaded Maps Manager off", "Updates offline maps for the Windows Maps app in the background.", 2));
            list.Add(Service("RetailDemo", "Service: Retail Demo off", "Only used by store demo PCs.", 3));
            list.Add(Service("PcaSvc", "Service: Program Compatibility Assistant off", "Watches programs for old-Windows compatibility problems; adds a little background work every time a program starts.", 2));
            list.Add(Service("XblGameSave", "Service: Xbox Live game saves off", "Cloud saves for Xbox / Microsoft Store / Game Pass games. Leave it on if you play those (Microsoft Store versions of Flight Simulator use it).", 3));
            list.Add(Service("XblAuthManager", "Service: Xbox Live sign-in off", "Xbox sign-in for Microsoft Store / Game Pass games. Leave it on if you play those.", 3));
            list.Add(Service("XboxNetApiSvc", "Service: Xbox Live networking off", "Xbox Live multiplayer networking for Microsoft Store / Game Pass games. Leave it on if you play those online.", 3));
            All = list;
        }

        // Service startup-type tweaks: "Disabled" (startValue 4) plus a per-service value
        // to put back on undo - Automatic=2, Manual=3. Disable-only, never deletes the service.
        private static WinTweak Service(string svc, string label, string why, int undo)
        {
            WinTweak t = new WinTweak();
            // The "svc-" prefix keeps service keys apart from the plain registry keys such as
            // "gamemode".
            t.Key = "svc-" + svc.ToLowerInvariant();
            t.Label = label; t.Why = why;
            t.Hive = RegistryHive.LocalMachine;
            t.Path = @"SYSTEM\CurrentControlSet\Services\" + svc;
            // Value 4 is Disabled. OffValue is the fallback Start value used when no backup
            // exists.
            t.Name = "Start"; t.Value = 4; t.OffValue = undo; t.Svc = svc;
            return t;
        }
        private static WinTweak Recommend(WinTweak t) { t.Recommended = true; return t; }

        public static bool Exists(WinTweak t)
        {
            // A conditional tweak is shown only when the PC can actually be helped:
            //  - memory integrity (hvcioff): only PCs that have a VBS Enabled value
            if (t.Key == "hvcioff")
                return DeepScan.RegValue(t.Hive, t.Path, t.Name) != null;
            // Service tweaks are HIDDEN on PCs that do not have the service (a stripped edition or
            // an OEM build can be missing any of them).
            if (t.Svc != null)
            {
                try
                {
                    // The 64-bit registry view is opened explicitly, so the check looks at the
                    // same key whatever the bitness of the process.
                    using (RegistryKey rk = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                    using (RegistryKey s = rk.OpenSubKey(t.Path))
                    {
                        return s != null;
                    }
                }
                catch { return false; }
            }
            return true;
        }
        /// <summary>
        /// The list is filtered again on each read, so it reflects the registry at that moment.
        /// </summary>
        public static List<WinTweak> Available { get { return All.Where(Exists).ToList(); } }

        // Start (undo) or disable a service, without user clicks in Services.msc. Returns false
        // if the service could not be changed.
        public static bool Run(WinTweak t, bool start)
        {
            // Non-service tweaks have nothing to start or stop, so they count as success.
            if (t.Svc == null) return true;
            try
            {
                using (ServiceController sc = new ServiceController(t.Svc))
                {
                    if (start)
                    {
                        // Only a stopped service is started. A service that is already starting or
                        // running is left alone.
                        if (sc.Status == ServiceControllerStatus.Stopped)
                        { sc.Start(); sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(10)); }
                    }
                    else
                    {
                        // A service that reports CanStop false is left running, and Run still
                        // returns true.
                        if (sc.Status != ServiceControllerStatus.Stopped && sc.CanStop)
                        { sc.Stop(); sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(10)); }
                    }
                }
                return true;
            }
            catch { return false; }
        }
        // A plain registry DWORD tweak definition.
        private static WinTweak Reg(string key, string label, string why, RegistryHive hive, string path, string name, int val, int? off, bool reboot)
        {
            WinTweak x = new WinTweak();
            x.Key = key; x.Label = label; x.Why = why; x.Hive = hive; x.Path = path; x.Name = name;
            x.Value = val; x.OffValue = off; x.Reboot = reboot;
            return x;
        }
        public static WinTweak Find(string key) { return All.FirstOrDefault(t => t.Key == key); }

        // ---- current state -------------------------------------------
        // The whole value, whatever it holds - so the undo snapshot of a FLAG tweak really can put
        // back what the user had.
        private static string Snap(WinTweak t)
        {
            object o = DeepScan.RegValue(t.Hive, t.Path, t.Name);
            return o == null ? null : o.ToString();
        }
        public static bool IsOn(WinTweak t)
        {
            if (t.Flag != null) return Has(Snap(t), t.Flag);
            object o = DeepScan.RegValue(t.Hive, t.Path, t.Name);
            // A value that is not numeric, such as a string, counts as off instead of throwing.
            try { return o != null && Convert.ToInt32(o) == t.Value; } catch { return false; }
        }
        private static bool Has(string list, string flag)
        {
            // Spaces are removed and the list is wrapped in semicolons, so only a whole entry can
            // match. "A=1; SwapEffectUpgradeEnable=1" becomes ";A=1;SwapEffectUpgradeEnable=1;". A
            // flag set to 10, or a longer name ending in the flag, does not count as on.
            string hay = ";" + (list ?? "").Replace(" ", "") + ";";
            return hay.IndexOf(";" + flag + "=1;", StringComparison.OrdinalIgnoreCase) >= 0;
        }
        /// <summary>
        /// "-" is the stored marker for "value did not exist", used by TurnOff, UndoAll and the
        /// batch file.
        /// </summary>
        private static string Cur(WinTweak t) { string v = Snap(t); return v == null ? "-" : v; }

        // Query the value in place, rewrite only the flag, write once - other per-app settings and
        // the rest of the list survive untouched.
        private static string Merge(string cur, string flag, int val)
        {
            string[] have = (cur ?? "").Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            // Every existing entry for the flag is dropped, and the new entry is always appended
            // at the end. "X=2;SwapEffectUpgradeEnable=0;" with val 1 gives
            // "X=2;SwapEffectUpgradeEnable=1;". A null current value gives
            // "SwapEffectUpgradeEnable=1;".
            List<string> keep = have.Select(s => s.Trim()).Where(s => !s.StartsWith(flag + "=", StringComparison.OrdinalIgnoreCase)).ToList();
            keep.Add(flag + "=" + val);
            return string.Join(";", keep.ToArray()) + ";";
        }
        private static string Val(string list, string flag)
        {
            foreach (string s in (list ?? "").Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string x = s.Trim();
                if (x.StartsWith(flag + "=", StringComparison.OrdinalIgnoreCase)) return x.Substring(flag.Length + 1).Trim();
            }
            return null;
        }
        // VALUE-LEVEL undo for a FLAG tweak: restore ONLY the app's own flag to how it was, keeping
        // every other setting in the value.
        private static string MergeBack(string cur, string oldv, string flag)
        {
            // "-" marks a value that did not exist, so there is no flag to restore. want stays
            // null when the original value lacked the flag.
            string want = Val(oldv == "-" ? null : oldv, flag);
            string[] have = (cur ?? "").Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            List<string> keep = have.Select(s => s.Trim()).Where(s => s.Length > 0 && !s.StartsWith(flag + "=", StringComparison.OrdinalIgnoreCase)).ToList();
            if (want != null) keep.Add(flag + "=" + want);
            // If nothing is left, an originally existing value is written back as an empty string.
            // A value that never existed returns null, and WriteStr then deletes it.
            if (keep.Count == 0) return oldv != "-" ? "" : null;
            return string.Join(";", keep.ToArray()) + ";";
        }
        private static bool WriteStr(WinTweak t, string v)
        {
            try
            {
                // The same 64-bit view as the reads. CreateSubKey also creates the path when the
                // key does not exist yet.
                using (RegistryKey b = RegistryKey.OpenBaseKey(t.Hive, RegistryView.Registry64))
                using (RegistryKey k = b.CreateSubKey(t.Path))
                {
                    // The false argument means deleting a value that is already absent is not an
                    // error.
                    if (v == null) k.DeleteValue(t.Name, false);
                    else k.SetValue(t.Name, v, RegistryValueKind.String);
                }
                return true;
            }
            catch { return false; }
        }

        public static bool TurnOn(WinTweak t, AppState st)
        {
            // Only the first snapshot is kept, so turning a tweak on twice never replaces the
            // user's original with the app's own value.
            if (!st.TweakBackup.ContainsKey(t.Key)) st.TweakBackup[t.Key] = Cur(t); // remember how it was
            if (t.Flag != null)
            {
                return WriteStr(t, Merge(Snap(t), t.Flag, 1));
            }
            bool ok = SystemOps.RegSetDword(t.Hive, t.Path, t.Name, t.Value);
            // The service is stopped only after its Start value was set to 4, so it does not come
            // back at the next boot.
            if (ok && t.Svc != null) Run(t, false); // stop the service too
            return ok;
        }

        // Put one Windows setting back to exactly how it was BEFORE EveryRig touched it. A value
        // that did not exist before (remembered as off=-) is DELETED; one without a recorded
        // backup falls back to the constant off value. All kinds (flag/service included).
        public static bool TurnOff(WinTweak t, AppState st)
        {
            string rem;
            bool have = st.TweakBackup.TryGetValue(t.Key, out rem);
            bool ok;
            if (t.Flag != null)
                ok = WriteStr(t, have && !Has(rem == "-" ? "" : rem, t.Flag) ? MergeBack(Snap(t), rem, t.Flag) : Merge(Snap(t), t.Flag, 0));
            else
            {
                int? off = t.OffValue;
                if (have)
                {
                    // "-" means the value was absent before; a number that fails to parse is also
                    // treated as no value.
                    int? was = rem == "-" ? (int?)null : Num(rem);
                    // A value identical to the app value is the post-apply remnant (e.g. the user
                    // closed EveryRig before its exit-time restore ran) - never "restore" it:
                    // the remembered original IS the app value, so fall to the undo value.
                    if (!(was == t.Value && was != null)) off = was;
                }
                ok = SystemOps.RegSetDword(t.Hive, t.Path, t.Name, off);
                // Only an Automatic (2) start value gets the service running again now.
                if (ok && t.Svc != null && off == 2) Run(t, true); // service back to automatic
            }
            // The backup is kept when the write fails, so a later undo or the batch file can still
            // try.
            if (ok) st.TweakBackup.Remove(t.Key);
            return ok;
        }
        private static int? Num(string s) { int i; return int.TryParse(s, out i) ? (int?)i : (int?)null; }

        public static List<string> UndoAll(AppState st, Action<string> log)
        {
            List<string> failed = new List<string>();
            // The keys are copied first because entries are removed from TweakBackup inside the
            // loop.
            foreach (string key in st.TweakBackup.Keys.ToList())
            {
                WinTweak t = Find(key);
                // A backup for a key no longer in All cannot be restored, so it is dropped.
                if (t == null) { st.TweakBackup.Remove(key); continue; }
                string old = st.TweakBackup[key];
                bool ok = t.Flag != null
                    ? WriteStr(t, MergeBack(Snap(t), old, t.Flag))
                    : SystemOps.RegSetDword(t.Hive, t.Path, t.Name, old == "-" ? (int?)null : Num(old));
                // A service is started again only when its remembered Start value was 2
                // (Automatic). A Manual service stays stopped.
                if (ok && t.Svc != null && old == "2") Run(t, true);
                if (ok) { st.TweakBackup.Remove(key); if (log != null) log("Windows: " + t.Label + " put back to how it was before EveryRig™ (" + (old == "-" ? "Windows default" : old) + ")."); }
                else failed.Add(t.Label);
            }
            return failed;
        }

        // ---- the folder: one .bat that puts everything back -----------
        public static string BackupDir
        {
            // The file is kept in the user's Documents folder, where it stays after the program is
            // removed.
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "EveryRig backup"); }
        }
        public static string BatPath { get { return Path.Combine(BackupDir, "Restore-Windows-settings.bat"); } }

        public static void WriteRestoreBat(AppState st)
        {
            try
            {
                var cur = st.TweakBackup
                    .Select(kv => new { Tweak = Find(kv.Key), Old = kv.Value }).Where(x => x.Tweak != null).ToList();
                if (cur.Count == 0)
                {
                    // With no backups left, an old batch file would only undo things that are
                    // already undone, so it is removed.
                    if (File.Exists(BatPath)) File.Delete(BatPath);   // nothing changed / everything undone
                    return;
                }
                StringBuilder sb = new StringBuilder();
                sb.AppendLine("@echo off");
                sb.AppendLine("rem EveryRig - puts back the Windows settings it changed in 'Windows optimizations' (made "
                    + DateTime.Now.ToString("yyyy-MM-dd HH:mm") + ").");
                sb.AppendLine("rem Safe to run at any time, also after EveryRig has been uninstalled.");
                if (cur.Any(x => x.Tweak.Admin))
                {
                    // net session fails without administrator rights, so errorlevel 1 stops the
                    // script before any HKLM write.
                    sb.AppendLine("net session >nul 2>&1");
                    sb.AppendLine("if errorlevel 1 ( echo Please right-click this file and choose 'Run as administrator'. & pause & exit /b 1 )");
                }
                foreach (var x in cur)
                {
                    string full = "\"" + x.Tweak.HiveName + "\\" + x.Tweak.Path + "\"";
                    sb.AppendLine("echo " + x.Tweak.Label.Replace("/", "-").Replace("&", "^&"));
                    if (x.Tweak.Flag != null)
                        // VALUE-LEVEL restore: only the app's flag goes back to how it was - every
                        // other setting in this value survives untouched
                        WriteFlagRestore(sb, full, x.Tweak, x.Old);
                    else if (x.Old == "-") sb.AppendLine("reg delete " + full + " /v " + x.Tweak.Name + " /f >nul 2>&1");
                    else sb.AppendLine("reg add " + full + " /v " + x.Tweak.Name + " /t REG_DWORD /d " + x.Old + " /f >nul");
                    // This mirrors UndoAll: only a service remembered as Automatic is started by
                    // the script.
                    if (x.Tweak.Svc != null && x.Old == "2") sb.AppendLine("sc start " + x.Tweak.Svc + " >nul 2>&1");
                }
                if (cur.Any(x => x.Tweak.Reboot)) sb.AppendLine("echo Restart Windows for the GPU scheduling / memory integrity settings to take effect.");
                sb.AppendLine("echo Done - Windows settings are back to how they were before EveryRig.");
                sb.AppendLine("pause");
                Directory.CreateDirectory(BackupDir);
                // Line endings are normalised to CRLF for cmd. UTF-8 is written without a BOM,
                // because a BOM would be read as part of "@echo off".
                File.WriteAllText(BatPath, sb.ToString().Replace("\r\n", "\n").Replace("\n", "\r\n"), new UTF8Encoding(false));
            }
            catch { }
        }
        // Value-level restore in cmd (delayed expansion): query the CURRENT value in place, strip only
        // our flag, put back its original value (if one was remembered), write once.
        private static void WriteFlagRestore(StringBuilder sb, string full, WinTweak w, string old)
        {
            string wantV = Val(old == "-" ? null : old, w.Flag);
            // Only a plain number is written into the batch line. Anything else is treated as no
            // remembered flag, so no raw text reaches cmd.
            if (wantV != null && !Regex.IsMatch(wantV, "^[0-9]+$")) wantV = null;
            sb.AppendLine("setlocal EnableDelayedExpansion");
            sb.AppendLine("set \"cur=\"");
            // With tokens=2,* the second token is the type REG_SZ and %%b takes the rest of the
            // line, so data containing spaces stays whole. cur stays empty when the value is
            // missing.
            sb.AppendLine("for /f \"tokens=2,*\" %%a in ('reg query " + full + " /v " + w.Name + " 2^>nul ^| find \"REG_SZ\"') do set \"cur=%%b\"");
            sb.AppendLine("set \"new=\"");
            // Each ";" becomes a quote-space-quote, which turns "A=1;B=2" into the tokens "A=1"
            // "B=2". Empty tokens are skipped below.
            sb.AppendLine("if defined cur for %%e in (\"!cur:;=\" \"!\") do (");
            sb.AppendLine("  set \"e=%%~e\"");
            // The first flag-length+1 characters are compared, case-insensitive, with "Flag=".
            // Every other entry is kept and given back its trailing ";".
            sb.AppendLine("  if defined e if /i not \"!e:~0," + (w.Flag.Length + 1) + "!\"==\"" + w.Flag + "=\" set \"new=!new!!e!;\"");
            sb.AppendLine(")");
            if (wantV != null) sb.AppendLine("set \"new=!new!" + w.Flag + "=" + wantV + ";\"");
            // Here the value did not exist originally. If no entries remain, it is deleted rather
            // than left as an empty string.
            if (old == "-") sb.AppendLine("if defined new (reg add " + full + " /v " + w.Name + " /t REG_SZ /d \"!new!\" /f >nul) else (reg delete " + full + " /v " + w.Name + " /f >nul 2>&1)");
            else sb.AppendLine("reg add " + full + " /v " + w.Name + " /t REG_SZ /d \"!new!\" /f >nul");
            sb.AppendLine("endlocal");
        }

        // what this list turned on right now (for the download dialog)
        public static string Changed(AppState st)
        {
            return string.Join(", ", st.TweakBackup.Keys.Select(Find).Where(t => t != null).Select(t => t.Label).ToArray());
        }
    }
}
