/*
 * Builds one read-only text report about the PC and adds it to a zip archive, along with copies of
 * selected VR settings and log files. Add runs four section builders in a fixed order through
 * Section, which turns any exception from a builder into a one-line note so the other sections
 * still run. The builders read registry values, running processes and small files on disk. They
 * use the engine's configured profiles, minus the desktop profile, as the list of games to report
 * on. Archive entries are written through the caller's addText delegate, which BuildVr also
 * receives. Snapshot is a separate plain holder for one set of live readings.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Management;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace BeastTuner
{
    // Read-only system scan for the support report: OS/driver/VR-runtime details
    // (Game Mode, GPU scheduling, VR settings files, which VR services are actually running...),
    // gathered in one place. Never modifies anything.
    public static class DeepScan
    {
        /// <summary>
        /// The report text is passed to addText only after every section has run, so the VR files
        /// that BuildVr adds through the same delegate are placed in the archive before
        /// system-scan.txt.
        /// </summary>
        public static void Add(ZipArchive z, Engine e, Action<ZipArchive, string, string> addText)
        {
            var sb = new StringBuilder();
            sb.AppendLine("System scan for Claude (read-only). Only the settings below were read - no personal files, no browsing data,");
            sb.AppendLine("no passwords. If something you need is missing, ask the user for that file or a screenshot.");
            sb.AppendLine();

            // Each builder is passed as a lambda rather than called here, so that Section can
            // catch what it throws; the order of these calls is the order of headings in the
            // report.
            Section(sb, "Windows", () => BuildWindows(e));
            Section(sb, "VR runtimes and headset", () => BuildVr(z, addText));
            Section(sb, "Graphics driver settings (NVIDIA per game / AMD card-wide)", () => BuildDriver(e));
            Section(sb, "Microsoft Flight Simulator Community add-ons", () => BuildMsfs(e));

            addText(z, "system-scan.txt", sb.ToString());
        }

        /// <summary>
        /// Every section gets a '== title ==' heading and a trailing blank line. If build throws,
        /// whatever it had gathered is lost and only the exception message is written. Builders
        /// that want partial output must catch their own errors, as BuildWindows does for the power
        /// plan.
        /// </summary>
        private static void Section(StringBuilder sb, string title, Func<string> build)
        {
            sb.AppendLine("== " + title + " ==");
            try { sb.Append(build()); }
            catch (Exception ex) { sb.AppendLine("(could not read this part: " + ex.Message + ")"); }
            sb.AppendLine();
        }

        // inspection only; never writes anything
        internal static object RegValue(RegistryHive hive, string keyPath, string name)
        {
            try
            {
                // Registry64 is forced so a 32-bit process reads the 64-bit keys, not the
                // WOW6432Node copies. Any failure comes back as null, which OrNotSet shows as "(not
                // set)".
                using (var b = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64))
                using (var k = b.OpenSubKey(keyPath))
                    return k != null ? k.GetValue(name) : null;
            }
            catch { return null; }
        }
        /// <summary>
        /// Any non-null value is shown through ToString, so a DWORD prints as a decimal number.
        /// </summary>
        private static string OrNotSet(object v) { return v == null ? "(not set)" : v.ToString(); }

        private static string BuildWindows(Engine e)
        {
            var sb = new StringBuilder();
            const string cv = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion";
            // UBR is joined to the build number with a dot, so CurrentBuild 22631 with UBR 3007
            // prints as 22631.3007; each missing value prints '(not set)' in its place.
            sb.AppendLine("Windows: " + OrNotSet(RegValue(RegistryHive.LocalMachine, cv, "ProductName")) + " "
                + OrNotSet(RegValue(RegistryHive.LocalMachine, cv, "DisplayVersion")) + " build "
                + OrNotSet(RegValue(RegistryHive.LocalMachine, cv, "CurrentBuild")) + "." + OrNotSet(RegValue(RegistryHive.LocalMachine, cv, "UBR"))
                + "  (a build of 22000 or higher is Windows 11, even when the product name says Windows 10)");
            sb.AppendLine("Game Mode (AutoGameModeEnabled, 0 = off): "
                + OrNotSet(RegValue(RegistryHive.CurrentUser, @"Software\Microsoft\GameBar", "AutoGameModeEnabled")));
            sb.AppendLine("Hardware-accelerated GPU scheduling (HwSchMode, 2 = on, 1 = off): "
                + OrNotSet(RegValue(RegistryHive.LocalMachine, @"SYSTEM\CurrentControlSet\Control\GraphicsDrivers", "HwSchMode")));
            sb.AppendLine("Game DVR background recording (GameDVR_Enabled, 0 = off): "
                + OrNotSet(RegValue(RegistryHive.CurrentUser, @"System\GameConfigStore", "GameDVR_Enabled")));
            sb.AppendLine("Memory Integrity / HVCI (1 = on): "
                + OrNotSet(RegValue(RegistryHive.LocalMachine, @"SYSTEM\CurrentControlSet\Control\DeviceGuard\Scenarios\HypervisorEnforcedCodeIntegrity", "Enabled")));
            sb.AppendLine("DirectX global graphics settings (windowed optimizations, VRR): "
                + OrNotSet(RegValue(RegistryHive.CurrentUser, @"Software\Microsoft\DirectX\UserGpuPreferences", "DirectXUserGlobalSettings")));
            // what the computer power plan is right now
            try
            {
                // PowerPlans returns a map whose keys are printed as the plan names and hands back
                // the active value through out. The loop keeps the key whose value equals the
                // active value, ignoring case. If nothing matches, the raw active value is shown,
                // and '(unknown)' is shown if that is null too.
                string active; var plans = SystemOps.PowerPlans(out active);
                string planName = null;
                if (active != null) foreach (var kv in plans)
                    if (string.Equals(kv.Value, active, StringComparison.OrdinalIgnoreCase)) planName = kv.Key;
                sb.AppendLine("Power plan now: " + (planName ?? active ?? "(unknown)")
                    + "   (plans on this PC: " + string.Join(", ", plans.Keys.ToArray()) + ")");
            }
            catch { }
            // the per-game rows, present or not
            var games = GameNameSet(e);
            sb.AppendLine(@"Per-game Windows graphics preference (GpuPreference 2 = high performance):");
            sb.Append(GameValues(RegistryHive.CurrentUser, @"Software\Microsoft\DirectX\UserGpuPreferences", games));
            sb.AppendLine(@"Per-game compatibility flags (e.g. DISABLEDXMAXIMIZEDWINDOWEDMODE = fullscreen optimizations off, RUNASADMIN):");
            sb.Append(GameValues(RegistryHive.CurrentUser, @"Software\Microsoft\Windows NT\CurrentVersion\AppCompatFlags\Layers", games));
            string nvidiaApp = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), @"NVIDIA Corporation\NVIDIA app");
            sb.AppendLine("NVIDIA app installed: " + (Directory.Exists(nvidiaApp) ? "yes" : "no"));
            return sb.ToString();
        }

        /// <summary>
        /// Collects the normalised executable names of every profile except the desktop one into a
        /// case-insensitive set. Null or empty names are skipped, and names shared by several
        /// profiles collapse to one entry. BuildWindows and BuildMsfs both use the set as a filter.
        /// </summary>
        private static HashSet<string> GameNameSet(Engine e)
        {
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (Profile p in e.Cfg.Profiles)
            {
                if (p == e.Cfg.Desktop || p.Exes == null) continue;
                foreach (string ex in p.Exes)
                    if (!string.IsNullOrEmpty(ex)) set.Add(SystemOps.Norm(ex));
            }
            return set;
        }

        /// <summary>
        /// Lists only the values under keyPath whose name, cut to a file name without extension and
        /// then normalised, is in games. A name that Path rejects is skipped on its own. Output
        /// stops after the row that takes it past 8000 characters. A registry error ends the loop,
        /// but rows gathered before it are kept.
        /// </summary>
        private static string GameValues(RegistryHive hive, string keyPath, HashSet<string> games)
        {
            var sb = new StringBuilder();
            try
            {
                using (var b = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64))
                using (var k = b.OpenSubKey(keyPath))
                {
                    if (k != null) foreach (string name in k.GetValueNames())
                    {
                        string fileName;
                        try { fileName = Path.GetFileNameWithoutExtension(name); }
                        catch { continue; }
                        if (!games.Contains(SystemOps.Norm(fileName))) continue;
                        sb.AppendLine("  " + name + " = " + OrNotSet(k.GetValue(name)));
                        if (sb.Length > 8000) break;
                    }
                }
            }
            catch { }
            // An empty result, whether from a missing key or from no matching names, becomes a
            // single placeholder row, so each of these headings has a line under it.
            return sb.Length > 0 ? sb.ToString() : "  (none for the games in EveryRig)\n";
        }

        /// <summary>
        /// Matches runs of 12 or more letters, digits and hyphens that contain at least one digit
        /// and at least one letter; the two lookaheads check this before the run is consumed. For
        /// example, abc123def456 matches and becomes (id), while 123456789012 is kept because it
        /// has no letter.
        /// </summary>
        private static readonly Regex AppCompatGuid = new Regex(@"\b(?=[A-Za-z0-9\-]*\d)(?=[A-Za-z0-9\-]*[A-Za-z])[A-Za-z0-9\-]{12,}\b");

        /// <summary>
        /// Identifier-like runs are replaced first, and the result then goes through the shared
        /// secret redaction; every file text added to the archive passes through here.
        /// </summary>
        private static string Sanitize(string text) { return GameConfigs.RedactSecrets(AppCompatGuid.Replace(text, "(id)")); }

        private static bool IsRunning(string name)
        {
            try
            {
                // Names are given without the .exe extension, as GetProcessesByName expects. Each
                // Process is disposed at once because only the count is needed, and any error
                // counts as not running.
                Process[] found = Process.GetProcessesByName(name);
                bool running = found.Length > 0;
                foreach (Process p in found) p.Dispose();
                return running;
            }
            catch { return false; }
        }

        private static string BuildVr(ZipArchive z, Action<ZipArchive, string, string> addText)
        {
            var sb = new StringBuilder();
            sb.AppendLine("Active OpenXR runtime: " + OrNotSet(RegValue(RegistryHive.LocalMachine, @"SOFTWARE\Khronos\OpenXR\1", "ActiveRuntime")));
            sb.AppendLine("Headset session right now: " + (VrSession.Detect().Length > 0 ? VrSession.Detect() : "none"));
            // Only these five process names are checked. DefaultIfEmpty makes the line read 'none
            // of the known VR services' instead of ending empty.
            sb.AppendLine("Running: " + string.Join(", ", new[] { "VirtualDesktop.Streamer", "OVRServer_x64", "vrserver", "PimaxClient", "VarjoBase" }
                .Where(IsRunning)
                .DefaultIfEmpty("none of the known VR services").ToArray()));

            var headsetNames = new List<string>();
            string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string programData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            string programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);

            // Virtual Desktop
            var vdFolders = new[] { Path.Combine(appData, "Virtual Desktop"), Path.Combine(localAppData, "Virtual Desktop"),
                Path.Combine(programData, "Virtual Desktop"), Path.Combine(programFiles, "Virtual Desktop Streamer") }
                .Where(Directory.Exists).ToList();
            // Reported as installed if any candidate folder exists or the streamer executable is
            // present, even if none of those folders has a readable file.
            sb.AppendLine("Virtual Desktop Streamer: " + (vdFolders.Count > 0 || File.Exists(Path.Combine(programFiles, @"Virtual Desktop Streamer\VirtualDesktop.Streamer.exe")) ? "installed" : "not found"));
            // added counts the files archived across all folders, and Take(6 - added) limits each
            // later folder to what is left of the six-file total. SmallFiles searches with a depth
            // of 2 and a 256 KiB size cap.
            int added = 0;
            foreach (string folder in vdFolders)
                foreach (string f in SmallFiles(folder, new[] { "*.json", "*.xml", "*.config", "*.txt", "*.log", "*.ini" }, 2, 262144).Take(6 - added))
                {
                    // Only the last 400 lines of each file are scanned for headset names and
                    // archived, which keeps long logs small.
                    string text = Tail(f, 400);
                    HarvestHeadsets(text, headsetNames);
                    // Numbered, as files of one name can come from different folders.
                    addText(z, "vr/virtual-desktop/" + (added + 1) + "-" + Path.GetFileName(f), Sanitize(text));
                    added++;
                }
            sb.AppendLine("  settings / log files included: " + (added > 0 ? added + " (vr/virtual-desktop/)" : "none found - ask for a screenshot of the Virtual Desktop Streamer app and the headset's Settings > Streaming tab"));

            // SteamVR itself
            string steam = RegValue(RegistryHive.CurrentUser, @"Software\Valve\Steam", "SteamPath") as string;
            // SteamPath comes from the current user's key; when it is absent or not a string, the
            // as cast yields null and this whole block is skipped.
            if (!string.IsNullOrEmpty(steam))
            {
                // Forward slashes in the stored path become backslashes before Path.Combine builds
                // the config and log paths.
                steam = steam.Replace('/', '\\');
                string vrsettings = Path.Combine(steam, @"config\steamvr.vrsettings");
                // The settings file is copied whole, but only when it is under 256 KiB; a larger
                // file is left out and the report adds no line for it.
                if (File.Exists(vrsettings) && new FileInfo(vrsettings).Length < 256 * 1024)
                {
                    addText(z, "vr/steamvr/steamvr.vrsettings", Sanitize(ReadAll(vrsettings)));
                    sb.AppendLine("SteamVR settings included: vr/steamvr/steamvr.vrsettings");
                }
                string vrLog = Path.Combine(steam, @"logs\vrserver.txt");
                // The server log is only scanned for headset names, over its last 3000 lines, and
                // is not itself added to the archive.
                if (File.Exists(vrLog)) HarvestHeadsets(Tail(vrLog, 3000), headsetNames);
            }
            // Names are de-duplicated ignoring case and cut to five in first-seen order, so 'Quest
            // 3' and 'quest 3' appear once.
            sb.AppendLine("Headset model seen in VR logs: " + (headsetNames.Count > 0 ? string.Join(", ", headsetNames.Distinct(StringComparer.OrdinalIgnoreCase).Take(5).ToArray()) : "(not found - ask the user which headset)"));
            return sb.ToString();
        }

        /// <summary>
        /// Case-insensitive match for a fixed list of headset model names. Several entries allow a
        /// few trailing word characters or spaces so that a model suffix is kept. The word
        /// boundaries at both ends stop matches inside longer words.
        /// </summary>
        private static readonly Regex HeadsetPattern = new Regex(@"\b(Quest ?Pro|Quest ?\d|Quest|Rift ?S?|Index|Vive[\w ]{0,12}|Pico ?\w+|Pimax[\w ]{0,15}|Varjo[\w ]{0,10}|Reverb ?G2|Bigscreen ?Beyond|PSVR ?2|Play For Dream)\b", RegexOptions.IgnoreCase);

        /// <summary>
        /// Each match is trimmed of any spaces the optional suffixes picked up. Matches of two
        /// characters or fewer are dropped, and the shared list stops growing at 40 entries across
        /// all the text fed to it.
        /// </summary>
        private static void HarvestHeadsets(string text, List<string> into)
        {
            foreach (Match m in HeadsetPattern.Matches(text))
            {
                string v = m.Value.Trim();
                if (v.Length > 2 && into.Count < 40) into.Add(v);
            }
        }

        /// <summary>
        /// Returns full paths of non-empty files of at most maxBytes that match any pattern, newest
        /// first. A maxDepth of 1 or less searches only the top folder. Otherwise all subfolders
        /// are searched and then filtered by counting backslash-separated segments: with maxDepth
        /// 2, folder\a\b.json (two extra segments) is kept and folder\a\b\c.json (three) is
        /// dropped. A pattern that fails is skipped on its own.
        /// </summary>
        internal static IEnumerable<string> SmallFiles(string folder, string[] patterns, int maxDepth, long maxBytes)
        {
            var all = new List<FileInfo>();
            try
            {
                var opt = maxDepth <= 1 ? SearchOption.TopDirectoryOnly : SearchOption.AllDirectories;
                foreach (string p in patterns)
                    try { all.AddRange(new DirectoryInfo(folder).GetFiles(p, opt).Where(f => f.Length > 0 && f.Length <= maxBytes && f.FullName.Split('\\').Length - folder.Split('\\').Length <= maxDepth)); }
                    catch { }
            }
            catch { }
            // File names containing any listed word are excluded, ignoring case and wherever the
            // word appears, so keyboard.json is dropped too. Distinct removes a path that was
            // found by more than one pattern.
            return all.Where(f => !Regex.IsMatch(f.Name, "token|account|login|credential|password|secret|cookie|license|key", RegexOptions.IgnoreCase))
                      .OrderByDescending(f => f.LastWriteTimeUtc).Select(f => f.FullName).Distinct();
        }

        /// <summary>
        /// Opening with ReadWrite and Delete sharing lets a file that another process holds open
        /// for writing still be read. Unlike Tail, this method lets errors reach the caller.
        /// </summary>
        internal static string ReadAll(string path)
        {
            // vrserver/settings files may be open - allow sharing reads so a running service doesn't block this
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (var sr = new StreamReader(fs)) return sr.ReadToEnd();
        }

        private static string Tail(string path, int lines)
        {
            try
            {
                string[] all = ReadAll(path).Split('\n');
                return all.Length > lines ? "...\n" + string.Join("\n", all.Skip(all.Length - lines).ToArray()) : string.Join("\n", all);
            }
            catch (Exception ex) { return "(could not read: " + ex.Message + ")"; }
        }

        private static string BuildDriver(Engine e)
        {
            // This vendor check is an exact, case-sensitive string comparison, while the check
            // below is a case-insensitive substring match.
            if (e.Gpu != null && e.Gpu.Vendor == "AMD")
            {
                var amdText = string.Empty;
                // An exception from reading the game settings is swallowed and leaves the text
                // empty, so the fallback message below is used.
                try { amdText = e.Gpu.GameSettingsText(); } catch { }
                return (amdText.Length > 0 ? amdText + "\n" : "AMD game settings couldn't be read.\n")
                    + "These are the card-wide AMD settings right now (a game's own profile in AMD Software can override them) - "
                    + "ask for a screenshot of the game's page in AMD Software (Gaming > the game) if a per-game setting matters.\n";
            }
            // A missing GPU, a null vendor, or a vendor string that lacks this name in any case
            // ends the section with a single line.
            if (e.Gpu == null || e.Gpu.Vendor == null || e.Gpu.Vendor.IndexOf("nvidia", StringComparison.OrdinalIgnoreCase) < 0)
                return "Not an NVIDIA or AMD graphics card - no driver settings to read.\n";
            // Only settings that decide whether a game is smooth or not - the full dump is hundreds of entries.
            uint[] ids = { 277041154, 11041231, 8102046, 274197361, 13510289 };
            // Both arrays hold five entries and are passed together to ReadSettings for each game,
            // so an entry added to one needs a matching entry in the other.
            string[] labels = { "Max Frame Rate", "Vertical sync", "Max pre-rendered frames / low latency", "Power management mode", "Texture filtering quality" };
            var sb = new StringBuilder();
            sb.AppendLine("Values are the raw NVIDIA driver setting values (hex) for each game's driver profile. 'not set' = the global / driver default.");
            int count = 0;
            foreach (Profile p in e.Cfg.Profiles)
            {
                // Skips the desktop profile, profiles with no executables and profiles marked
                // IsApp. Only the first executable of each remaining profile is looked up, and
                // '.exe' is added just for display.
                if (p == e.Cfg.Desktop || p.Exes == null || p.Exes.Count == 0 || p.IsApp) continue;
                // count is increased before the check, so 40 games are listed and the 41st adds
                // the note and ends the loop.
                if (++count > 40) { sb.AppendLine("(more games not listed)"); break; }
                sb.AppendLine(p.Name + " (" + p.Exes[0] + ".exe): " + FrameCap.ReadSettings(p.Exes[0], ids, labels));
            }
            sb.AppendLine("NVIDIA app / Control Panel settings outside these (DLSS overrides, G-SYNC, global 3D settings) are not readable here - ask for a screenshot if they matter.");
            return sb.ToString();
        }

        private static string BuildMsfs(Engine e)
        {
            HashSet<string> games = GameNameSet(e);
            // StartsWith with no comparison argument is case-sensitive and uses the current
            // culture; any normalised name with this prefix counts.
            if (!games.Any(g => g.StartsWith("flightsimulator"))) return "Microsoft Flight Simulator is not in EveryRig on this PC.\n";
            var sb = new StringBuilder();
            string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

            // MSFS 2020 and 2024 each write UserCfg.opt with InstalledPackagesPath pointing at their OWN Community folder
            // (Roaming\<game> for a Steam/other store install, LocalAppData\Packages\<MSX/store package> for the Microsoft
            // Store app) - read that rather than guessing two different hardcoded paths.
            var msfsCases = new[]
            {
                new[] { "MSFS 2024", Path.Combine(appData, @"Microsoft Flight Simulator 2024\UserCfg.opt"), Path.Combine(localAppData, @"Packages\Microsoft.Limitless_8wekyb3d8bbwe\LocalCache\UserCfg.opt") },
                new[] { "MSFS 2020", Path.Combine(appData, @"Microsoft Flight Simulator\UserCfg.opt"), Path.Combine(localAppData, @"Packages\Microsoft.FlightSimulator_8wekyb3d8bbwe\LocalCache\UserCfg.opt") },
            };
            // Each case is a label followed by candidate config paths, tried in order. The first
            // file that has an InstalledPackagesPath line with a quoted value wins, and the value
            // is the text between the first and last double quote, so InstalledPackagesPath
            // "D:\Sim" gives D:\Sim. Missing, unreadable or lineless files fall through to the
            // next candidate.
            foreach (string[] msfsCase in msfsCases)
            {
                string path = null;
                foreach (string cfg in msfsCase.Skip(1))
                {
                    try
                    {
                        if (!File.Exists(cfg)) continue;
                        string line = File.ReadAllLines(cfg).FirstOrDefault(l => l.TrimStart().StartsWith("InstalledPackagesPath", StringComparison.OrdinalIgnoreCase));
                        if (line == null) continue;
                        int q1 = line.IndexOf('"'), q2 = line.LastIndexOf('"');
                        if (q1 >= 0 && q2 > q1) { path = line.Substring(q1 + 1, q2 - q1 - 1); break; }
                    }
                    catch { }
                }
                // A version with no usable config adds nothing; if neither version has one, the
                // builder returns the not-found message below.
                if (path == null) continue;
                string community = Path.Combine(path, "Community");
                string[] names;
                // Only folder names are listed, sorted ignoring case; a missing or unreadable
                // Community folder still prints a heading with 0 add-ons.
                try { names = Directory.GetDirectories(community).Select(Path.GetFileName).OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToArray(); }
                catch { names = new string[0]; }
                sb.AppendLine(msfsCase[0] + ": " + names.Length + " add-ons in the Community folder");
                // At most 600 names are printed, and a total line follows when there are more.
                foreach (string n in names.Take(600)) sb.AppendLine("  " + n);
                if (names.Length > 600) sb.AppendLine("  ... (" + names.Length + " in all)");
            }
            return sb.Length > 0 ? sb.ToString() : "Community folder not found (no UserCfg.opt with InstalledPackagesPath) - ask the user for UserCfg.opt.\n";
        }
    }

    /// <summary>
    /// Holds one set of readings as public fields with no behaviour. Fields that start at -1 or as
    /// empty strings keep those values until set, which lets a reader tell an unset field from a
    /// real zero reading.
    /// </summary>
    public class Snapshot
    {
        public GpuSample Gpu;
        public double CpuBusyPct;
        public int CpuMHz;
        public double BusiestCorePct;
        public double RamUsedGB;
        public bool InVr;
        public int CoreOff, MemOff, LockMHz, TempSteps;
        public bool SafeMode;
        public string Profile = "", Stage = "", Bottleneck = "";
        public string CpuPreset = "";
        public double CpuTempC = -1, CpuPowerW = -1;
        public string MoboFans = "";
        public int CaseFanRpm = -1;
        public int PumpRpm = -1;
        public double Fps = -1;
        public double VrFps = -1;
        public double VrHz = -1;

        /// <summary>
        /// Returns -1 for a NaN, infinite, negative or above-1000 reading and the value unchanged
        /// otherwise. For example, 65.5 stays 65.5 and 1200 becomes -1, the same as CpuPowerW's
        /// default.
        /// </summary>
        public static double SaneCpuW(double w) { return double.IsNaN(w) || double.IsInfinity(w) || w < 0 || w > 1000 ? -1 : w; }
    }
}
