using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace BeastTuner
{
    // A copy of a game's mod files from its last good session, to put back when a game update removes or
    // replaces them. Kept beside the app in mod-backups\<game>\: snapshot.json lists the files as they
    // were in the game folder, files\ holds the copies.
    public static class ModRollback
    {
        public class Snap
        {
            public string Folder { get; set; }
            public string Taken { get; set; }
            public List<SnapFile> Files { get; set; }
            public string Declined { get; set; }   // the damage the user said No to
        }

        public class SnapFile
        {
            public string Path { get; set; }       // relative to Folder
            public long Size { get; set; }
            public long Time { get; set; }         // last write, UTC ticks
        }

        // What mods put beside the game's exe, besides the proxy DLLs: the files and folders Mods.ScanFolder recognises.
        static readonly string[] ModFiles = { "*.asi", "ReShade*.ini", "OptiScaler.ini", "nvngx.ini",
            "dlssg_to_fsr3*.dll", "nvngx_dlssnr.dll", "PDPerfPlugin.dll", "PureDark.ini", "SpecialK*", "*.addon*", "enbseries.ini",
            "enblocal.ini", "dxvk.conf", "ScriptHookV.dll", "LuminaXP.*", "doorstop_config.ini" };
        static readonly string[] ModFolders = { "reshade-shaders", "BepInEx", "MelonLoader", "OptiShadeData", "LuminaXP", "enbseries" };
        // Mod files are DLLs, configs and shaders; anything bigger is left out of the copy.
        const long MaxFile = 64L * 1024 * 1024;
        // The user's own settings: put back when missing, never overwritten, and a change is no damage.
        static readonly string[] SettingsExts = { ".ini", ".cfg", ".conf", ".json", ".toml", ".txt", ".xml" };

        static string Home(Profile p) { return Path.Combine(Store.Dir, "mod-backups", Regex.Replace(p.Name ?? "game", @"[^\w\-\. ]", "_")); }
        static string ManifestPath(Profile p) { return Path.Combine(Home(p), "snapshot.json"); }

        static Snap Load(Profile p)
        {
            try
            {
                Snap s = File.Exists(ManifestPath(p)) ? new JavaScriptSerializer().Deserialize<Snap>(File.ReadAllText(ManifestPath(p))) : null;
                return s != null && s.Folder != null && s.Files != null ? s : null;
            }
            catch { return null; }
        }

        static void Save(Profile p, Snap s)
        {
            Directory.CreateDirectory(Home(p));
            File.WriteAllText(ManifestPath(p), Store.Pretty(new JavaScriptSerializer().Serialize(s)));
        }

        static bool SameFolder(string a, string b)
        {
            return a != null && b != null && string.Equals(a.TrimEnd('\\', '/'), b.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase);
        }

        // Within 2 s: a time put back may lose its last digits (FAT keeps 2 s, Mono whole microseconds).
        static bool Unchanged(FileInfo now, SnapFile f) { return now.Length == f.Size && Math.Abs(now.LastWriteTimeUtc.Ticks - f.Time) < 2 * TimeSpan.TicksPerSecond; }

        static bool IsSettings(string path) { return SettingsExts.Contains(Path.GetExtension(path).ToLowerInvariant()); }

        static List<string> ModFilesIn(string folder)
        {
            var found = new List<string>();
            foreach (string dll in Mods.ProxyDlls)
            {
                string f = Path.Combine(folder, dll);
                // Microsoft's own copies belong to the game, judged as Mods.ScanFolder judges them.
                string info = File.Exists(f) ? Mods.VersionText(f) : null;
                if (info != null && (!info.Contains("microsoft") || info.Contains("dxvk"))) found.Add(f);
            }
            foreach (string pattern in ModFiles) found.AddRange(Directory.GetFiles(folder, pattern));
            // ASI plugins also load from scripts\, as Mods.ScanFolder counts them.
            if (Directory.Exists(Path.Combine(folder, "scripts"))) found.AddRange(Directory.GetFiles(Path.Combine(folder, "scripts"), "*.asi"));
            foreach (string sub in ModFolders)
                if (Directory.Exists(Path.Combine(folder, sub))) found.AddRange(Directory.GetFiles(Path.Combine(folder, sub), "*", SearchOption.AllDirectories));
            return found.Distinct(StringComparer.OrdinalIgnoreCase).Where(f => new FileInfo(f).Length <= MaxFile).ToList();
        }

        // After a good session: the game's mod files as they are now become the copy to go back to.
        public static void Snapshot(Profile p, ModScan scan, Action<string> log)
        {
            if (scan == null || scan.Folder == null) return;
            Snap old = Load(p);
            var s = new Snap { Folder = scan.Folder, Taken = DateTime.Now.ToString("yyyy-MM-dd HH:mm"), Files = new List<SnapFile>() };
            foreach (string f in ModFilesIn(scan.Folder))
            {
                var i = new FileInfo(f);
                s.Files.Add(new SnapFile { Path = f.Substring(scan.Folder.Length).TrimStart('\\', '/'), Size = i.Length, Time = i.LastWriteTimeUtc.Ticks });
            }
            string store = Path.Combine(Home(p), "files");
            int copied = 0;
            foreach (SnapFile f in s.Files)
            {
                // A file unchanged since the last copy is not copied again.
                string copy = Path.Combine(store, f.Path);
                SnapFile was = old == null ? null : old.Files.FirstOrDefault(o => o.Path == f.Path);
                if (was != null && was.Size == f.Size && was.Time == f.Time && File.Exists(copy)) continue;
                Directory.CreateDirectory(Path.GetDirectoryName(copy));
                File.Copy(Path.Combine(scan.Folder, f.Path), copy, true);
                copied++;
            }
            // Copies of files that are no longer in the game go too.
            var keep = new HashSet<string>(s.Files.Select(f => Path.Combine(store, f.Path)), StringComparer.OrdinalIgnoreCase);
            if (Directory.Exists(store))
                foreach (string c in Directory.GetFiles(store, "*", SearchOption.AllDirectories))
                    if (!keep.Contains(c)) File.Delete(c);
            Save(p, s);
            if (copied > 0) log("Mod backup: " + p.Name + " - " + s.Files.Count + " mod file(s) kept to roll back to (" + copied + " copied now).");
        }

        // Null when the game's mod files are as they were after the last good session (or the user already
        // said No to this state); else which ones are missing or replaced.
        public static string Broken(Profile p, ModScan scan)
        {
            Snap s = Load(p);
            if (s == null || scan == null || !SameFolder(s.Folder, scan.Folder)) return null;
            string damage = Damage(s);
            return damage.Length == 0 || damage == s.Declined ? null : damage;
        }

        // Named by their top-level file or folder, so a removed shader folder is one name, not hundreds.
        static string Damage(Snap s)
        {
            var missing = new List<string>();
            var replaced = new List<string>();
            foreach (SnapFile f in s.Files)
            {
                var now = new FileInfo(Path.Combine(s.Folder, f.Path));
                string top = f.Path.Split('\\', '/')[0];
                if (!now.Exists) { if (!missing.Contains(top)) missing.Add(top); }
                else if (!IsSettings(f.Path) && !Unchanged(now, f) && !replaced.Contains(top)) replaced.Add(top);
            }
            var lines = new List<string>();
            if (missing.Count > 0) lines.Add("Missing: " + string.Join(", ", missing.ToArray()));
            if (replaced.Count > 0) lines.Add("Replaced: " + string.Join(", ", replaced.ToArray()));
            return string.Join("\n", lines.ToArray());
        }

        // Puts the copied files back; what they replace is moved aside into mod-backups\<game>\replaced-<time>.
        public static string Restore(Profile p, Action<string> log)
        {
            Snap s = Load(p);
            if (s == null) return "No copy of " + p.Name + "'s mods is kept - nothing was changed.";
            string store = Path.Combine(Home(p), "files");
            string aside = Path.Combine(Home(p), "replaced-" + DateTime.Now.ToString("yyyyMMdd-HHmmss"));
            int put = 0, moved = 0, failed = 0;
            foreach (SnapFile f in s.Files)
            {
                string target = Path.Combine(s.Folder, f.Path);
                var now = new FileInfo(target);
                if (now.Exists && (IsSettings(f.Path) || Unchanged(now, f))) continue;
                try
                {
                    if (now.Exists)
                    {
                        string away = Path.Combine(aside, f.Path);
                        Directory.CreateDirectory(Path.GetDirectoryName(away));
                        File.Move(target, away);
                        moved++;
                    }
                    else Directory.CreateDirectory(Path.GetDirectoryName(target));
                    File.Copy(Path.Combine(store, f.Path), target);
                    // The file's own time goes back too, so the next check sees it as the one copied.
                    File.SetLastWriteTimeUtc(target, new DateTime(f.Time, DateTimeKind.Utc));
                    put++;
                }
                catch (Exception ex)
                {
                    failed++;
                    log("Mod rollback: " + f.Path + " - " + ex.Message);
                }
            }
            s.Declined = null;
            Save(p, s);
            string text = "Put back " + put + " mod file(s) in " + p.Name + " from the copy of " + s.Taken + "."
                + (moved > 0 ? " The " + moved + " file(s) they replaced are in " + aside + "." : "")
                + (failed > 0 ? " " + failed + " could not be put back (in use or no access - see the log)." : "");
            log(text);
            return text;
        }

        // The user said No: this state is not offered again (a later good session makes it the new copy).
        public static void Decline(Profile p, ModScan scan)
        {
            Snap s = Load(p);
            if (s == null || scan == null || !SameFolder(s.Folder, scan.Folder)) return;
            s.Declined = Damage(s);
            Save(p, s);
        }
    }
}
