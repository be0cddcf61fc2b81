using System;
using System.IO;
using System.Text;
using System.Management;
using System.Collections.Generic;
using System.Collections;
using System.Text.RegularExpressions;
using System.ServiceProcess;
using System.Drawing.Design;
using System.Windows.Forms;
using System.ComponentModel;
using System.IO.Compression;
using System.Reflection;
using System.Linq;
using System.Web.Script.Serialization;
using System.Security.Cryptography;

namespace BeastTuner
{
    // ---- game library: game name -> process file name(s) ------------------------------------------
    public class DbTitle
    {
        public DbTitle() { }
        public string name { get; set; }
        public List<string> exes { get; set; }
        public string kind { get; set; }     // game | video-editor | audio | render | streaming | vr*
        public string bound { get; set; }    // cpu | gpu | memory | both
        public string stage { get; set; }    // zero | starter | balance | overdrive (default per bound)
        public string policy { get; set; }   // full | hands-off (anti-cheat: leave clocks alone)
        public string ac { get; set; }       // anti-cheat on
        public string vr { get; set; }       // VR game (thermal-aware)
        public string api { get; set; }      // dx11 | dx12 | vk | gl
        public string up { get; set; }       // upscaler
        public string cpu { get; set; }      // "both" = hands off the whole CPU (weakest case)
        public string note { get; set; }
        public string conf { get; set; } // verified | generic-engine | heuristic
        public int steam { get; set; }
        public string vrstage { get; set; }     // VR base-point starter stage ("basepoint" = leave clocks alone)
        public string vrnote { get; set; }      // one line: what VR is doing on the card and why
        // Apps that aren't games (video editing, audio, 3D/render, encoding) get CPU-first, quieter handling.
        public bool IsProgram { get { return kind == "video-editor" || kind == "streaming" || kind == "audio" || kind == "render"; } }
    }

    public class DbFile
    {
        public DbFile() { }
        public int version { get; set; }
        public string date { get; set; }
        public List<DbTitle> titles { get; set; }
    }

    public static class GameDb
    {
        private static DbFile loaded;
        public static volatile bool Changed;
        // The library is ciphered INTO the EXE (embedded gamedb.bin = [16-byte IV][AES-256-CBC(PKCS7) of
        // gzip(json)]) so nobody can read the game list or the tune settings per game. The two key
        // halves below are stored XORed so neither constant is the real key on its own.
        private static readonly byte[] KeyHalfA = new byte[32];
        private static readonly byte[] KeyHalfB = new byte[32];
        public static int Version { get { var f = Load(); return f != null ? f.version : 0; } }
        public static string LocalFile { get { return Path.Combine(Store.Dir, "gamedb.json"); } }
        // Only accept a database that is newer than what we have, then drop the cache and reload.
        public static bool Install(byte[] data, string sha256, out string msg)
        {
            msg = "not used";
            if (data == null) return false;
            string got;
            try { using (var sha = SHA256.Create()) got = BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant(); }
            catch (Exception ex) { msg = ex.Message; return false; }
            // With an empty or null checksum this check is skipped. The hash is still computed
            // first, so a hashing failure stops the install.
            if (!string.IsNullOrEmpty(sha256) && got != sha256.ToLowerInvariant()) { msg = "download didn't match"; return false; }
            try
            {
                var ser = new JavaScriptSerializer { MaxJsonLength = 8 * 1024 * 1024 };
                var f = ser.Deserialize<DbFile>(new UTF8Encoding(false).GetString(data));
                // A single title with no name or no exe rejects the whole file rather than being
                // dropped on its own.
                if (f == null || f.titles == null || f.titles.Count == 0 || f.titles.Any(IsBadTitle)) { msg = "not a valid database"; return false; }
                // This compares against the loaded list's version: the embedded list's, or an earlier
                // download's where that is newer, so a download has to beat both.
                if (f.version <= Version) { msg = "not newer"; return false; }
                // Write through a temp name and swap.
                var dest = LocalFile;
                var tmp = dest + ".new";
                File.WriteAllBytes(tmp, data);
                // File.Move on this framework does not overwrite, so the old file has to go first.
                // A crash between the delete and the move leaves only the ".new" file.
                if (File.Exists(dest)) File.Delete(dest);
                File.Move(tmp, dest);
                // Clears the cache under the same lock that Load uses, so the next reader rebuilds
                // it instead of seeing a half-reset state.
                lock (LoadLock) { loaded = null; }
                // Volatile so that another thread watching for a changed library sees the flag
                // without taking a lock.
                Changed = true;
                msg = "version " + f.version + ", " + f.titles.Count + " titles";
                return true;
            }
            catch (Exception ex) { msg = ex.Message; return false; }
        }
        public static string Date { get { var f = Load(); return f != null && f.date != null ? f.date : string.Empty; } }
        private static readonly object LoadLock = new object();
        public static List<DbTitle> All { get { var f = Load(); return f != null && f.titles != null ? f.titles : new List<DbTitle>(); } }
        public static int Count { get { var f = Load(); return f != null && f.titles != null ? f.titles.Count : 0; } }

        // A title without a name or without any exe is not usable.
        private static bool IsBadTitle(DbTitle t) { return t == null || string.IsNullOrEmpty(t.name) || t.exes == null || t.exes.Count == 0; }
        public static readonly string[] GameCats    = { "Flight, space & driving sims", "VR", "Shooters & military", "Action, RPG & open world", "Strategy, building & survival", "Online, MMO & sports", "Other games" };
        public static readonly string[] ProgramCats = { "Video editing", "Audio & music", "3D, render & AI", "Streaming", "Other programs" };

        // Unpacks the embedded, ciphered database and returns its JSON text.
        private static string ReadEmbedded()
        {
            byte[] blob;
            using (var rs = typeof(GameDb).Assembly.GetManifestResourceStream("BeastTuner.gamedb.bin"))
            using (var buf = new MemoryStream()) { rs.CopyTo(buf); blob = buf.ToArray(); }
            var key = new byte[32];
            // The key is the XOR of the two halves, byte by byte, and exists only here.
            for (int i = 0; i < 32; i++) key[i] = (byte)(KeyHalfA[i] ^ KeyHalfB[i]);
            // The first 16 bytes of the resource are the IV. The ciphertext starts at byte 16.
            byte[] iv = new byte[16]; Array.Copy(blob, iv, 16);
            using (var aes = new AesCryptoServiceProvider { Key = key, IV = iv, Mode = CipherMode.CBC, Padding = PaddingMode.PKCS7 })
            using (var dec = aes.CreateDecryptor())
            using (var ms = new MemoryStream(blob, 16, blob.Length - 16))
            using (var cs = new CryptoStream(ms, dec, CryptoStreamMode.Read))
            using (var gz = new GZipStream(cs, CompressionMode.Decompress))
            using (var rd = new StreamReader(gz)) { return rd.ReadToEnd(); }
        }

        // The database ships INSIDE the EXE. Only a download that Install kept and that is newer than it is read from
        // disk: an old copy would otherwise sit around forever and the scan would look at it instead of at the embedded list.
        private static DbFile Load()
        {
            lock (LoadLock)
            {
            if (loaded != null) return loaded;
            DbFile def = null;
            try
            {
                def = new JavaScriptSerializer { MaxJsonLength = 8 * 1024 * 1024 }.Deserialize<DbFile>(ReadEmbedded());
            }
            catch { }
            DbFile local = null;
            try { if (File.Exists(LocalFile)) local = new JavaScriptSerializer { MaxJsonLength = 8 * 1024 * 1024 }.Deserialize<DbFile>(File.ReadAllText(LocalFile)); }
            catch { }
            bool newer = local != null && local.version > (def != null ? def.version : 0);
            if (newer) def = local;
            // The old on-disk copies, including whichever name was downloaded before. Remove them so an
            // old one cannot win later by accident; a newer download is kept.
            foreach (var name in new[] { "gamedb.json", "gamedb.json.new" })
                try { var p = Path.Combine(Store.Dir, name); if (File.Exists(p) && !(newer && p == LocalFile)) File.Delete(p); } catch { }
            loaded = def;
            // After this, loaded and loaded.titles are never null, which Find depends on.
            if (loaded == null) loaded = new DbFile { titles = new List<DbTitle>() };
            if (loaded.titles == null) loaded.titles = new List<DbTitle>();
            return loaded;
            }
        }

        // '*' is the only wildcard the exe lists use ("FortniteClient-Win64-Shipping*"). Everything else is matched whole-string,
        // because a plain "Contains" is how a game and some unrelated app that happens to share a word end up linked together.
        private static bool MatchesPattern(string pattern, string got)
        {
            var p = SystemOps.Norm(pattern); var a = SystemOps.Norm(got);
            if (p.IndexOf('*') < 0) return string.Equals(p, a, StringComparison.OrdinalIgnoreCase);
            // Turns a single '*' pattern into a whole-string regex, so "Fortnite*" matches
            // "FortniteClient.exe" but not "MyFortnite". Regex.Escape writes '*' as "\*", which is
            // why that pair is replaced.
            return Regex.IsMatch(a, "^" + Regex.Escape(p).Replace("\\*", ".*") + "$", RegexOptions.IgnoreCase);
        }

        // Is one of these titles running right now? Returns null when nothing matches; picks the title that name/launch points to when two do.
        public static DbTitle Find(IEnumerable<string> exes) { return Find(exes, null); }
        public static DbTitle Find(IEnumerable<string> exes, string hint)
        { bool sure; return Find(exes, hint, out sure); }

        // sure is false when nothing matched, or when several titles matched and the hint did not settle it;
        // the first hit is returned then, and the caller decides what to do with it.
        public static DbTitle Find(IEnumerable<string> exes, string hint, out bool sure)
        {
            // Set before any early return, so every exit path has assigned the out value.
            sure = false;
            var f = Load();
            if (exes == null) return null;
            // Empty exe names are dropped so that they cannot reach the pattern match.
            var running = exes.Where(e => !string.IsNullOrEmpty(e)).ToList();
            var hits = new List<DbTitle>();
            foreach (var t in f.titles)
                if (t.exes != null && t.exes.Any(x => running.Any(y => MatchesPattern(x, y)))) hits.Add(t);
            if (hits.Count == 0) return null;
            if (hits.Count == 1) { sure = true; return hits[0]; }

            // Several titles match: break the tie with the profile's own names/launch command.
            if (!string.IsNullOrEmpty(hint))
            {
                // Each part that Hint joined with '|' is tried in order: launch command, then the
                // scan note, then the display name. The first part that settles the tie is used.
                foreach (var raw in hint.Split('|'))
                {
                    var n = Squash(raw); if (n.Length == 0) continue;
                    DbTitle best = null; int bestLen = 0;
                    foreach (var t in hits)
                    {
                        var tn = Squash(t.name); if (tn.Length == 0) continue;
                        // Both sides are squashed, so "Half-Life 2" and "half life 2" compare
                        // equal.
                        if (tn == n) { sure = true; return t; }        // exact name: certain
                        // Of the names contained in the hint, the longest one wins. If both
                        // "Forza" and "Forza Horizon" are in "forzahorizon5", the second is picked
                        // because it is longer (12 letters against 5).
                        if (n.Contains(tn) && tn.Length > bestLen) { best = t; bestLen = tn.Length; }
                    }
                    if (best != null) { sure = true; return best; }
                }
            }
            // Several titles matched and no part of the hint picked one. The first title in
            // library order is returned with sure still false.
            return hits[0];                                    // unresolved: caller decides
        }

        private static string Squash(string s)
        {
            if (string.IsNullOrEmpty(s)) return string.Empty;
            var sb = new StringBuilder(s.Length);
            // Keeps only letters and digits, lowercased, so "Rocket League®" becomes
            // "rocketleague".
            foreach (var ch in s) if (char.IsLetterOrDigit(ch)) sb.Append(char.ToLowerInvariant(ch));
            return sb.ToString();
        }

        // Words a profile already carries that identify it better than its exe list: the launch
        // command, the scan's own note ("Added by Scan: Roku"), and the display name.
        public static string Hint(Profile p)
        {
            if (p == null) return null;
            var parts = new List<string>();
            if (!string.IsNullOrEmpty(p.Launch)) parts.Add(p.Launch);
            if (!string.IsNullOrEmpty(p.Notes))
            {
                // Only the first line of the notes is read. The text after the first ": " is
                // taken, and only when the line starts with one of the note prefixes the program
                // writes.
                var first = p.Notes.Split('\n')[0];
                int c = first.IndexOf(": ");
                if (c > 0 && (first.StartsWith("Added by Scan") || first.StartsWith("Game added by hand")
                              || first.StartsWith("Program (not a game) added by hand")))
                    parts.Add(first.Substring(c + 2));
            }
            if (!string.IsNullOrEmpty(p.Name)) parts.Add(p.Name);
            // The parts are joined with '|'. This is the separator Find splits on, so a '|' inside
            // a launch command splits it into more parts.
            return string.Join("|", parts.ToArray());
        }

        // The title that matches this profile, or null.
        public static DbTitle For(Profile p)
        { return p == null ? null : Find(p.Exes, Hint(p)); }

        // Copies the title's policy onto the profile; an anti-cheat title moves the stage to hands-off unless it is custom.
        public static DbTitle Apply(AppConfig c, Profile p, bool force)
        {
            var t = Find(p.Exes, Hint(p));
            if (t == null) return null;
            // The policy is copied even when the stage is left as it is. A title with no policy
            // counts as "full".
            p.Policy = t.policy ?? "full";
            // Moves to hands-off only when the profile's stage is automatic (or force is set), the
            // config defines a "hands-off" stage, and the stage is not "custom".
            if (t.policy == "hands-off" && (force || p.StageAuto) && c.FindStage("hands-off") != null && !string.Equals(p.Stage, "custom", StringComparison.OrdinalIgnoreCase))
            { p.Stage = "hands-off"; p.CpuPreset = string.Empty; p.BaseTunePending = false;
              // Outside force, the VR stage is reset only while it is still automatic or empty and
              // the VR automatic pass has not yet run. A VR stage the user chose is left alone.
              if (force || (!p.VrAutoDoneFlag && (p.VrStageAuto || string.IsNullOrEmpty(p.VrStage)))) { p.VrStage = string.Empty; p.VrStageAuto = true; } }
            return t;
        }

        /// <summary>
        /// This holds the same kind list as DbTitle.IsProgram. If one changes, the other has to
        /// change with it.
        /// </summary>
        public static bool IsProgram(DbTitle t) { if (t == null) return false; var k = t.kind ?? string.Empty; return k == "video-editor" || k == "render" || k == "audio" || k == "streaming"; }
        public static string Category(DbTitle t)
        {
            if (t == null) return "Other games";
            var k = t.kind ?? string.Empty;
            switch (k) { case "video-editor": return "Video editing"; case "audio": return "Audio & music"; case "render": return "3D, render & AI"; case "streaming": return "Streaming"; }
            // Checked after the program kinds and before the "-sim" rule, so a kind such as
            // "vr-sim" goes to VR and not to sims.
            if (k.StartsWith("vr")) return "VR";   // every vr* kind (vr, vr-sim, vr-intense, vr-physics, ...)
            // "military-sim" is excluded here so that it lands in "Shooters & military" in the
            // next rule.
            if (k == "racing" || k == "sim" || k == "hunting" || (k.EndsWith("-sim") && k != "military-sim")) return "Flight, space & driving sims";
            if (k == "shooter" || k == "military-sim" || k == "vehicle-combat") return "Shooters & military";
            if (k == "strategy" || k == "city-builder" || k == "colony" || k == "factory" || k == "survival" || k == "sandbox") return "Strategy, building & survival";
            if (k == "mmo" || k == "moba" || k == "sports" || k == "fighting" || k == "platform") return "Online, MMO & sports";
            // Any kind not listed, including an empty kind, falls into this category. "Other
            // games" comes only from a null title.
            return "Action, RPG & open world";
        }
    }

    public class FoundGame
    {
        public string Name;
        public string Folder;
        public string Source;          // Steam | Epic | GOG | Xbox | shortcut | profile | run (seen running)
        public List<string> Exes = new List<string>();
        public override string ToString() { return Name + "   (" + string.Join(", ", Exes.ToArray()) + ")   [" + Source + "]"; }
    }
}
