/*
 * Builds the support zips the app hands out: Create writes a report zip to the desktop for the
 * user to share, and BugZip returns a bug-report zip as bytes. Both fill their zip through Add,
 * which sends every text through Scrub, or through CleanText, which also drops tool lines; the
 * thread-static bugReport flag that BugZip sets for its own run picks between them. The readable
 * pc-report.txt comes from BuildReport, which runs BuildReportCore under the invariant culture
 * while pcCulture holds the PC's own culture for FixDecimalCommas. Create asks for the helper link
 * before it writes the zip and keeps it in LastLink for StarterMessage. Its last step, ScrubZip,
 * rewrites every entry that still names the Windows user.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

namespace BeastTuner
{
    // "Tell Claude my PC" - the support loop.
    public static class ClaudeReport
    {
        // What the report holds, in the words shown to the user.
        public const string Contents =
            "The report holds only what Claude needs to help with your tune:\n" +
            "  • your hardware, importable profile settings, logs and session reports\n" +
            "  • each game's graphics settings files and which mods / upscalers are installed\n" +
            "  • Windows gaming settings, VR settings (Virtual Desktop, SteamVR) and your\n" +
            "     games' NVIDIA driver settings (AMD: the card's game settings)\n" +
            "  • the names of your MSFS Community add-ons\n\n" +
            "No personal files or browsing data. Passwords, login tokens, e-mail " +
            "addresses and your Windows user name are removed - game settings files " +
            "can still hold other text you typed, so have a look before you share " +
            "the zip.\n\n" +
            "The zip stays on your PC - EveryRig™ doesn't send it anywhere; you choose " +
            "whether to give it to Claude.";

        // The helper link, if one could be made for the report just written -
        // null when not. Kept so the starter message can quote it.
        public static string LastLink;
        // Why it was null.
        public static string LastLinkWhy = string.Empty;

        // The report without a helper link.
        public static string Create(Engine e)
        {
            // Passing false means no link is requested, so pc-report.txt says the link was
            // declined and LastLink ends up null.
            return Create(e, false);
        }

        // Writes the report zip to the desktop and returns its path; with wantLink
        // a helper link is asked for first.
        public static string Create(Engine e, bool wantLink)
        {
            // The file name carries the time only down to the minute, so two reports made in the
            // same minute share one path.
            string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            string path = Path.Combine(desktop,
                "EveryRig-for-Claude-" + DateTime.Now.ToString("yyyyMMdd-HHmm") + ".zip");

            HwInfo hw = null;
            // A failed scan is swallowed and hw stays null; every later use of hw checks for null
            // and writes a short placeholder instead.
            try { hw = HardwareScan.Scan(e.Gpu); } catch { }

            // Replaces a report from the same minute.
            if (File.Exists(path)) File.Delete(path);

            // Before the zip is written, so pc-report.txt can say whether there is a link -
            // and only when the person asked for one.
            LastLink = null; LastLinkWhy = string.Empty;
            // Ends up holding one of three texts: declined, given to the user, or asked for but
            // not made along with the reason.
            string linkNote;
            // LastLink and LastLinkWhy are static and shared, so they are cleared above and are
            // only set again here. StarterMessage quotes whatever this run left in them.
            if (wantLink)
            {
                // Any exception from the link request leaves LastLink null and LastLinkWhy empty,
                // so the report still gets written without a link.
                try
                {
                    string why;
                    LastLink = Api.AssistLink(GetProfileDetails(e), GetReportHwObj(hw), out why);
                    LastLinkWhy = why ?? string.Empty;
                }
                catch { }
                // With no link and no reason given, the note ends in empty brackets.
                linkNote = LastLink == null ? "the user said yes, but none could be made (" + LastLinkWhy + ")" : "given to the user";
                try { e.Log(LastLink == null ? "Help from Claude: no helper link (" + LastLinkWhy + ")." : "Help from Claude: helper link given to the user."); } catch { }
            }
            else linkNote = "declined by the user";
            // ZipArchiveMode.Create writes entries one after another. The using block must close
            // before ScrubZip reopens the same file in Update mode.
            using (ZipArchive zip = ZipFile.Open(path, ZipArchiveMode.Create))
            {
                string rep;
                // A failed report build still leaves a pc-report.txt entry, holding only the
                // exception type name.
                try { rep = BuildReport(e, hw, false); }
                catch (Exception ex) { rep = "pc-report failed: " + ex.GetType().Name; }
                // Prepended after BuildReport has run, so the link line is not counted among the
                // report's own sections.
                rep = "Helper link: " + linkNote + "\r\n\r\n" + rep;   // right at the top
                Add(zip, "pc-report.txt", rep);

                // Every app switch the helper may change, in profiles.json's own shape -
                // an edited copy of this file comes back in to be applied.
                try { Add(zip, "profiles.json", BuildSettingsJson(e.Cfg)); }
                catch (Exception ex) { Add(zip, "profiles.json", "{}\r\n// could not write the settings: " + ex.GetType().Name); }

                // Logs.
                string exeDir = Store.LogDir;
                // For the events log, the last 400 lines go through HeldBackSummary, which drops
                // routine lines and clock values. The error log keeps its last 300 lines as they
                // are.
                AddLog(zip, Path.Combine(exeDir, "events.log"), "logs/events.log", 400, true);
                AddLog(zip, Path.Combine(exeDir, "app-errors.log"), "logs/app-errors.log", 300);
                // Picks the two newest CSV logs by write time and keeps up to 4000 of the last
                // lines of each.
                foreach (string csv in LatestFiles(exeDir, "beastlog-*.csv", 2))
                    AddLog(zip, csv, "logs/" + Path.GetFileName(csv), 4000);
                {
                    // Everything in this block sits in its own braces, with no condition on it.
                    string sessDir = Path.Combine(exeDir, "sessions");
                    if (Directory.Exists(sessDir))
                    {
                        // The two newest reports of each game, capped at 12 files in all (see
                        // LatestFiles), are copied in whole. AddRaw still applies its 1 MB limit.
                        foreach (string f in LatestFiles(sessDir, 2, 12))
                            AddRaw(zip, f, "logs/sessions/" + Path.GetFileName(f));
                        // The index lists every game with session reports, including those whose
                        // files did not fit in the 12.
                        try { Add(zip, "logs/sessions/index.txt", SessionIndex(sessDir)); } catch { }
                    }
                    // Each game's settings files, mods and add-ons.
                    try { GameConfigs.AddAll(zip, e); }
                    catch (Exception ex) { Add(zip, "games/index.txt", "Could not collect game settings: " + ex.GetType().Name); }
                    // When MapCache.Summary returns null, no entry is added. Any exception from it
                    // is ignored without a note in the zip.
                    try
                    {
                        // The summary is stored under the games folder next to the per-game
                        // settings.
                        string mapCache = MapCache.Summary();
                        if (mapCache != null) Add(zip, "games/map-enhancement-cache.txt", mapCache);
                    }
                    catch { }
                    // Windows-wide settings - the ones that aren't per game.
                    try { DeepScan.Add(zip, e, Add); }
                    catch (Exception ex) { Add(zip, "system-scan.txt", "System scan failed: " + ex.GetType().Name); }
                }
            }
            // The user name out of every file in the zip; a half-done zip doesn't stay behind.
            try { ScrubZip(path); }
            catch
            {
                // Without this, a zip that has been written but not scrubbed could be left on the
                // desktop with the user name still in it. The rethrow lets the caller report the
                // failure.
                if (File.Exists(path)) File.Delete(path);
                // A bare throw keeps the original exception and its stack trace.
                throw;
            }
            // The path is only returned after ScrubZip has succeeded.
            return path;
        }

        // The games with session reports, newest first, with their profile's exe names.
        static List<Dictionary<string, object>> GetProfileDetails(Engine e)
        {
            // Returns an empty list when there is no sessions folder or no config. The link
            // request is then made with no games.
            var details = new List<Dictionary<string, object>>();
            string sessDir = Path.Combine(Store.LogDir, "sessions");
            if (!Directory.Exists(sessDir) || e == null || e.Cfg == null) return details;

            // Session files are grouped by the game label taken from the file name. The groups are
            // ordered by their newest file, and only the 12 most recently played games are kept.
            foreach (string name in new DirectoryInfo(sessDir).GetFiles("*.txt")
                                          .Where(f => !f.Name.Equals("index.txt", StringComparison.OrdinalIgnoreCase))
                                          .GroupBy(f => SessionLabel(f.Name), StringComparer.OrdinalIgnoreCase)
                                          .OrderByDescending(g => g.Max(f => f.LastWriteTimeUtc))
                                          .Select(g => g.Key)
                                          .Take(12))
            {
                // The match goes through Key, so a label with underscores still finds a profile
                // whose name has spaces. The first matching profile wins.
                var p = e.Cfg.Profiles.FirstOrDefault(
                    i => i != null && Key(i.Name) == Key(name));
                // With no matching profile, the file label stands in for the name and the exe list
                // is empty. A matching profile sends at most six exe names.
                details.Add(new Dictionary<string, object> {
                    { "name", p == null ? name : p.Name },
                    { "exes", p == null || p.Exes == null ? new List<string>() : p.Exes.Take(6).ToList() }
                });
            }
            // The order is newest game first, the same order the grouping above produced.
            return details;
        }

        // Letters and digits only, lower case - "Cyberpunk_2077" and "Cyberpunk 2077" are the same game.
        private static string Key(string s)
        {
            // A null input gives an empty key, which matches any other name that has no letters or
            // digits.
            return new string((s ?? "").Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());
        }

        /// <summary>
        /// Sends only three hardware fields with the link request: GPU name, CPU name and VRAM. A
        /// null scan gives an empty object.
        /// </summary>
        static Dictionary<string, object> GetReportHwObj(HwInfo hw)
        {
            // The keys are lower case and all the values are strings.
            var hwObj = new Dictionary<string, object>();
            if (hw == null) return hwObj;
            hwObj["gpu"]  = hw.GpuName ?? "";
            hwObj["cpu"]  = hw.CpuName ?? "";
            // Rounded to a whole number, so 7.8 GB is sent as "8".
            hwObj["vram"] = hw.GpuVramGB.ToString("0");
            return hwObj;
        }

        /// <summary>
        /// Only reflects the most recent Create call, because it reads the shared LastLink. Before
        /// any report is made, or after one made without a link, the message has no link sentence.
        /// </summary>
        public static string StarterMessage()
        {
            // The link goes in only if there is one.
            string link = LastLink;
            // The message asks for edited settings as a downloadable profiles.json, which is the
            // file written by BuildSettingsJson.
            return "Here's my EveryRig report (attached zip)." +
                   (link == null ? "" : " First open my EveryRig helper link - it explains the report, my hardware and my games: " + link + ".") +
                   " Please go through my whole setup and give me a short, prioritised fix list: the free wins first (RAM speed / XMP / Resizable BAR, Windows settings, any driver problems), then what's holding my games back and the best stage and in-game / VR settings for each. If you change any EveryRig settings, give me the edited profiles.json as a file to download - EveryRig picks it up from my Downloads folder and asks me before applying it.";
        }

        // The user name out of a written zip: \Users\<name> becomes \Users\<user> in every file.
        internal static void ScrubZip(string path)
        {
            // Candidate names are the account name and the last folder of the user profile path.
            // These can differ, for example after the account was renamed.
            var roots = new List<string>();
            foreach (string r in new[] { Environment.UserName,
                Path.GetFileName((Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) ?? "").TrimEnd('\\', '/')) })
                if (!string.IsNullOrEmpty(r) && r.Length >= 2 && !roots.Contains(r, StringComparer.OrdinalIgnoreCase)) roots.Add(r);
            // With no usable name there is nothing to replace, and the zip is left as it is.
            if (roots.Count == 0) return;
            // Matches the Users folder with any run of slashes or backslashes, with or without a
            // drive letter. The name must be followed by a separator, a quote, whitespace or the
            // end of a line. With the name abc, "C:\Users\abc\Desktop" becomes
            // "C:\Users\<user>\Desktop", while "\Users\abcd" is left alone.
            string withUserFolder = @"([\\/]+Users[\\/]+)(?:" + string.Join("|", roots.Select(Regex.Escape).ToArray()) + @")(?=[\\/""'\s]|$)";
            // Multiline lets $ match at each line end, so a path at the end of a line is also
            // caught.
            var userFolder = new Regex(withUserFolder, RegexOptions.Multiline | RegexOptions.IgnoreCase);
            // Update mode lets entries be read, deleted and added back inside one open archive.
            using (var zip = ZipFile.Open(path, ZipArchiveMode.Update))
            {
                // The entries are copied to a list first, because deleting and adding entries
                // while enumerating the archive's live collection would throw.
                foreach (ZipArchiveEntry entry in zip.Entries.ToList())
                {
                    string text;
                    // Every entry is read as text, whatever it holds.
                    using (var s = new StreamReader(entry.Open())) text = s.ReadToEnd();
                    string scrubbed = userFolder.Replace(text, "$1<user>");
                    // Entries with no match are left untouched and are not rewritten.
                    if (scrubbed == text) continue;
                    // The name is taken before Delete, because the entry object cannot be used
                    // after it is deleted.
                    string name = entry.FullName;
                    // A ZipArchiveEntry cannot be rewritten in place with new content, so the old
                    // entry is removed and a new one with the same name is written.
                    entry.Delete();
                    // Going through Add means the scrubbed text is cleaned once more, by Scrub or
                    // CleanText according to bugReport.
                    Add(zip, name, scrubbed);
                }
            }
        }

        // The zip for a bug report: longer logs and full error texts, personal data still removed.
        public static byte[] BugZip(Engine e)
        {
            // The zip is built in memory and returned as bytes. Nothing is written to the desktop
            // and ScrubZip is not run, so each entry depends on Add's scrubbing alone.
            using (var ms = new MemoryStream())
            {
                // leaveOpen is true so the MemoryStream outlives the archive. Disposing the
                // archive writes the zip's central directory into the stream.
                using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
                {
                    // From here until the finally block, Add uses Scrub instead of CleanText and
                    // Why includes exception messages. The flag is thread-static, so other threads
                    // keep making the normal report.
                    bugReport = true;
                    // The finally clears the flag even when a step throws, so a later Create on
                    // this thread is not left in bug-report mode.
                    try
                    {
                        // The log limits are larger than in Create: 1500 event lines against 400,
                        // left unfiltered, and 400 error lines against 300.
                        string exeDir = Store.LogDir;
                        AddLog(zip, Path.Combine(exeDir, "events.log"), "logs/events.log", 1500);
                        AddLog(zip, Path.Combine(exeDir, "app-errors.log"), "logs/app-errors.log", 400);
                        // Only the newest self-test and feature-test files are included, one of
                        // each pattern.
                        foreach (string f in LatestFiles(exeDir, "selftest-*.txt", 1))
                            AddRaw(zip, f, "logs/" + Path.GetFileName(f));
                        foreach (string f in LatestFiles(exeDir, "featuretest-*.txt", 1))
                            AddRaw(zip, f, "logs/" + Path.GetFileName(f));
                        // AddRaw returns quietly when this file does not exist, so no entry is
                        // made for it.
                        AddRaw(zip, Path.Combine(exeDir, "ryzen-check.txt"), "logs/ryzen-check.txt");
                        {
                            // Unlike Create, this takes the two newest session reports across all
                            // games, not two per game.
                            string sessDir = Path.Combine(exeDir, "sessions");
                            if (Directory.Exists(sessDir))
                                foreach (string f in LatestFilteredFiles(sessDir, 2))
                                    AddRaw(zip, f, "logs/sessions/" + Path.GetFileName(f));
                            // The full settings file is copied raw here, where Create sends only
                            // the slimmed copy from BuildSettingsJson.
                            AddRaw(zip, Store.ConfigPath, "profiles.json");
                            string rep;
                            // Unlike Create, a failing hardware scan here fails the whole report
                            // build, and the catch below records the full exception text.
                            try { rep = BuildReport(e, HardwareScan.Scan(e.Gpu), true); }
                            catch (Exception ex) { rep = "pc-report failed: " + Why(ex); }
                            Add(zip, "pc-report.txt", rep);
                        }
                    }
                    finally { bugReport = false; }
                }
                // Called after the inner using has ended, so the bytes include the finished zip
                // directory.
                return ms.ToArray();
            }
        }

        // --- Helpers ---

        private static string SessionLabel(string f)
        {
            // "2026-07-21_0035_Cyberpunk_2077.txt" -> "Cyberpunk_2077"
            string n = Path.GetFileNameWithoutExtension(f);
            // Cuts the fixed-width prefix only when there are underscores at positions 10 and 15
            // and text after them. For the example above the label starts at index 16. Names
            // without that shape are used whole as the label.
            return n.Length > 16 && n[10] == '_' && n[15] == '_' ? n.Substring(16) : n;
        }

        // The newest `take` session reports of each game, up to `max` in all, newest first.
        private static string[] LatestFiles(string dir, int take, int max)
        {
            // Any file-system error gives an empty list, so a broken sessions folder only costs
            // the session files.
            try
            {
                var di = new DirectoryInfo(dir);
                // Sorting newest first before grouping matters: GroupBy keeps the source order
                // inside each group, so Take(take) picks each game's newest files.
                var files = di.GetFiles("*.txt")
                    .Where(f => !f.Name.Equals("index.txt", StringComparison.OrdinalIgnoreCase))   // the list of what's here, not a session itself
                    .OrderByDescending(f => f.LastWriteTimeUtc)
                    .ToList();
                // Each file gets its rank within its game. Sorting by that rank fills the cap
                // round by round: first every game's newest file, then every game's second newest.
                // Example with take 2 and max 4, game A with three files, B with one and C with
                // two: round one gives A1, B1 and C1, and round two's newer of A2 and C2 fills the
                // fourth slot. The result is then re-sorted by time.
                return files.GroupBy(f => SessionLabel(f.Name), StringComparer.OrdinalIgnoreCase)
                            .SelectMany(g => g.Take(take).Select((f, i) => new { f, i }))
                            .OrderBy(x => x.i).ThenByDescending(x => x.f.LastWriteTimeUtc)
                            .Take(max).Select(x => x.f)
                            .OrderByDescending(f => f.LastWriteTimeUtc)
                            .Select(f => f.FullName).ToArray();
            }
            catch { return new string[0]; }
        }

        /// <summary>
        /// Can throw if the folder cannot be read. Create catches that and leaves out the index.
        /// </summary>
        private static string SessionIndex(string dir)
        {
            var sb = new StringBuilder();
            // The limits stated here match the values Create passes to LatestFiles; change them
            // together.
            sb.AppendLine("Games and programs with session reports on this PC (newest first). " +
                          "The zip holds the newest 2 reports of each, up to 12 in all.");
            // Groups the same way as LatestFiles and GetProfileDetails, so the index, the copied
            // files and the link details name games alike.
            foreach (var g in new DirectoryInfo(dir).GetFiles("*.txt")
                                  .Where(f => !f.Name.Equals("index.txt", StringComparison.OrdinalIgnoreCase))
                                  .GroupBy(f => SessionLabel(f.Name), StringComparer.OrdinalIgnoreCase)
                                  .OrderByDescending(g => g.Max(f => f.LastWriteTimeUtc)))
                sb.AppendLine("- " + g.Key + ": " + g.Count() + " session report(s), newest " +
                              g.Max(f => f.LastWriteTime).ToString("yyyy-MM-dd HH:mm"));
            // The order uses UTC times while the printed time is local, so the shown time follows
            // the PC's clock setting.
            return sb.ToString();
        }

        // Newest files, up to n in all.
        private static string[] LatestFiles(string dir, string pattern, int n)
        {
            // Unlike the session overload, this takes the newest n across all matching files, with
            // no grouping.
            try
            {
                return new DirectoryInfo(dir).GetFiles(pattern)
                    .OrderByDescending(f => f.LastWriteTimeUtc).Take(n)
                    .Select(f => f.FullName).ToArray();
            }
            catch { return new string[0]; }
        }

        /// <summary>
        /// Newest n session reports regardless of game, skipping the index file. On any error it
        /// returns an empty array.
        /// </summary>
        private static string[] LatestFilteredFiles(string dir, int n)
        {
            try
            {
                return new DirectoryInfo(dir).GetFiles("*.txt")
                    .Where(f => !f.Name.Equals("index.txt", StringComparison.OrdinalIgnoreCase))
                    .OrderByDescending(f => f.LastWriteTimeUtc).Take(n)
                    .Select(f => f.FullName).ToArray();
            }
            catch { return new string[0]; }
        }

        /// <summary>
        /// The thread-static bugReport flag picks the cleaning: Scrub keeps tool lines for the bug
        /// report, while CleanText also drops them for the shared report. A null text becomes an
        /// empty entry.
        /// </summary>
        private static void Add(ZipArchive zip, string name, string text)
        {
            // CreateEntry does not check for duplicates, so adding the same name twice gives two
            // entries with that name.
            var entry = zip.CreateEntry(name);
            // UTF-8 without a byte-order mark, so the first line of every text starts with its
            // real first character.
            using (var w = new StreamWriter(entry.Open(), new UTF8Encoding(false)))
                w.Write(bugReport ? Scrub(text ?? "") : CleanText(text ?? ""));
        }

        // Skips files over 1 MB - a grown log shouldn't sink the support report.
        private static void AddRaw(ZipArchive zip, string path, string name)
        {
            // Never throws: a missing file is skipped without an entry, and a read error leaves a
            // placeholder entry naming the exception type.
            try
            {
                // The existence check comes first, so a missing file yields no entry at all rather
                // than a placeholder.
                if (!File.Exists(path)) return;
                // The limit is 1,048,576 bytes on disk; a file of exactly that size is still
                // included.
                if (new FileInfo(path).Length > 1024 * 1024)
                { Add(zip, name, "(not included: file exceeds the 1 MB support-report limit)"); return; }
                Add(zip, name, ReadText(path));
            }
            catch (Exception ex) { Add(zip, name, "(not included: " + ex.GetType().Name + ")"); }
        }

        // Decimal dot always, whatever the PC is set to: on a PC with decimal commas a comma
        // between two digits becomes a dot.
        internal static string FixDecimalCommas(string s)
        {
            // Inside BuildReport the thread's culture is invariant, so pcCulture must be checked
            // first. Otherwise CurrentCulture would always report a dot and nothing would be
            // replaced. Outside BuildReport pcCulture is null and the current culture is used.
            if ((pcCulture ?? System.Globalization.CultureInfo.CurrentCulture).NumberFormat.NumberDecimalSeparator != ",") return s;
            // A comma is replaced only with a digit on both sides: "12,5 W" becomes "12.5 W",
            // while "a, b" is left alone.
            return Regex.Replace(s, @"(?<=\d),(?=\d)", ".");
        }

        /// <summary>
        /// Keeps the last lastLines lines of a log file that may still be growing. With heldBack
        /// set, those lines are filtered further by HeldBackSummary using the same count.
        /// </summary>
        private static void AddLog(ZipArchive zip, string path, string name, int lastLines, bool heldBack = false)
        {
            try
            {
                // A missing log file is skipped with no entry.
                if (!File.Exists(path)) return;
                string text;
                // FileShare.ReadWrite: the live log is open for writing the whole time.
                using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                {
                    // Only the last 2 MB is read - only the last lines are kept anyway.
                    const long MaxTailBytes = 2 * 1024 * 1024;
                    // For a file over 2 MB only the tail is read, so memory stays bounded however
                    // large the log has grown.
                    bool cut = fs.Length > MaxTailBytes;
                    // The seek can land in the middle of a line, so the first line read may be
                    // partial.
                    if (cut) fs.Seek(-MaxTailBytes, SeekOrigin.End);
                    // Disposing the reader also closes the FileStream.
                    using (var r = new StreamReader(fs)) text = r.ReadToEnd();
                    // Splits on \n only, so any \r stays at the end of its line until the heldBack
                    // path normalises it.
                    var lines = text.Split('\n');
                    // The leading "..." marks that lines were cut, either by the byte limit or by
                    // the line count. Example: 500 lines with lastLines 400 gives "..." followed
                    // by the last 400 lines.
                    text = (cut || lines.Length > lastLines ? "...\n" : "") +
                           string.Join("\n", lines.Skip(Math.Max(0, lines.Length - lastLines)).ToArray());
                }
                // Line endings are normalised before splitting, so no \r is left in the lines
                // HeldBackSummary checks.
                if (heldBack) text = HeldBackSummary(text.Replace("\r\n", "\n").Split('\n'), lastLines);
                // Only entries whose name ends in .log get the decimal fix; the CSV logs are
                // stored with their commas.
                Add(zip, name, name.EndsWith(".log") ? FixDecimalCommas(text) : text);
            }
            catch (Exception ex) { Add(zip, name, "(not included: " + ex.GetType().Name + ")"); }
        }

        /// <summary>
        /// Reads the whole file. Callers such as AddRaw check the size first.
        /// </summary>
        private static string ReadText(string path)
        {
            // Sharing read, write and delete lets the file be read while the app or another
            // process still has it open for writing.
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (var r = new StreamReader(fs)) return r.ReadToEnd();
        }

        /// <summary>
        /// Isolates each report part: if the callback throws, one line with the reason is written
        /// instead and the rest of the report still gets built.
        /// </summary>
        private static void Section(StringBuilder sb, Func<string> f)
        {
            // The part's text is appended as it comes, so each callback supplies its own trailing
            // newline.
            try { sb.Append(f()); }
            catch (Exception ex) { sb.AppendLine("(could not read this part: " + Why(ex) + ")"); }
        }

        // Set while BugZip builds its zip: full error texts and log lines, with only personal data removed.
        [ThreadStatic]
        private static bool bugReport;

        // The PC's own culture while BuildReport runs under the invariant one, so FixDecimalCommas
        // still sees the decimal commas the log was written with.
        [ThreadStatic]
        private static System.Globalization.CultureInfo pcCulture;

        // The full message only in a bug report; the report for Claude gets the exception type alone.
        private static string Why(Exception ex)
        {
            // The shared report carries only the type name, because exception messages can hold
            // paths or other details.
            return bugReport ? ex.GetType().Name + ": " + ex.Message : ex.GetType().Name;
        }

        /// <summary>
        /// The detail flag picks between the bug-report form (true) and the shared form (false).
        /// </summary>
        private static string BuildReport(Engine e, HwInfo hw, bool detail)
        {
            // The report goes out in English, with periods for decimals, whatever the PC is set to.
            var prev = Thread.CurrentThread.CurrentCulture;
            // pcCulture is set before the culture is switched, so FixDecimalCommas, called while
            // the report is built, still knows the PC used decimal commas.
            try { pcCulture = prev; Thread.CurrentThread.CurrentCulture = System.Globalization.CultureInfo.InvariantCulture; return BuildReportCore(e, hw, detail); }
            finally { Thread.CurrentThread.CurrentCulture = prev; pcCulture = null; }
        }

        /// <summary>
        /// Builds the report as one text, section by section. Every part that reads state which may
        /// fail goes through Section.
        /// </summary>
        private static string BuildReportCore(Engine e, HwInfo hw, bool detail)
        {
            var sb = new StringBuilder();
            // The settings are read without a null check, so a missing config throws here. Both
            // callers catch that and write a failure line instead.
            var s = e.Cfg.Settings;
            // The version is shown in three parts, major.minor.build.
            sb.AppendLine("EveryRig™ " + typeof(ClaudeReport).Assembly.GetName().Version.ToString(3) +
                " - report made " + DateTime.Now.ToString("yyyy-MM-dd HH:mm"));
            // An empty notice adds no line.
            if (Brand.CopyNotice.Length > 0) sb.AppendLine(Brand.CopyNotice);
            sb.AppendLine();
            sb.AppendLine("Applying changes in EveryRig: it imports an edited profiles.json given to the user as a file to download");
            sb.AppendLine("(it picks it up from the Downloads folder, shows the changes and asks the user first), or an EVERYRIG-TUNE text block");
            sb.AppendLine("(game: / exe: / stage: / vr-stage: / fan-curve: / frame-cap: lines, then END) via tray icon > Import tune from Claude.");
            sb.AppendLine("It does not run scripts (PowerShell, batch) - the user should never need one.");
            sb.AppendLine("CPU fan curve: never suggest turning it off (it can't be switched off - it protects the CPU). For less noise give a");
            sb.AppendLine("gentler curve (Settings.CpuFanCurve, \"temp C:fan %\" points) that still reaches 100% by 90 C - EveryRig rejects any other.");
            sb.AppendLine();
            // The PC name appears only in the detailed form. The shared report starts with the
            // setup line alone.
            sb.AppendLine((detail ? "PC name: " + (s.PcName ?? "") + "   " : "") +
                "Setup: level " + s.TuneLevel + ", headset " + s.Headset + ", sims focus " + s.SimsFocus +
                ", wizard version " + s.SetupVersion);
            sb.AppendLine();
            sb.AppendLine("== Hardware ==");
            // The shared report drops the tool lines from the hardware summary, the same as
            // WithoutToolLines does.
            Section(sb, delegate { return hw == null ? "(hardware scan failed)\n" : (detail ? hw.Summary() : WithoutToolLines(hw.Summary())); });
            if (detail)
            {
                sb.AppendLine();
                sb.AppendLine("== GPU back end ==");
                // From here to the end of this block, the parts appear only in the bug report: GPU
                // and CPU back-end state, sensors, database and integrity status.
                Section(sb, delegate
                {
                    var gpu = e.Gpu;
                    if (gpu == null) return "no GPU back end\n";
                    // Power figures are formatted with no decimals. The invariant culture set by
                    // BuildReport keeps any number formatting here with dots.
                    return string.Format("{0} ok={1} vendor={2} driver={3} power {4:0}-{5:0} W default {6:0}; " +
                        "core offset {7}..{8}; mem offset {9}..{10}; clock cap {11}; volt {12} ({13}..{14} mV); fans {15}; error: {16}",
                        gpu.Name, gpu.Ok, gpu.Vendor, gpu.Driver, gpu.MinPowerW, gpu.MaxPowerW, gpu.DefaultPowerW,
                        gpu.CoreOffMin, gpu.CoreOffMax, gpu.MemOffMin, gpu.MemOffMax,
                        gpu.CanLockClocks, gpu.CanVolt, gpu.VoltOffMin, gpu.VoltOffMax,
                        gpu.FanCount, gpu.LastError) + "\n";
                });
                Section(sb, delegate
                {
                    // Three outcomes, checked in order: a connected tuning service with its
                    // applied preset, else a supported CPU with tuning on, stopped or off, else
                    // none with the reason.
                    return "CPU back end: " + (e.Xtu != null && e.Xtu.Ok ? "Intel XTU connected, applied preset '" + e.AppliedCpu + "'"
                        : RyzenTune.Supported ? "Ryzen SMU (" + RyzenTune.Gen + (RyzenTune.X3D ? " X3D" : "") +
                        "): tuning " + (RyzenTune.On ? "ON, applied '" + e.AppliedCpu + "' = " + RyzenTune.Describe(e.AppliedCpu) : RyzenTune.Failed ? "stopped this session (a check failed - see events.log)" : "off (Settings > Ryzen tuning (beta) not switched on)")
                        : "none (" + (e.Xtu == null ? "XTU not started" : e.Xtu.LastError) + ")") + "\n";
                });
                Section(sb, delegate
                {
                    // A null GPU back end, or one with no game settings text, adds nothing to the
                    // report.
                    string games = e.Gpu == null ? "" : e.Gpu.GameSettingsText();
                    return games.Length > 0 ? games + "\n" : "";
                });
                Section(sb, delegate
                {
                    return e.Board != null ? "LHM: " + e.Board.Status +
                        (e.Board.HasCpu ? "; CPU sensors " + e.Board.CpuSensorNames : "") + "\n" : "LHM: not loaded\n";
                });
                Section(sb, delegate { return BaseTune.DatabaseStatus(e.Active) + "\n" + Api.ConnectionStatus + "\n" + (BaseTune.CacheError.Length > 0 ? BaseTune.CacheError + "\n" : ""); });
                Section(sb, delegate { return "Integrity: " + Integrity.Status + (e.State.HardwareReviewPending ? "; hardware change - waiting for Setup" : "") + "\n"; });
            }
            // Bullet characters are swapped for hyphens so the list reads the same as the rest of
            // the plain-text report.
            Section(sb, delegate { return hw == null ? "" : Support.Check(hw).Text.Replace("•", "-") + "\n"; });
            sb.AppendLine();
            sb.AppendLine("== Worth fixing (outside the app) ==");
            Section(sb, delegate
            {
                var tips = new StringBuilder();
                // Each tip becomes one "- " line. With no scan the section is empty.
                if (hw != null) foreach (string t in hw.Tips()) tips.AppendLine("- " + t);
                return tips.ToString();
            });
            sb.AppendLine();
            sb.AppendLine("== PC check ==");
            Section(sb, delegate { return PcHealth.Text(PcHealth.Run(e)); });
            sb.AppendLine();
            sb.AppendLine("== App switches ==");
            Section(sb, delegate
            {
                // Lists the app's global switches, each with the state it depends on. Then it adds
                // one line for each profile that has a frame cap above zero.
                return "Measure frame rate " + (s.MeasureFps ? "on" : "off") +
                    " (PresentMon " + (PresentMonTool.Ready ? "ready" : "not downloaded yet") +
                    "), frame caps " + (s.FrameCapsOn ? "on" : "off") +
                    ", fast GPU on two-GPU PCs " + (s.ForceFastGpu ? "on" : "off") + " (two chips: " + (GpuPref.Hybrid ? "yes" : "no") + ")" +
                    ", quiet tune on battery " + (s.BatteryQuiet ? "on" : "off") +
                    " (battery: " + (Power.HasBattery ? "yes" : "no") + (Power.OnBattery ? ", running on battery now" : "") + ")" +
                    "\n" + string.Join("", e.Cfg.Profiles
                        .Where(p => p.FrameCapFps > 0)
                        .Select(p => "Frame cap " + p.Name + ": " + p.FrameCapFps + " fps\n").ToArray());
            });
            sb.AppendLine();
            sb.AppendLine("== Mods found (last session of each game) ==");
            Section(sb, delegate
            {
                var line = new StringBuilder();
                // Only profiles with a mod fingerprint are listed, and the measured figures are
                // added when a frame rate was recorded.
                foreach (var p in e.Cfg.Profiles.Where(p => !string.IsNullOrEmpty(p.ModPrint)))
                    line.AppendLine(p.Name + ": " + p.ModPrint + (p.ModFps > 0 ? string.Format(
                        "   (last measured: {0:0} fps avg, 1% low {1:0}, stage {2})", p.ModFps, p.ModLow, p.ModStage) : ""));
                // The fallback text claims the check timing, so it must be kept in line with
                // wherever the mod check runs.
                return line.Length > 0 ? line.ToString() : "none found (checked 20 s into each game)\n";
            });
            sb.AppendLine();
            if (detail)
            {
                sb.AppendLine("== What the app is set to do ==");
                // The app's planned actions are only explained in the bug report.
                Section(sb, delegate { return hw == null ? "" : Tuner.Explain(hw, e.Cfg, false); });
                sb.AppendLine();
            }
            sb.AppendLine("== Right now ==");
            Section(sb, delegate
            {
                var last = e.Last;
                // Before the first reading, or with no GPU reading, this section stays empty.
                if (last == null || last.Gpu == null) return "";
                // A negative CPU power is shown as "-", so an unread value does not appear as a
                // number.
                return string.Format("Profile {0}, stage {1}. GPU {2} C, {3:0} W, {4} MHz core, {5}% load. " +
                    "CPU {6:0} C, {7} W.", last.Profile, last.Stage, last.Gpu.TempC, last.Gpu.PowerW, last.Gpu.CoreMHz,
                    last.Gpu.UtilPct,
                    last.CpuTempC, last.CpuPowerW < 0 ? "-" : last.CpuPowerW.ToString("0")) + "\n";
            });
            sb.AppendLine();
            sb.AppendLine("== Recent log ==");
            Section(sb, delegate
            {
                // The list is copied under a lock on itself, so the report works on a fixed
                // snapshot while new lines keep arriving.
                List<string> all; lock (e.LogLines) all = e.LogLines.ToList();
                // The shared report gets the filtered summary of the last 80 kept lines. The bug
                // report gets the last 200 lines unfiltered.
                if (!detail) return HeldBackSummary(all, 80);
                var tail = new StringBuilder();
                foreach (string l in all.Skip(Math.Max(0, all.Count - 200))) tail.AppendLine(l);
                return tail.ToString();
            });
            // The shared report is cleaned here and cleaned again when Add writes it. The bug
            // report is scrubbed but keeps its tool lines.
            return detail ? Scrub(sb.ToString()) : CleanText(sb.ToString());
        }

        // Personal data out: the game settings scrub, user folders, login tokens and e-mail addresses.
        internal static string Scrub(string s)
        {
            // The game-settings scrub runs first, then user folders, login tokens and e-mail
            // addresses, each over the result of the step before.
            s = GameConfigs.Scrub(s ?? "");
            // Keeps the drive and Users part: "C:\Users\abc\Desktop" becomes
            // "C:\Users\<user>\Desktop".
            s = UserFolder.Replace(s, "$1<user>");
            // Only tokens of 12 or more characters that follow the word Bearer are replaced.
            s = SessionTokens.Replace(s, "Bearer (removed)");
            return EmailAddresses.Replace(s, "<email>");
        }

        // Scrubbed, and without the lines about the low-level tools the app works through.
        internal static string CleanText(string s)
        {
            // Scrubbing runs before the line filter, so dropped lines never hold anything that
            // needed scrubbing.
            s = Scrub(s);
            var sb = new StringBuilder();
            // Line endings are normalised first, so the same line matches whether the text came
            // with \r\n or \n.
            foreach (string line in s.Replace("\r\n", "\n").Split('\n'))
            {
                // The whole line is dropped, not just the matching word.
                if (LowLevelToolLines.IsMatch(line)) continue;
                sb.Append(line.Replace("Intel XTU", "Intel's tuning service")).Append("\r\n");
            }
            // Trailing blank lines are trimmed and exactly one line break is added back, so empty
            // input comes out as a single "\r\n".
            return sb.ToString().TrimEnd() + "\r\n";
        }

        // The hardware summary without its "tuning:" and "Tools:" lines.
        private static string WithoutToolLines(string s)
        {
            // Lines are matched after leading spaces are trimmed, so indented tool lines are also
            // removed. The prefixes are case-sensitive.
            return string.Join("\n", s.Replace("\r\n", "\n").Split('\n')
                .Where(l => !l.TrimStart().StartsWith("tuning:") && !l.TrimStart().StartsWith("Tools:")).ToArray());
        }

        // Lines about the low-level tools and services the app works through.
        static readonly Regex LowLevelToolLines = new Regex("PawnIO|LibreHardwareMonitor|\\bLHM\\b|xtu-controls|TempBackoff|DriverReset\\w*Backoff|svc-|\\b0x[0-9A-F]{2}: ",
            RegexOptions.IgnoreCase);
        // The user name in a path under a drive's Users folder.
        static readonly Regex UserFolder = new Regex(@"(?i)([a-z]:[\\/]+Users[\\/]+)[^\\/""'\s]+");
        // Login tokens.
        static readonly Regex SessionTokens = new Regex(@"(?i)\bBearer\s+[A-Za-z0-9._~+/\-=]{12,}");
        // E-mail addresses.
        static readonly Regex EmailAddresses = new Regex(@"(?i)\b[A-Z0-9._%+-]+@[A-Z0-9.-]+\.[A-Z]{2,}\b");

        // Routine tuning and settings lines, left out of the recent-log excerpt.
        static readonly Regex HeldBackLines = new Regex(@"GPU set for|CPU set|CPU preset|Core offset|database|motherboard fans|fan curve|BIOS curve|Motherboard fans|fan control|Game database|game database|database v\d|Ryzen check|Machine code|licensed to|License:|Settings saved|stage ->|VR hotkeys:|Setup scan|Scanning |candidate\(s\)|heat cap|power cap|capped",
            RegexOptions.IgnoreCase);

        // Clock and voltage values, cut out of the lines that are kept.
        static readonly Regex ClockValues = new Regex(@"\s*\b(core|memory|mem|memory clock)\s*[+-]?\d+(\.\d+)?\s*(MHz)?|[+-]?\d+(\.\d+)?\s*mV\b|\(memory clock[^)]*\)|(?<=Curve Optimizer)\s*[+-]?\d+|\s*\(read back as [^)]*\)",
            RegexOptions.IgnoreCase);

        // Clock, voltage, power and current figures, cut out of the preset descriptions the helper is sent.
        static readonly Regex StageFigures = new Regex(@"[+-]?\d+(\.\d+)?\s*(MHz|mV|W|A)\b");

        // The newest `recent` log lines, without blank, routine and tool lines and without clock and voltage values.
        internal static string HeldBackSummary(IEnumerable<string> lines, int recent)
        {
            // Blank lines, routine lines and tool lines are filtered out before counting, so
            // `recent` counts kept lines, not raw ones.
            var all = new List<string>();
            foreach (string l in lines)
            {
                if (string.IsNullOrWhiteSpace(l)) continue;
                if (HeldBackLines.IsMatch(l) || LowLevelToolLines.IsMatch(l)) continue;
                // Clock values are stripped from each line that survives the filters.
                string tidy = ClockValues.Replace(l, "");
                if (tidy.IndexOf("Overclock lowered and saved", StringComparison.OrdinalIgnoreCase) >= 0)
                    tidy = Regex.Replace(tidy, @"Overclock lowered and saved.*$", "Overclock lowered and saved for this game.");
                all.Add(tidy.Replace("Intel XTU", "Intel's tuning service"));
            }
            // With 100 kept lines and a recent of 80, the first 20 are skipped.
            var kept = all.Skip(Math.Max(0, all.Count - recent)).ToList();
            // The note appears only when lines were actually skipped. The decimal fix runs on the
            // finished text.
            return FixDecimalCommas((all.Count <= kept.Count ? "" : "(older lines left out - newest " + recent + " shown)\r\n") +
                string.Join("\r\n", kept.ToArray()) + "\r\n");
        }

        // The settings the helper may change, in profiles.json's own shape: per-game profiles,
        // the stages, the CPU presets (unless hidden) and the CPU fan curve.
        internal static string BuildSettingsJson(AppConfig cfg)
        {
            // When the CPU presets are hidden, they are left out of both the profiles and the root
            // object. The _about text then does not offer them for editing.
            bool hidden = HardwareScan.CpuPresetsHidden();
            // The built-in presets' descriptions, by name.
            var presets = AppConfig.DefaultCpuPresets()
                .ToDictionary(p => p.Name, p => p.Description, StringComparer.OrdinalIgnoreCase);

            var profiles = new List<object>();
            foreach (Profile p in cfg.Profiles)
            {
                // The desktop profile is matched by reference and never sent. Null entries are
                // skipped.
                if (p == null || ReferenceEquals(p, cfg.Desktop)) continue;
                var item = new Dictionary<string, object>();
                item["Name"] = p.Name;
                item["Exes"] = p.Exes ?? new List<string>();
                // Null strings and lists become empty values, and a null fan mode becomes "auto",
                // so the helper always sees every field.
                item["IsApp"] = p.IsApp;
                item["Stage"] = p.Stage ?? "";
                item["VrStage"] = p.VrStage ?? "";
                item["FrameCapFps"] = p.FrameCapFps;
                item["FanMode"] = p.FanMode ?? "auto";
                item["FanCurve"] = p.FanCurve ?? "";
                item["PowerLimitW"] = p.PowerLimitW;
                if (!hidden) item["CpuPreset"] = p.CpuPreset ?? "";
                item["Policy"] = p.Policy ?? "";
                profiles.Add(item);
            }
            // Stage names are kept. Figures are stripped from the descriptions, and the double
            // spaces left where a figure was are closed up.
            var pcStages = (cfg.Stages ?? new List<StagePreset>()).Where(s => s != null).Select(s =>
                (object)new Dictionary<string, object> {
                    { "Name", s.Name },
                    { "Description", StageFigures.Replace(s.Description ?? "", "").Replace("  ", " ").Trim() } })
                .ToList();
            // The root keys follow the file's own names, so an edited copy can be imported as it
            // comes back.
            var root = new Dictionary<string, object> {
                { "_about",
                    "Slim copy of EveryRig's settings for the helper. Edit Profiles[].Stage / VrStage / FrameCapFps / FanMode + FanCurve / PowerLimitW" + (hidden ? "" : " / CpuPreset") + " and Settings.CpuFanCurve, then give it back as a file to " +
                    "download (profiles-<anything>.json). Every other field is ignored on import." },
                { "Settings", new Dictionary<string, object> {
                    { "CpuFanCurve", cfg.Settings.CpuFanCurve ?? AppSettings.DefaultCpuFanCurve },
                    { "FrameCapsOn", cfg.Settings.FrameCapsOn }
                } },
                { "Stages", pcStages } };
            // A preset whose name matches a built-in preset, ignoring case, gets the built-in
            // description. Any other gets its own description with the figures stripped.
            if (!hidden)
                root["CpuPresets"] = (cfg.CpuPresets ?? new List<CpuPreset>()).Where(c => c != null).Select(c =>
                    (object)new Dictionary<string, object> {
                        { "Name", c.Name },
                        { "Description", presets.ContainsKey(c.Name ?? "") ? presets[c.Name]
                            : StageFigures.Replace(c.Description ?? "", "").Replace("  ", " ").Trim() } })
                    .ToList();
            // Profiles are added last, so they come after the settings, stages and presets in the
            // serialised object.
            root["Profiles"] = profiles;
            // The length limit is raised so that a large profile list does not make the serializer
            // throw.
            var opts = new JavaScriptSerializer { MaxJsonLength = 10000000 };
            string json = opts.Serialize(root);
            // The serializer writes one long line - indented, it is easier to read and edit.
            return PrettyJson(json);
        }

        // One property per line, two spaces per level - no newlines baked into the values themselves.
        private static string PrettyJson(string json)
        {
            // A single pass over the characters, with no JSON parsing. It relies on the input
            // being the serializer's compact output, which has no whitespace between tokens.
            var sb = new StringBuilder();
            int depth = 0;
            bool inString = false;
            for (int i = 0; i < json.Length; i++)
            {
                char c = json[i];
                // Inside a string a backslash is copied with the character it escapes, so an escaped
                // quote doesn't end the string and a quote after an escaped backslash does.
                if (c == '"') inString = !inString;
                // An escaped quote is copied along with its backslash and skipped, so it never
                // toggles inString. A closing quote toggles it off first and is then copied here,
                // because inString is checked after the toggle.
                if (inString) { sb.Append(c); if (c == '\\' && i + 1 < json.Length) sb.Append(json[++i]); continue; }
                // Every opening bracket starts a new, deeper-indented line. An empty list
                // therefore spans three lines, with an indented blank line inside.
                if (c == '{' || c == '[') sb.Append(c).Append("\r\n").Append(new string(' ', ++depth * 2));
                else if (c == '}' || c == ']') sb.Append("\r\n").Append(new string(' ', --depth * 2)).Append(c);
                else if (c == ',') sb.Append(c).Append("\r\n").Append(new string(' ', depth * 2));
                else if (c == ':') sb.Append(": ");
                else sb.Append(c);
            }
            // One final line break, so the file ends with a newline.
            return sb.ToString() + "\r\n";
        }

        /// <summary>
        /// The /select switch opens the containing folder with the file highlighted. The path is
        /// quoted so spaces in it do not split the argument.
        /// </summary>
        public static void ShowInExplorer(string file)
        {
            // Nothing to report if Explorer can't be started - the file is there either way.
            try { Process.Start("explorer.exe", "/select,\"" + file + "\""); } catch { }
        }

    }
}
