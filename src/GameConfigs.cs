using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace BeastTuner
{
    // Each game's settings files for the support report, the scrub they get first, and where a game's
    // real binary sits when the profile points at a launcher.
    public static class GameConfigs
    {
        // A key naming a secret: tokens, passwords, API / access / licence keys, cookies, credentials.
        const string SecretKey = @"[\w.\-]*(?:token|secret|passw(?:or)?d|pwd|cookie|credential|(?:api|access|private|auth|licen[cs]e|product|serial)[_\-]?key)[\w.\-]*";
        // A key naming the player: account, user and display names, e-mail, Steam id.
        const string PlayerKey = @"[\w.\-]*(?:user_?name|player_?name|nick_?name|display_?name|account_?(?:name|id)|e-?mail|steam_?id)[\w.\-]*";
        // "key": "value", key=value, key: value (ini, json, yaml, xml attributes); the value is quoted, or runs to a space, comma or bracket.
        const string Value = @"""?[ \t]*[=:][ \t]*)(""[^""\r\n]*""|'[^'\r\n]*'|[^\s,;}\]<]+)";
        static readonly Regex SecretPairs = new Regex(@"(?i)(""?\b" + SecretKey + Value);
        static readonly Regex SecretElements = new Regex(@"(?i)(<(" + SecretKey + @")>)[^<]*(?=</\2>)");
        // Signed web tokens (header.payload.signature) stand on their own, with no key before them.
        static readonly Regex WebTokens = new Regex(@"\beyJ[\w\-]{8,}\.[\w\-]{8,}\.[\w\-]{8,}");
        static readonly Regex PlayerPairs = new Regex(@"(?i)(""?\b" + PlayerKey + Value);
        static readonly Regex SteamIds = new Regex(@"\b7656119\d{10}\b");
        static readonly string[] SettingsPatterns = { "*.ini", "*.cfg", "*.conf", "*.opt", "*.json", "*.xml" };

        // Tokens, keys and passwords out of any settings text; the quotes around a value stay.
        public static string RedactSecrets(string text)
        {
            text = Blank(SecretPairs, text ?? "");
            text = SecretElements.Replace(text, "$1(removed)");
            return WebTokens.Replace(text, "(removed)");
        }

        // The game settings scrub: secrets, and the player's names and ids.
        public static string Scrub(string text)
        {
            text = Blank(PlayerPairs, RedactSecrets(text));
            return SteamIds.Replace(text, "(steam id)");
        }

        static string Blank(Regex pairs, string text)
        {
            return pairs.Replace(text, m =>
            {
                string v = m.Groups[2].Value;
                string quote = v.StartsWith("\"") || v.StartsWith("'") ? v.Substring(0, 1) : "";
                return m.Groups[1].Value + quote + "(removed)" + quote;
            });
        }

        // Unreal games start through a stub in the install root; the binary that loads the mods is
        // <Project>\Binaries\Win64\<Project>-Win64-Shipping.exe (WinGDK for Game Pass builds). Null when there is none,
        // or more than one and no profile exe names it.
        public static string RealExe(Profile p, string launcherExe)
        {
            if (string.IsNullOrEmpty(launcherExe)) return null;
            string root = Path.GetDirectoryName(launcherExe);
            if (string.IsNullOrEmpty(root) || !Directory.Exists(root)) return null;
            var found = new List<string>();
            foreach (string project in Directory.GetDirectories(root))
                foreach (string platform in new[] { "Win64", "WinGDK" })
                {
                    string bin = Path.Combine(project, "Binaries", platform);
                    if (Directory.Exists(bin)) found.AddRange(Directory.GetFiles(bin, "*-" + platform + "-Shipping.exe"));
                }
            // The profile's exe names may carry the one '*' wildcard ("FortniteClient-Win64-Shipping*").
            string named = found.FirstOrDefault(f => p.Exes.Any(x => Regex.IsMatch(Path.GetFileNameWithoutExtension(f),
                "^" + Regex.Escape(SystemOps.Norm(x)).Replace("\\*", ".*") + "$", RegexOptions.IgnoreCase)));
            return named ?? (found.Count == 1 ? found[0] : null);
        }

        // games/index.txt (each game's folder and mods) and games/<game>/<file> (its settings files), scrubbed.
        public static void AddAll(ZipArchive zip, Engine e)
        {
            var index = new StringBuilder();
            index.AppendLine("Each game in EveryRig: the folder it runs from, the mods found there and the settings files included (games/<game>/).");
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            int games = 0;
            foreach (Profile p in e.Cfg.Profiles)
            {
                if (p == e.Cfg.Desktop || p.IsApp || p.Exes == null || p.Exes.Count == 0) continue;
                // The same cap as the driver settings list in DeepScan.
                if (++games > 40) { index.AppendLine("(more games not listed)"); break; }
                index.AppendLine();
                index.AppendLine("== " + p.Name + " (" + string.Join(", ", p.Exes.ToArray()) + ") ==");
                ModScan scan = null;
                // notRunning: a hands-off game's process is never opened.
                try { scan = Mods.Scan(p, true); index.Append(scan.Text()); }
                catch (Exception ex) { index.AppendLine("(mod scan failed: " + ex.GetType().Name + ")"); }
                string dir = "games/" + Regex.Replace(p.Name ?? "game", @"[^\w\-\. ]", "_").Trim() + "/";
                int added = 0;
                foreach (string f in SettingsFiles(p, scan == null ? null : scan.Folder))
                {
                    // Two files of one name (say two Engine.ini): the newest goes in.
                    string name = dir + Path.GetFileName(f);
                    if (!names.Add(name)) continue;
                    string text;
                    try { text = DeepScan.ReadAll(f); }
                    catch (Exception ex) { text = "(not included: " + ex.GetType().Name + ")"; }
                    Write(zip, name, text);
                    index.AppendLine("  settings file " + name + " (from " + f + ")");
                    added++;
                }
                if (added == 0) index.AppendLine("  no settings files found");
            }
            Write(zip, "games/index.txt", index.ToString());
        }

        // Up to 8 small settings files, newest first: at the top of the game's folder, and anywhere in the
        // user folders named after the game or its exe (Documents\My Games\<game>, Saved Games\<game>,
        // AppData\Local\<game>\Saved\Config\... for Unreal games).
        static IEnumerable<string> SettingsFiles(Profile p, string folder)
        {
            Func<string, string> key = s => new string((s ?? "").Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());
            var keys = new HashSet<string>(p.Exes.Select(x => key(SystemOps.Norm(x))).Concat(new[] { key(p.Name) }).Where(k => k.Length >= 3));
            string docs = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            var roots = new List<string>();
            foreach (string parent in new[] { Path.Combine(docs, "My Games"), docs,
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Saved Games"),
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) })
                try { if (Directory.Exists(parent)) roots.AddRange(Directory.GetDirectories(parent).Where(d => keys.Contains(key(Path.GetFileName(d))))); }
                catch { }
            if (folder != null) roots.Insert(0, folder);
            // Files named like logins (token, account, key...) are left out, as in the system scan.
            return roots.Distinct(StringComparer.OrdinalIgnoreCase)
                        .SelectMany(r => DeepScan.SmallFiles(r, SettingsPatterns, r == folder ? 1 : int.MaxValue, 262144))
                        .Distinct(StringComparer.OrdinalIgnoreCase).OrderByDescending(File.GetLastWriteTimeUtc).Take(8).ToList();
        }

        // UTF-8 without a BOM, like the report's other entries, with the report's personal-data scrub.
        static void Write(ZipArchive zip, string name, string text)
        {
            using (var w = new StreamWriter(zip.CreateEntry(name).Open(), new UTF8Encoding(false)))
                w.Write(ClaudeReport.Scrub(text));
        }
    }
}
