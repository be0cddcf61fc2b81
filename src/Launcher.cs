using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace BeastTuner
{
    // "How do I open this game?"  There is no single answer: a GoG run is a plain exe, a
    // DCS install is a registry path, a Steam game is an app id, a Microsoft Flight Sim is
    // a package -- so each is tried in turn.
    public static partial class Launcher
    {
        // The same game is spelt several ways -- the profile, Steam's own name, and the
        // folder it shipped in.  Compare with the noise left OUT, or none of them meet.
        private static string Norm(string s) { return Regex.Replace((s ?? "").ToLowerInvariant(), "[^a-z0-9]", ""); }

        // The Microsoft Store packages of the Flight Sim editions, by exe name.
        private static readonly Dictionary<string, string> PACKAGED = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "flightsimulator",     "Microsoft.FlightSimulator_8wekyb3d8bbwe" },
            { "flightsimulator2024", "Microsoft.Limitless_8wekyb3d8bbwe" },
        };

        /// <summary>
        /// Order matters: saved launch, then Steam, Store, DCS registry, then the noted folder; the
        /// first hit wins.
        /// </summary>
        public static string Resolve(Profile p, out string how)   // null = nothing found
        {
            how = "";
            if (p == null) return null;

            // URLs and shell: targets can't be checked on disk, so they are accepted as they
            // stand; a plain path must exist.
            if (!string.IsNullOrEmpty(p.Launch) && (p.Launch.Contains("://") || p.Launch.StartsWith("shell:", StringComparison.OrdinalIgnoreCase) || File.Exists(p.Launch)))
            {
                how = "saved"; return p.Launch;
            }

            // Exe names are normalised before matching, so the PACKAGED keys and "dcs" must be in
            // that form too.
            HashSet<string> names = new HashSet<string>(p.Exes.Select(SystemOps.Norm), StringComparer.OrdinalIgnoreCase);

            // Where a profile said where it was -- but ONLY where it was a path: a bare
            // "Steam" / "Epic Games Launcher" label is in Notes too.
            string noted = null;
            // Without Multiline, $ is the end of the whole text, so only a drive path ending the
            // notes counts, e.g. "Installed: D:\Games\X" gives "D:\Games\X".
            Match note = Regex.Match(p.Notes ?? "", @":\s*([A-Za-z]:\\.+)$");
            if (note.Success) noted = note.Groups[1].Value.Trim();

            // 1. Steam, if the game is in it.
            try
            {
                // Steam entries are read as app id, name and install folder.
                foreach (var g in SteamGames())
                {
                    // Trailing backslashes are trimmed, so "D:\X\" and "D:\X" match.
                    bool same = noted != null && string.Equals(g.Item3.TrimEnd('\\'), noted.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);
                    if (!same && Norm(g.Item2) == Norm(p.Name)) same = true;              // the game's own name
                    // Last resort per entry, because it walks the disk.
                    if (!same && Directory.Exists(g.Item3) && names.Count > 0 && GameExe(g.Item3, names) != null) same = true;
                    if (same) { how = "Steam"; return "steam://rungameid/" + g.Item1; }
                }
            }
            catch { }

            // 2. The Microsoft Store edition, where the package is known.
            string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            foreach (string n in names)
            {
                string pkg;
                if (PACKAGED.TryGetValue(n, out pkg) && Directory.Exists(Path.Combine(local, "Packages", pkg)))
                { how = "Microsoft Store"; return "shell:AppsFolder\\" + pkg + "!App"; }
            }

            // 3. DCS's own registry home -- covers the standalone and OpenBeta installers.
            if (names.Contains("dcs"))
            {
                foreach (string key in new[] { @"Software\Eagle Dynamics\DCS World", @"Software\Eagle Dynamics\DCS World OpenBeta" })
                {
                    try
                    {
                        // Only HKCU is read; a key or Path value that is missing skips to the next
                        // key.
                        using (RegistryKey k = Registry.CurrentUser.OpenSubKey(key))
                        {
                            string path = k != null ? k.GetValue("Path") as string : null;
                            if (string.IsNullOrEmpty(path)) continue;
                            foreach (string e in new[] { @"bin\DCS.exe", @"bin-mt\DCS.exe" })
                                if (File.Exists(Path.Combine(path, e))) { how = "DCS"; return Path.Combine(path, e); }
                        }
                    }
                    catch { }
                }
            }

            // 4. The folder the profile's notes point at.  Only the games' own executables
            //    count, not bundled uninstallers (unins000.exe).
            string folder = noted;
            // Only the named game exes match, so a folder holding nothing but an uninstaller gives
            // no result.
            if (folder != null && Directory.Exists(folder))
                                    {
                        string pick = GameExe(folder, names);
                        if (pick != null) { how = "game folder"; return pick; }  // our exe, not the uninstaller
                    }

            return null;
        }

        // The folder a profile's game is installed in -- running process > saved launch >
        // notes > Steam > DCS registry, run WITHOUT starting anything.  exe comes back too,
        // when found.  notRunning = skip the running-process check.
        public static string GameFolder(Profile p, out string exe) { return GameFolder(p, out exe, false); }
        /// <summary>
        /// Unlike Resolve, a running process comes first, because its real exe path beats any
        /// guess.
        /// </summary>
        public static string GameFolder(Profile p, out string exe, bool notRunning)
        {
            exe = null;
            if (p == null) return null;
            HashSet<string> names = new HashSet<string>(p.Exes.Select(SystemOps.Norm), StringComparer.OrdinalIgnoreCase);
            if (!notRunning)
              foreach (string nm in names)
              {
                Process[] all = Process.GetProcessesByName(nm);
                foreach (Process q in all)
                {
                    // The first process whose MainModule can be read wins; modules that can't be
                    // read, e.g. across bitness or rights, are skipped, and finally disposes each
                    // process, and on return the rest of the list too.
                    try { exe = q.MainModule.FileName; return Path.GetDirectoryName(exe); }
                    catch { }
                    finally { q.Dispose(); if (exe != null) foreach (Process r in all) r.Dispose(); }
                }
              }
            string folder = null;
            // Only an existing .exe counts here; URL or shell: launches give no folder.
            if (!string.IsNullOrEmpty(p.Launch) && File.Exists(p.Launch) && p.Launch.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            { exe = p.Launch; return Path.GetDirectoryName(p.Launch); }
            Match note = Regex.Match(p.Notes ?? "", @":\s*([A-Za-z]:\\.+)$");
            if (note.Success && Directory.Exists(note.Groups[1].Value.Trim()))
                folder = note.Groups[1].Value.Trim();
            if (folder == null)
            {
                try
                {
                    // No noted-path check here, because the notes have already been tried.
                    foreach (var g in SteamGames())
                        if (Norm(g.Item2) == Norm(p.Name)
                            || (Directory.Exists(g.Item3) && names.Count > 0 && GameExe(g.Item3, names) != null))
                            { folder = g.Item3; break; }
                }
                catch { }
            }
            if (folder == null && names.Contains("dcs"))
                foreach (string key in new[] { @"Software\Eagle Dynamics\DCS World", @"Software\Eagle Dynamics\DCS World OpenBeta" })
                {
                    try
                    {
                        using (RegistryKey k = Registry.CurrentUser.OpenSubKey(key))
                        {
                            string path = k != null ? k.GetValue("Path") as string : null;
                            if (!string.IsNullOrEmpty(path) && Directory.Exists(path)) { folder = path; break; }
                        }
                    }
                    catch { }
                }
            // exe stays null when the folder contains none of the named exes.
            if (folder != null && names.Count > 0) exe = GameExe(folder, names);  // like Resolve: the game's exe, not unins000.exe
            return folder;
        }

        // Like GameFolder, but WITHOUT walking Steam's libraries.  A caller that already
        // walked Steam hands the answer in; everyone else gets plain local reads.
        public static string GameFolderQuick(Profile p, List<Tuple<string, string, string>> steam)
        {
            if (p == null) return null;
            try
            {
                // Any exception ends in null, not a partial answer.
                if (!string.IsNullOrEmpty(p.Launch) && p.Launch.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) && File.Exists(p.Launch))
                    return Path.GetDirectoryName(p.Launch);
                Match note = Regex.Match(p.Notes ?? "", @":\s*([A-Za-z]:\\.+)$");
                if (note.Success && Directory.Exists(note.Groups[1].Value.Trim()))
                    return note.Groups[1].Value.Trim();
                if (steam != null)
                    foreach (var g in steam)
                        if (Norm(g.Item2) == Norm(p.Name)) return g.Item3;
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Never throws; a failed Steam read gives an empty list.
        /// </summary>
        public static List<Tuple<string, string, string>> SteamAppsList()
        {
            try { return SteamGames().ToList(); }
            catch { return new List<Tuple<string, string, string>>(); }
        }

        /// <summary>
        /// The root is depth 0 and folders down to depth 3 are searched; a directory that can't be
        /// read ends the whole search with null.
        /// </summary>
        private static string GameExe(string root, HashSet<string> names)
        {   // breadth-first; install roots are broad, so cap the depth
            try
            {
                Queue<Tuple<string, int>> q = new Queue<Tuple<string, int>>();
                q.Enqueue(Tuple.Create(root, 0));
                while (q.Count > 0)
                {
                    Tuple<string, int> d = q.Dequeue();
                    // File names are compared without the extension, case-insensitively, through
                    // the set's comparer.
                    foreach (string exe in Directory.GetFiles(d.Item1, "*.exe"))
                        if (names.Contains(Path.GetFileNameWithoutExtension(exe))) return exe;
                    if (d.Item2 >= 3) continue;
                    foreach (string sub in Directory.GetDirectories(d.Item1)) q.Enqueue(Tuple.Create(sub, d.Item2 + 1));
                }
            }
            catch { }
            return null;
        }

        // Start the game through Explorer, which opens a URL, a shell: app or an exe alike.
        public static bool Start(string target, out string error)
        {
            error = null;
            // The target is quoted so paths with spaces reach Explorer as one argument.
            try { Process.Start("explorer.exe", "\"" + target + "\""); return true; }
            catch (Exception e) { error = e.Message; return false; }
        }

        public static void OpenUrl(string url)
        {
            string error;
            if (Start(url, out error)) return;
            // Fallback through the shell when Explorer can't be started; any failure is dropped
            // silently.
            try { ProcessStartInfo i = new ProcessStartInfo(url); i.UseShellExecute = true; Process.Start(i); }
            catch { }
        }
    }
}
