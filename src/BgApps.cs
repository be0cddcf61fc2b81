using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;

namespace BeastTuner
{
    // Windows processes a gaming session genuinely doesn't need - their job is syncing your
    // files or updating itself. Only used when the user explicitly enables "Close Windows
    // background apps while playing".
    //
    // Cloud sync clients go here: OneDrive, Dropbox, iCloud Drive, Google Drive, MEGA, pCloud,
    // Box, Nextcloud - while a game runs there is no reason for any of them to sync.
    public static class BgApps
    {
        /// <summary>Known process name -> readable title.</summary>
        public static readonly Dictionary<string, string> Safe = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "OneDrive", "Microsoft OneDrive (sync)" },
            { "Dropbox", "Dropbox (sync)" },
            { "GoogleDriveFS", "Google Drive (sync)" },
            { "iCloudDrive", "iCloud Drive (sync)" },
            { "MEGAsync", "MEGA (sync)" },
            { "pCloud", "pCloud (sync)" },
            { "Box", "Box Drive (sync)" },
            { "nextcloud", "Nextcloud (sync)" },
            { "Creative Cloud", "Adobe Creative Cloud app (updates and fonts sync)" },
            { "AdobeARM", "Adobe updater" },
        };

        // Never close these, even typed by hand: overlays, shells, launchers, game runtimes, VR,
        // GPU / audio / RGB software, trackers, input essentials and anti-virus.
        private static readonly string[] NeverNames = {
            // shell / always-in-use
            "iCUE", "Corsair.Service", "AnyCam",
            "explorer", "dwm", "ShellExperienceHost", "StartMenuExperienceHost", "SearchHost",
            "TextInputHost", "ApplicationFrameHost", "SystemSettings",
            // game launchers / runtime clients
            "steam", "steamwebhelper",
            "EpicGamesLauncher", "EpicWebHelper", "EADesktop", "EABackgroundService",
            "Battle.net", "Agent", "GalaxyClient", "upc", "UbisoftConnect",
            "RockstarService", "Launcher", "XboxPcApp", "GameBar",
            // VR runtimes / overlays
            "vrserver", "vrmonitor", "vrcompositor", "vrdashboard", "vrstartup", "vrwebhelper",
            "OVRServer_x64", "OculusClient", "OculusDash", "OVRServiceLauncher", "OVRRedir",
            "VirtualDesktop.Streamer", "VirtualDesktop.Service", "WMR", "MixedRealityPortal",
            "PiconnectApp", "pi_server", "pi_overlay", "PiServiceLauncher", "PiService",
            "PiPlatformService", "PiTool", "Pimax Play", "PimaxClient",
            "VarjoHome", "VarjoCompositor", "VarjoRuntime",
            "ViveVRRuntime", "VIVE Hub", "ViveConsole", "VIVEConsole",
            "PICO Connect", "PicoConnect", "Streaming Assistant", "StreamingAssistant",
            "ALVR", "ALVR Dashboard", "alvr_dashboard", "alvr_launcher",
            // GPU / audio / RGB overlays
            "NVIDIA app", "NVIDIA Share", "nvcontainer", "NVDisplay.Container",
            "RadeonSoftware", "AMDRSServ", "MSIAfterburner", "RTSS", "XtuService",
            "PresentMon", "Razer Synapse", "RazerAppEngine", "Razer Synapse 3", "LightingService",
            "SignalRgb", "OpenRGB", "SteelSeriesGG", "SteelSeriesSonar",
            "voicemeeter", "voicemeeter8", "voicemeeterpro", "Nahimic", "RtkAudUService64",
            // anti-virus / security essentials
            "MsMpEng", "SecurityHealthSystray", "NortonSecurity", "avp", "bdagent",
            "mbam", "MBAMService", "ekrn", "egui", "AvastUI", "AVGUI",
            // hardware management UIs
            "SimHub", "SimHubWPF", "SimShaker", "Trackir", "TrackIR5", "opentrack",
            "VoiceAttack", "JoystickGremlin", "vJoy", "MFDLauncher", "Helios", "srs", "SRS-Server",
            // stream / monitoring overlays
            "obs64", "obs32", "Streamlabs OBS", "Streamlabs Desktop",
            // anti-cheat
            "vgc", "vgk", "BEDaisy", "EasyAntiCheat_EOS", "EAAntiCheat.GameServiceLauncher",
            // chipset / driver essentials
            "LMS", "jhi_service", "esrv", "esrv_svc", "IntelCpHDCPSvc",
            "igfxCUIService", "igfxEM", "DSAService", "RstMwService",
            "AMDRyzenMasterDriver", "amdfendrsr", "atiesrxx", "atieclxx",
            "AsusCertService", "ArmouryCrateService", "MSI.CentralServer", "MSI_Center_Service",
            "ROGLiveService"
        };

        /// <summary>Name prefixes of VR runtimes and streaming software that are never closed.</summary>
        private static readonly string[] NeverPrefixes = { "Pimax", "pi_server", "PiService", "PiPlatform",
            "Varjo", "Vive", "HtcConnection", "PICO Connect", "PicoConnect", "PicoStreaming",
            "Streaming Assistant", "StreamingAssistant", "ALVR",
            "OVR", "Oculus", "VirtualDesktop.",
            "vrserver", "vrcompositor", "vrmonitor", "vrdashboard" };

        /// <summary>Lower-cased substrings: a name containing any of them is never closed.</summary>
        private static readonly string[] NeverFoldedContaining = { "icue", "corsair", "anycam",
            "razer", "steelseries", "lghub", "logioptions", "logitech", "armoury", "aurasync",
            "nvidia", "nvcontainer", "radeon", "amdrs", "realtek", "rtkaud", "nahimic",
            "oculus", "ovrserver", "virtualdesktop", "steamvr", "vrserver",
            "pithouse", "pit house", "fanalab", "fanatec", "truedrive", "simucube", "simhub",
            "winwing", "simapppro", "virpil", "vpc_", "thrustmaster", "heusinkveld", "smartcontrol",
            "leobodnar", "voicemeeter", "sonar",
            "defender", "antivirus", "malwarebytes", "norton", "avast", "avgui", "kaspersky",
            "bitdefender", "eset", "mcafee", "webroot", "sophos",
            // our own processes and head / tracking tools
            "everyrig", "beasttuner", "presentmon", "xtu", "afterburner", "rtss",
            "tobii", "trackir", "opentrack",
            "easyanticheat", "battleye", "beservice", "vanguard", "faceit", "pnkbstr",
            "eaanticheat", "xigncode", "nprotect", "gameguard", "anticheat", "anti-cheat",
            // AI desktop apps
            "claude", "anthropic" };

        /// <summary>Case-insensitive name check used both when harvesting and when reading the
        /// setting back.</summary>
        private static bool NeverClose(string n, Engine engine)
        {
            // Exact names are matched first, then prefixes, then lower-cased substrings, so one
            // broad substring such as "sonar" or "eset" hides every process whose name merely
            // contains it.
            if (NeverNames.Any(s => string.Equals(s, n, StringComparison.OrdinalIgnoreCase))) return true;
            // A prefix test: "OVR" matches "OVRServer_x64" but not a name with "OVR" in the
            // middle.
            if (NeverPrefixes.Any(s => n.StartsWith(s, StringComparison.OrdinalIgnoreCase))) return true;
            // ToLowerInvariant makes the substring test culture-independent, and the list entries
            // are already lower case, so Contains needs no comparer.
            string folded = n.ToLowerInvariant();
            if (NeverFoldedContaining.Any(folded.Contains)) return true;
            // Never close EveryRig itself or its Beast Tuner part.
            if (string.Equals(n, Process.GetCurrentProcess().ProcessName, StringComparison.OrdinalIgnoreCase)) return true;
            if (n.StartsWith("EveryRig", StringComparison.OrdinalIgnoreCase) || n.StartsWith("BeastTuner", StringComparison.OrdinalIgnoreCase)) return true;
            // Never close anything a profile runs: its exes and its add-ons.
            if (engine != null)
                foreach (Profile p in engine.Cfg.Profiles)
                {
                    // Profile exes are stored as paths or file names; Norm brings them to the bare
                    // process-name form used by n before comparing.
                    if (p.Exes.Any(e => string.Equals(SystemOps.Norm(e), n, StringComparison.OrdinalIgnoreCase))) return true;
                    // Add-ons with no path are skipped, and a null Addons list counts as having no
                    // add-ons.
                    if (p.Addons != null && p.Addons.Any(a => a.Path != null && string.Equals(Path.GetFileNameWithoutExtension(a.Path), n, StringComparison.OrdinalIgnoreCase))) return true;
                }
            // A null engine skips the profile check, so only the fixed lists and the running host
            // apply.
            return false;
        }

        /// <summary>
        /// The name is normalised here, so callers may pass a path or a name with an extension;
        /// NeverClose itself expects it already normalised.
        /// </summary>
        public static bool Allowed(string n, Engine e) { return !NeverClose(SystemOps.Norm(n), e); }

        /// <summary>
        /// Only msedge gets an extra warning; every other name returns its title unchanged.
        /// </summary>
        public static string Hint(string n, string title)
        {
            if (string.Equals(n, "msedge", StringComparison.OrdinalIgnoreCase))
                return title + " - sim tools / charts may run in it";
            return title;
        }

        // Substrings that mark a window-less process as background clutter.
        private static readonly string[] SafeHints =
        {
            "helper", "crash", "webview", "update", "service", "svc", "broker", "daemon",
            "watchdog", "elevat", "install", "setup", "host", "renderer", "subprocess",
            "notif", "agent", "launcherhelper", "runtime"
        };

        /// <summary>
        /// These are tested against every non-system process, even ones with a window or a
        /// known-safe name, whereas SafeHints below only filter window-less ones.
        /// </summary>
        private static readonly string[] KnownNoise =
        {
            "helper", "crashpad", "crashhandler", "crashreport", "renderer", "gpu-process",
            "gpuprocess", "webview", "updater", "broker", "elevat", "subprocess", "watchdog"
        };

        /// <summary>Everything a game session could reasonably mean to close: the known-safe
        /// apps plus other programs running now, and the remembered choices.</summary>
        public static List<BgApp> Candidates(Engine e)
        {
            // Keyed case-insensitively so one program running as several processes produces a
            // single entry, the first one seen.
            var byName = new Dictionary<string, BgApp>(StringComparer.OrdinalIgnoreCase);
            // Only processes in the user's own session are offered; services and other users'
            // sessions are left out.
            int mySession = Process.GetCurrentProcess().SessionId;

            // Parent pid, exe path and name of every process from WMI, for the lineage check.
            var parents = new Dictionary<int, int>();
            var exePaths = new Dictionary<int, string>();
            var names = new Dictionary<int, string>();
            // If the WMI query fails, the maps stay empty and IsStackSubprocess returns false, so
            // nothing is dropped by the lineage rule.
            try
            {
                using (var srch = new ManagementObjectSearcher("SELECT ProcessId, ParentProcessId, ExecutablePath, Name FROM Win32_Process"))
                using (ManagementObjectCollection all = srch.Get())
                    foreach (ManagementObject mo in all)
                        using (mo)
                        {
                            int pid = Convert.ToInt32(mo["ProcessId"]);
                            parents[pid] = Convert.ToInt32(mo["ParentProcessId"]);
                            // ExecutablePath can be null for processes the caller may not inspect; the
                            // 'as string' casts keep that null instead of throwing.
                            exePaths[pid] = mo["ExecutablePath"] as string;
                            names[pid] = mo["Name"] as string;
                        }
            }
            catch { }
            foreach (Process p in Process.GetProcesses())
                try
                {
                    string pn = p.ProcessName;
                    // The byName check stops later processes of the same name from overwriting the
                    // first entry.
                    if (p.SessionId != mySession || byName.ContainsKey(pn) || NeverClose(pn, e)) continue;
                    bool safe = Safe.ContainsKey(pn);
                    string exePath = null;
                    // MainModule throws for protected processes and across 32/64-bit boundaries;
                    // those processes are then skipped because no path is known.
                    try { exePath = p.MainModule.FileName; } catch { }
                    if (exePath == null) continue;
                    if (SystemOps.IsWindowsPath(exePath)) continue;
                    // Windows' own service and component names are never listed.
                    if (SystemOps.IsSystemName(pn)) continue;
                    string lname = pn.ToLowerInvariant();
                    if (KnownNoise.Any(hint => lname.Contains(hint))) continue;
                    // Known-safe apps are kept even without a window, since sync clients often
                    // live only in the tray.
                    if (!safe && p.MainWindowHandle == IntPtr.Zero)
                    {
                        // Window-less processes: skip background helpers, subprocesses living in
                        // their parent program's folder and shared Common Files components.
                        if (SafeHints.Any(h => lname.Contains(h))) continue;
                        if (IsStackSubprocess(p.Id, pn, exePath, parents, exePaths, names)) continue;
                        // Shared components under Common Files serve several programs, so a
                        // window-less one there is left out.
                        if (exePath.IndexOf("\\Common Files\\", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                    }
                    string title = safe ? Safe[pn] : pn;
                    // With a file description, a title reads like "Dropbox (Dropbox)": the
                    // description followed by the process name in brackets.
                    if (!safe) { try { string desc = FileVersionInfo.GetVersionInfo(exePath ?? string.Empty).FileDescription; if (!string.IsNullOrEmpty(desc)) title = desc.Trim() + " (" + pn + ")"; } catch { } }
                    byName[pn] = new BgApp { Name = pn, Title = Hint(pn, title), Safe = safe, Running = true };
                }
                catch { }
                finally { p.Dispose(); }

            // Remembered choices that aren't running right now still show up.
            foreach (string name in (e.Cfg.Settings.CloseInGames ?? new List<string>()))
            {
                // Saved names pass the same filters again, so anything added to the never-lists
                // later drops out of the list.
                if (byName.ContainsKey(name) || NeverClose(name, e)) continue;
                // A saved name that SafeCloseList rejects on its own is left out as well.
                if (SystemOps.SafeCloseList(new[] { name }, null).Count == 0) continue;
                byName[name] = new BgApp { Name = name, Title = Hint(name, Safe.ContainsKey(name) ? Safe[name] : name), Safe = Safe.ContainsKey(name), Running = IsRunning(name) };
            }
            // Safe entries come first, then everything is sorted by title.
            return byName.Values.OrderBy(a => a.Safe ? 0 : 1).ThenBy(a => a.Title).ToList();
        }

        // True when the candidate's parent is a non-Windows program and the candidate's exe
        // lives in the parent's folder or below it.
        private static bool IsStackSubprocess(int cand, string name, string exePath, Dictionary<int, int> parents, Dictionary<int, string> exePaths, Dictionary<int, string> names)
        {
            int pid;
            // A parent pid of 0 means there is no usable parent, so the process isn't treated as a
            // subprocess.
            if (!parents.TryGetValue(cand, out pid) || pid == 0) return false;
            string parentExe;
            if (!exePaths.TryGetValue(pid, out parentExe) || string.IsNullOrEmpty(parentExe)) return false;
            // A parent with the candidate's own name doesn't count.
            string parentName;
            // A process started by another copy of itself (for example a browser's child
            // processes) isn't dropped by this rule.
            if (names.TryGetValue(pid, out parentName) && string.Equals(Path.GetFileNameWithoutExtension(parentName ?? string.Empty), name, StringComparison.OrdinalIgnoreCase))
                return false;
            if (SystemOps.IsWindowsPath(parentExe)) return false;
            string parentDir = Path.GetDirectoryName(parentExe), exeDir = Path.GetDirectoryName(exePath);
            if (string.IsNullOrEmpty(parentDir) || string.IsNullOrEmpty(exeDir)) return false;
            // The trailing backslash stops "C:\App" from matching the sibling folder "C:\App2".
            return string.Equals(exeDir, parentDir, StringComparison.OrdinalIgnoreCase) || exeDir.StartsWith(parentDir + "\\", StringComparison.OrdinalIgnoreCase);
        }

        public static List<string> ForGame(Engine e, Profile p)
        {
            AppSettings s = e.Cfg.Settings;
            // With the setting off, or nothing ever saved, no app is closed.
            if (!s.CloseBgApps || s.CloseInGames == null) return new List<string>();
            // The user's ticked choices, minus anything the safety filter rejects and the
            // game's own exes, then through SystemOps.SafeCloseList.
            List<string> names = s.CloseInGames.Where(n => Allowed(n, e) && !p.Exes.Any(x => string.Equals(SystemOps.Norm(x), n, StringComparison.OrdinalIgnoreCase))).ToList();
            // The game's exes are passed on too, so SafeCloseList can exclude them a second time.
            return SystemOps.SafeCloseList(names, p.Exes);
        }

        /// <summary>Whether a background-app process under this name currently exists.</summary>
        public static bool IsRunning(string n)
        {
            try
            {
                // Process objects hold handles, so each one is disposed even though only the count
                // is used.
                Process[] ps = Process.GetProcessesByName(n);
                bool any = ps.Length > 0;
                foreach (Process p in ps) p.Dispose();
                return any;
            }
            catch { return false; }
        }
    }
}
