/*
 * Collects candidate games from every known source into FoundGame records, each holding a display
 * name, folder, source tag and at most four exe names. Scan runs the sources in a fixed order
 * through Try, so a failing source only logs a line. Each source hands folders to one shared add
 * delegate, which resolves the full path, drops duplicates and non-game folders, and keeps a
 * folder only when Exes finds a usable exe in it. The same regexes and NeverGame also back
 * LeftoverNotAGame, which spots profiles that earlier scans made for things that are not games.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using Microsoft.Win32;

namespace BeastTuner
{
    // Finds installed games by the folders they live in: Steam's libraries, the other stores' install
    // records and the folders the user added. Each game's exes come back as process names (SystemOps.Norm).
    public static class GameScanner
    {
        // Process names that are never games: launchers and their clients, VR runtimes, the shell, this app.
        public static readonly HashSet<string> NeverGame = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "steam", "steamwebhelper", "steamservice", "steamerrorreporter", "steamtours", "gameoverlayui",
            "EpicGamesLauncher", "EpicWebHelper", "EADesktop", "EABackgroundService", "Origin", "Battle.net",
            "GalaxyClient", "GalaxyClientService", "upc", "UbisoftConnect", "RockstarService", "XboxPcApp", "GameBar",
            "OculusClient", "OVRServer_x64", "OculusDash", "OVRServiceLauncher", "OVRRedir",
            "vrserver", "vrmonitor", "vrcompositor", "vrdashboard", "vrstartup", "vrwebhelper", "vrpathreg", "vrcmd",
            "VirtualDesktop.Streamer", "MixedRealityPortal", "PimaxClient", "pi_server", "VarjoHome", "VarjoCompositor",
            "explorer", "dwm", "EveryRig", "TellaVan", "BeastTuner", "SimTuner",
        };

        // Installers, redistributables, crash reporters, anti-cheat starters, patchers and launchers' helpers.
        static readonly Regex Junk = new Regex(@"^(unins\d*|uninstall.*|.*setup.*|.*install.*|.*redist.*|dotnet.*|ndp\d.*|oalinst|physx.*|.*prereq.*|directx.*"
            + @"|.*crash.*(handler|report|sender|pad).*|bugsplat.*|bssndrpt.*|werfault|.*easyanticheat.*|.*battleye.*|beservice.*|.*_be|.*anticheat.*"
            + @"|start_protected_game|.*patcher|.*updater?|.*helper|.*subprocess|.*bootstrapper.*|cefsharp.*|qtwebengineprocess|.*overlay.*|.*trainer.*)$", RegexOptions.IgnoreCase);

        // Folders that hold no game: Steam's own tools, runtimes, servers, trainers and VR overlays.
        static readonly Regex NotGame = new Regex(@"^(steamworks shared|steamvr.*|steam controller configs|steamlinuxruntime.*|proton (- )?(\d|experimental|hotfix|easyanticheat|battleye).*|_?commonredist"
            + @"|.*dedicated server.*|.*trainer.*|.*overlay.*|.*sdk|fpsvr|ovr toolkit|o(pen)?vr advanced settings|desktop\+)$", RegexOptions.IgnoreCase);

        // Subfolders not worth walking into.
        static readonly Regex SkipDir = new Regex(@"^(_?commonredist|redist.*|directx|vcredist|support|_*installers?|easyanticheat|battleye|prerequisites|crashreporter)$", RegexOptions.IgnoreCase);

        /// <summary>
        /// Null or empty names count as junk, so callers need no separate check.
        /// </summary>
        public static bool IsJunk(string exe) { return string.IsNullOrEmpty(exe) || Junk.IsMatch(exe); }

        // A profile an older scan made for something that is no game (launcher, trainer, tool folder, VR overlay).
        public static bool LeftoverNotAGame(Profile p)
        {
            // Only the first line of the notes is read, and it must start with the scan's own
            // prefix, compared without regard to case.
            string first = (p.Notes ?? string.Empty).Split('\n')[0];
            if (!first.StartsWith("Added by Scan", StringComparison.OrdinalIgnoreCase)) return false;
            int at = first.IndexOf(": ");
            // The folder is whatever follows the first ": ", with trailing slashes trimmed; for
            // example, "Added by Scan: D:\Games\Foo SDK\" gives D:\Games\Foo SDK.
            string folder = at > 0 ? first.Substring(at + 2).Trim().TrimEnd('\\', '/') : string.Empty;
            // Only the last path segment is matched, so the example above is tested as "Foo SDK",
            // which the .*sdk rule catches.
            if (NotGame.IsMatch(folder.Substring(folder.LastIndexOfAny(new[] { '\\', '/' }) + 1))) return true;
            // Otherwise the profile is a leftover only when it has at least one exe and every exe,
            // once normalised, is a never-game name or junk; a profile with no exes is kept.
            return p.Exes.Count > 0 && p.Exes.All(e => { string n = SystemOps.Norm(e); return NeverGame.Contains(n) || IsJunk(n); });
        }

        public static List<FoundGame> Scan(IEnumerable<string> gameFolders, IEnumerable<string> libraryFolders, Action<string> log)
        {
            List<FoundGame> found = new List<FoundGame>();
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);   // a folder two stores list is read once
            // Every source calls this with a name (possibly null), a folder and a source tag. The
            // folder goes into seen before the non-game and exe checks, so a rejected folder is
            // still counted and never re-read for a later source. The first source to reach a
            // folder therefore decides its name and tag.
            Action<string, string, string> add = delegate (string name, string folder, string source)
            {
                if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder)) return;
                // Resolving to a full path with no trailing slash lets D:\G\x\ and D:\G\x count as
                // the same folder in seen.
                string full = Path.GetFullPath(folder).TrimEnd('\\', '/');
                // When a store gives no name, the folder's own name is used.
                if (string.IsNullOrEmpty(name)) name = Path.GetFileName(full);
                if (!seen.Add(full) || NotGame.IsMatch(name) || NotGame.IsMatch(Path.GetFileName(full))) return;
                List<string> exes = Exes(full);
                // A folder with no usable exe is dropped without a log line.
                if (exes.Count > 0) found.Add(new FoundGame { Name = name, Folder = full, Source = source, Exes = exes });
            };
            string pf = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);

            // The sources run in this order, which sets precedence for folders listed twice: the
            // Steam app list first, then the user's libraries and folders, then the other stores.
            // The tuple's second and third items are used as name and folder.
            Try("Steam", log, delegate { foreach (var g in Launcher.SteamAppsList()) add(g.Item2, g.Item3, "Steam"); });
            // The user's library folders: a Steam library, or a folder of game folders.
            foreach (string lib in libraryFolders ?? new string[0])
                Try(lib, log, delegate
                {
                    // A library root that holds steamapps\common is read through its app
                    // manifests. For any other folder, each direct subfolder is offered as a game
                    // with no name, so the subfolder's name is used.
                    if (Directory.Exists(Path.Combine(lib, "steamapps", "common"))) SteamLibrary(lib, add);
                    else foreach (string d in Directory.GetDirectories(lib)) add(null, d, "folder");
                });
            // Each folder the user added is offered as it stands, as one game.
            foreach (string f in gameFolders ?? new string[0]) add(null, f, "folder");
            Try("Epic", log, delegate
            {
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Epic", "EpicGamesLauncher", "Data", "Manifests");
                if (!Directory.Exists(dir)) return;
                foreach (string item in Directory.GetFiles(dir, "*.item"))
                {
                    // Each .item file is parsed as a JSON dictionary. An exception from any one
                    // file ends this source's loop, and Try logs it.
                    Dictionary<string, object> m = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(item));
                    object name, at;
                    // A manifest counts only if it has InstallLocation; DisplayName is optional. A
                    // value that is not a string becomes null: a null name falls back to the
                    // folder name, and add ignores a null location.
                    if (m.TryGetValue("InstallLocation", out at)) add(m.TryGetValue("DisplayName", out name) ? name as string : null, at as string, "Epic");
                }
            });
            Try("GOG", log, delegate
            {
                // Installs are read from the 32-bit registry view, one subkey per game, each with
                // a gameName and a path value.
                using (RegistryKey k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\WOW6432Node\GOG.com\Games"))
                    if (k != null)
                        foreach (string id in k.GetSubKeyNames())
                            using (RegistryKey g = k.OpenSubKey(id))
                                if (g != null) add(g.GetValue("gameName") as string, g.GetValue("path") as string, "GOG");
            });
            Try("Xbox", log, delegate
            {
                foreach (DriveInfo d in DriveInfo.GetDrives())
                {
                    // Only fixed drives are searched, so removable and network drives are never
                    // walked.
                    if (d.DriveType != DriveType.Fixed) continue;
                    string dir = Path.Combine(d.RootDirectory.FullName, "XboxGames");
                    if (!Directory.Exists(dir)) continue;
                    foreach (string g in Directory.GetDirectories(dir))
                        add(Path.GetFileName(g), Directory.Exists(Path.Combine(g, "Content")) ? Path.Combine(g, "Content") : g, "Xbox");
                }
            });
            Try("Meta / Oculus", log, delegate
            {
                // Starts from two default roots under Program Files and adds each library's
                // OriginalPath from the registry; a value that is not a string is ignored.
                List<string> roots = new List<string> { Path.Combine(pf, "Oculus", "Software"), Path.Combine(pf, "Meta Horizon", "Software") };
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(@"Software\Oculus VR, LLC\Oculus\Libraries"))
                    if (k != null)
                        foreach (string id in k.GetSubKeyNames())
                            using (RegistryKey l = k.OpenSubKey(id))
                                if (l != null && l.GetValue("OriginalPath") is string) roots.Add((string)l.GetValue("OriginalPath"));
                // In each root's Software subfolder, every folder is offered as a game named by
                // its folder.
                foreach (string r in roots)
                    if (Directory.Exists(Path.Combine(r, "Software")))
                        foreach (string g in Directory.GetDirectories(Path.Combine(r, "Software"))) add(null, g, "Oculus");
            });
            Try("DCS", log, delegate
            {
                // Both keys map to the fixed name "DCS World". If both hold the same path, seen
                // keeps only the first.
                foreach (string key in new[] { @"Software\Eagle Dynamics\DCS World", @"Software\Eagle Dynamics\DCS World OpenBeta" })
                    using (RegistryKey k = Registry.CurrentUser.OpenSubKey(key))
                        if (k != null) add("DCS World", k.GetValue("Path") as string, "DCS");
            });
            // The folder count includes folders rejected as non-games or as having no exes,
            // because seen records every folder reached.
            if (log != null) log("Scan: " + found.Count + " game(s) in the " + seen.Count + " folder(s) looked at.");
            return found;
        }

        // One source failing (a locked folder, a broken manifest) costs only that source.
        static void Try(string what, Action<string> log, Action a)
        {
            // Only the exception's message is logged, and the scan goes on with the next source;
            // with a null log the failure is silent.
            try { a(); }
            catch (Exception ex) { if (log != null) log("Scan: " + what + " skipped (" + ex.Message + ")."); }
        }

        // A Steam library: each folder under steamapps\common, named as its app manifest names it.
        static void SteamLibrary(string lib, Action<string, string, string> add)
        {
            Dictionary<string, string> names = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Maps each manifest's installdir to its name. For example, installdir "Foo Bar" with
            // name "Foo: Bar" names the folder common\Foo Bar as "Foo: Bar". A later manifest with
            // the same installdir overwrites the earlier one.
            foreach (string acf in Directory.GetFiles(Path.Combine(lib, "steamapps"), "appmanifest_*.acf"))
            {
                string t = File.ReadAllText(acf);
                Match n = Regex.Match(t, "\"name\"\\s+\"([^\"]*)\""), d = Regex.Match(t, "\"installdir\"\\s+\"([^\"]*)\"");
                // A manifest missing either field adds nothing to the map.
                if (n.Success && d.Success) names[d.Groups[1].Value] = n.Groups[1].Value;
            }
            foreach (string dir in Directory.GetDirectories(Path.Combine(lib, "steamapps", "common")))
            {
                string name;
                // A folder with no manifest gets a null name, so add falls back to its folder
                // name.
                add(names.TryGetValue(Path.GetFileName(dir), out name) ? name : null, dir, "Steam");
            }
        }

        // The game's own exes, three folders deep at most, the biggest first. Launchers and "play..." stubs
        // only when nothing else is there (as Store.Heal tidies older scans).
        static List<string> Exes(string folder)
        {
            List<FileInfo> files = new List<FileInfo>();
            // Breadth-first walk over (folder, depth) pairs, starting from the game folder at
            // depth 0.
            Queue<Tuple<string, int>> q = new Queue<Tuple<string, int>>();
            q.Enqueue(Tuple.Create(folder, 0));
            while (q.Count > 0)
            {
                Tuple<string, int> d = q.Dequeue();
                // A folder that can't be listed is skipped silently and the walk goes on with the
                // rest of the queue.
                try
                {
                    files.AddRange(new DirectoryInfo(d.Item1).GetFiles("*.exe"));
                    // Subfolders are queued only from depths 0 to 2, so exes are read down to
                    // depth 3 and no deeper; folders matching SkipDir are never entered.
                    if (d.Item2 < 3)
                        foreach (string sub in Directory.GetDirectories(d.Item1))
                            if (!SkipDir.IsMatch(Path.GetFileName(sub))) q.Enqueue(Tuple.Create(sub, d.Item2 + 1));
                }
                catch { }
            }
            // Sorts by file size, largest first, converts to process names, filters out junk and
            // never-game names, removes case-insensitive duplicates and keeps four. This happens
            // before the launcher rule, so the result never holds more than four.
            List<string> names = files.OrderByDescending(f => f.Length).Select(f => SystemOps.Norm(f.Name))
                .Where(n => !IsJunk(n) && !NeverGame.Contains(n)).Distinct(StringComparer.OrdinalIgnoreCase).Take(4).ToList();
            // Drops names that contain "launcher" or start with "play". For example,
            // [GameLauncher, Game, PlayGame] leaves [Game], while a folder whose only exe is
            // Launcher still returns [Launcher].
            List<string> named = names.Where(e => e.IndexOf("launcher", StringComparison.OrdinalIgnoreCase) < 0
                && !e.StartsWith("play", StringComparison.OrdinalIgnoreCase)).ToList();
            return named.Count > 0 ? named : names;
        }
    }
}
