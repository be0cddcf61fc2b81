using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace BeastTuner
{
    public class TuneEntry
    {
        public bool found { get; set; }
        public string title { get; set; }
        public string stage { get; set; }
        public string cpu { get; set; }
        public string vrstage { get; set; }
        public string policy { get; set; }
        public int dbv { get; set; }
        public long t { get; set; }
    }

    public class TuneCache
    {
        public int ServerDbv { get; set; }
        public int? ProtectionVersion { get; set; }
        public Dictionary<string, TuneEntry> Games { get; set; }
    }

    // Every game's "base tune": the tune for a game is fetched from the website tune
    // database (only name/exe stems are sent), cached locally and applied to the
    // profile. A game that isn't in the database gets the everyday stage.
    //
    // AUTO mode only (StageAuto): a manual pick is always respected. The tune always
    // lands on the PROFILE (Stage/CpuPreset/VrStage).
    //
    // GetBaseTune never touches the network; fetches run on a background thread and
    // are rate-limited per key.
    public static class BaseTune
    {
        private static readonly object _lock = new object();
        private static readonly Dictionary<string, Thread> _fetches = new Dictionary<string, Thread>();
        /// <summary>
        /// Fetch refuses a new request for the same key within 10 minutes of the last one, whether
        /// or not it succeeded.
        /// </summary>
        private static readonly Dictionary<string, DateTime> _lastFetch = new Dictionary<string, DateTime>(); // key -> when (10-minute kill-switch)
        /// <summary>
        /// Cleared once a fresh tune is cached or the hold gives up, so the next start begins a new
        /// 8-second window.
        /// </summary>
        private static readonly Dictionary<string, DateTime> _hold = new Dictionary<string, DateTime>();      // key -> when the hold at stock started
        public const int HoldSeconds = 8;            // max held back at stock waiting for the tune
        private const int IntervalMinutes = 60;

        private static readonly Queue<KeyValuePair<string, TuneEntry>> _fetched = new Queue<KeyValuePair<string, TuneEntry>>();
        private static readonly Queue<string> _notes = new Queue<string>();

        // ------------------------ website cache ------------------------
        // file tunes.dat is DPAPI-sealed JSON. What is unreadable => the file is preserved
        // (not overwritten with an empty one) and a reason is given.

        private static TuneCache _cache;
        /// <summary>
        /// Once set, Save never writes, so an unreadable file is not replaced by an empty cache for
        /// the rest of the run.
        /// </summary>
        private static bool _cachePreserved;       // cache is preserved
        /// <summary>
        /// Set when a readable file lacked ProtectionVersion 1; Load rewrites it once in the
        /// current format.
        /// </summary>
        private static bool _cacheNeedsSeal;       // was legacy
        private static string _cacheError = string.Empty;
        private static readonly byte[] CacheEntropy = { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
                                                        0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
                                                        0x00, 0x00, 0x00, 0x00 };

        private static string FilePath { get { return Path.Combine(Store.Dir, "tunes.dat"); } }

        // Base tunes exist only in editions with licensing.
        public static bool On { get { return Brand.Licensing; } }

        public static string CacheError
        {
            // Load runs first so a read failure is reported even before any other query.
            get { lock (_lock) { Load(); return _cacheError; } }
        }

        // Cache key of a profile: its normalised exe names (sorted) plus the letters and
        // digits of the profile name.
        public static string Key(Profile p)
        {
            var exes = p.Exes ?? new List<string>();
            string[] es = exes.Select(s => SystemOps.Norm(s).ToLowerInvariant())
                              .Where(s => s.Length > 0).OrderBy(s => s).ToArray();
            var sb = new StringBuilder();
            foreach (char c in p.Name ?? string.Empty)
                if (char.IsLetterOrDigit(c)) sb.Append(char.ToLowerInvariant(c));
            // Example: exes "Game.exe","Launcher.exe" and name "My Game!" give the form
            // "a,b|mygame", with stems sorted so exe order does not change the key.
            return string.Join(",", es) + "|" + sb;
        }

        // ---------- Queries (read only - no network, no actions) ----------
        private static TuneCache Load()
        {
            if (_cache != null) return _cache;
            try
            {
                if (File.Exists(FilePath))
                {
                    byte[] data = File.ReadAllBytes(FilePath);
                    byte[] plain;
                    try
                    {
                        // Files sealed per machine are still readable; the next Save reseals them
                        // per user.
                        plain = ProtectedData.Unprotect(data, CacheEntropy,
                            DataProtectionScope.CurrentUser);
                    }
                    catch (CryptographicException)
                    {
                        plain = ProtectedData.Unprotect(data, CacheEntropy,
                            DataProtectionScope.LocalMachine);
                    }
                    string json = Encoding.UTF8.GetString(plain);
                    _cache = new JavaScriptSerializer().Deserialize<TuneCache>(json);
                    if (_cache == null)
                        throw new InvalidDataException("The tune cache is empty.");
                    if (_cache.ProtectionVersion == null ||
                        _cache.ProtectionVersion.Value < 1)
                    {
                        _cache.ProtectionVersion = 1;
                        _cacheNeedsSeal = true;
                    }
                }
            }
            catch
            {
                // Any failure here, including bad JSON or an empty cache, leaves an empty
                // in-memory cache while the file on disk stays untouched.
                _cache = null;
                _cachePreserved = true;
                _cacheError = "Saved tune cache could not be read; the original file was preserved.";
            }
            if (_cache == null)
                _cache = new TuneCache { ProtectionVersion = 1 };
            if (_cache.Games == null) _cache.Games = new Dictionary<string, TuneEntry>();
            if (_cacheNeedsSeal && !_cachePreserved)
            {
                _cacheNeedsSeal = false;
                Save();
            }
            return _cache;
        }
        private static void Save()
        {
            if (_cachePreserved) return;
            try
            {
                _cache.ProtectionVersion = 1;
                byte[] plain = Encoding.UTF8.GetBytes(
                    new JavaScriptSerializer().Serialize(_cache));
                byte[] sealedData = ProtectedData.Protect(plain, CacheEntropy,
                    DataProtectionScope.CurrentUser);
                // Writing to a side file and then replacing means a failed write leaves the
                // previous cache whole.
                string next = FilePath + ".new";
                File.WriteAllBytes(next, sealedData);
                if (File.Exists(FilePath)) File.Replace(next, FilePath, null);
                else File.Move(next, FilePath);
                _cacheError = string.Empty;
            }
            catch
            {
                _cacheError = "Tune cache could not be saved; the previous file was preserved.";
            }
        }

        /// <summary>Learns the website's tune-database version out of a response; cached
        /// entries older than it are no longer fresh.</summary>
        public static void SeenDbv(int v)
        {
            if (v <= 0) return;
            lock (_lock)
            {
                var c = Load();
                // The version only ever rises, so an older response cannot make stale entries look
                // fresh again.
                if (v > c.ServerDbv) { c.ServerDbv = v; Save(); }
            }
        }

        public static TuneEntry Cached(Profile p)
        {
            if (p == null) return null;
            lock (_lock)
            {
                TuneEntry e;
                return Load().Games.TryGetValue(Key(p), out e) ? e : null;
            }
        }

        // Fresh = current database version, a valid stamp not in the future, and at most 60 days old.
        private static bool IsFresh(TuneEntry e)
        {
            lock (_lock)
            {
                if (e == null || e.dbv < Load().ServerDbv) return false;
                if (e.t <= 0) return false;
                // Stamps are UTC ticks from the fetch, so the 60-day limit is 60 * 864,000,000,000
                // ticks.
                long age = DateTime.UtcNow.Ticks - e.t;
                if (age < 0) return false;                              // clock retreat = not fresh
                if (age > TimeSpan.FromDays(60).Ticks) return false;
                return true;
            }
        }

        /// <summary>Marks a profile as waiting for its base tune (auto stage); a cached tune is
        /// applied at once, otherwise the default stage is set until the tune arrives.</summary>
        public static void MarkPending(AppConfig cfg, Profile p)
        {
            if (p == null) return;
            p.StageAuto = true;
            p.AutoStageDone = false;
            // Without licensing the profile never waits, since no fetch will run.
            if (!On) { p.BaseTunePending = false; return; }
            TuneEntry cached = Cached(p);
            if (cached != null) { Apply(cfg, p, cached, true); return; }
            p.BaseTunePending = true;
            // Games take the configured game default stage, unchecked here; apps take mild when
            // defined, else stock.
            p.Stage = !p.IsApp
                ? (cfg.GameDefaults != null && !string.IsNullOrEmpty(cfg.GameDefaults.Stage) ? cfg.GameDefaults.Stage : "mild")
                : (cfg.FindStage("mild") != null ? "mild" : "stock");
            p.CpuPreset = string.Empty;
        }

        private static bool Apply(AppConfig cfg, Profile p, TuneEntry e, bool expectPending)
        {
            // Fingerprint of every field this method may change; the return value reports whether
            // any of them differs.
            string fp = p.Stage + "|" + p.Policy + "|" + p.CpuPreset + "|" + p.VrStage + "|" + p.BaseTunePending;
            // A profile still waiting for its first tune may have its stage replaced even if the
            // auto stage was already settled.
            bool hold = expectPending || p.BaseTunePending;
            if (e.found)
            {
                p.Policy = !string.IsNullOrEmpty(e.policy) ? e.policy : "full";
                // Hands-off only takes effect when the config defines a hands-off stage.
                bool handsOff = p.Policy == "hands-off" && cfg.FindStage("hands-off") != null;
                // The website tune sets a stage only for AUTO profiles - manual is always respected.
                if (!string.Equals(p.Stage, "custom", StringComparison.OrdinalIgnoreCase) && p.StageAuto &&
                    (hold || !p.AutoStageDone || handsOff))
                {
                    string stage = handsOff ? "hands-off" : e.stage;
                    // An unknown or empty stage from the website falls back to mild, or stock if
                    // mild is missing.
                    if (string.IsNullOrEmpty(stage) || cfg.FindStage(stage) == null) stage = cfg.FindStage("mild") != null ? "mild" : "stock";
                    p.Stage = stage;
                    p.CpuPreset = !handsOff && !string.IsNullOrEmpty(e.cpu) && cfg.FindCpu(e.cpu) != null ? e.cpu : string.Empty;
                }
                // A hands-off policy with a valid stage pin always wins for the VR stage too.
                if ((!p.VrAutoDoneFlag || handsOff)
                    && (p.VrStageAuto || string.IsNullOrEmpty(p.VrStage)))
                {
                    string vrStage = handsOff
                        ? (!string.IsNullOrEmpty(e.vrstage) ? "hands-off" : string.Empty)
                        : (e.vrstage ?? string.Empty);
                    // A VR stage name the config does not define clears the VR stage instead of
                    // storing an unusable name.
                    if (vrStage.Length > 0 && cfg.FindStage(vrStage) == null) vrStage = string.Empty;
                    p.VrStage = vrStage;
                    p.VrStageAuto = true;
                }
            }
            else if (hold && p.StageAuto)
            {
                // Not in the database: games get the default game stage, apps the everyday stage.
                p.Stage = !p.IsApp
                    ? (cfg.GameDefaults != null && !string.IsNullOrEmpty(cfg.GameDefaults.Stage) &&
                       cfg.FindStage(cfg.GameDefaults.Stage) != null
                        ? cfg.GameDefaults.Stage
                        : (cfg.FindStage("mild") != null ? "mild" : "stock"))
                    : (cfg.FindStage("mild") != null ? "mild" : "stock");
                p.CpuPreset = string.Empty;
            }
            p.BaseTunePending = false;
            return fp != p.Stage + "|" + p.Policy + "|" + p.CpuPreset + "|" + p.VrStage + "|" + p.BaseTunePending;
        }

        // ---------- Background pull: ASK ONLY (read only API, data flows in) ----------
        private static void Fetch(Engine eng, Profile p)
        {
            string key = Key(p);
            lock (_lock)
            {
                // At most one request per key is in flight; a second call returns at once.
                if (_fetches.ContainsKey(key)) return;
                DateTime last;
                if (_lastFetch.TryGetValue(key, out last) && (DateTime.UtcNow - last).TotalMinutes < 10) return;
                _lastFetch[key] = DateTime.UtcNow;
            }
            string appName = p.Name;
            var exes = new List<string>(p.Exes ?? new List<string>());
            int dbv;
            lock (_lock) { dbv = Load().ServerDbv; }
            // Only the name, exe list and database version are captured, so the thread does not
            // read the profile while the UI edits it.
            var th = new Thread(delegate()
            {
                int code; string note;
                var reply = Api.Tune(appName, exes, dbv, out code, out note);
                TuneEntry received = null;
                if (reply != null)
                {
                    // Missing or null fields read as empty strings, and an unparsable dbv becomes
                    // 0.
                    Func<string, string> g = k => reply.ContainsKey(k) && reply[k] != null ? Convert.ToString(reply[k]) : string.Empty;
                    int replyDbv; int.TryParse(g("dbv"), out replyDbv);
                    var ent = new TuneEntry();
                    ent.found = g("found") == "True" || g("found") == "true";
                    ent.title = g("title");
                    ent.stage = g("stage");
                    ent.cpu = g("cpu"); ent.vrstage = g("vrstage");
                    ent.policy = g("policy");
                    ent.dbv = replyDbv; ent.t = DateTime.UtcNow.Ticks;
                    received = ent;
                }
                // Results go through queues under the lock and are applied by Pump on the UI
                // thread, never from this thread.
                lock (_lock)
                {
                    _fetches.Remove(key);
                    if (received != null) _fetched.Enqueue(new KeyValuePair<string, TuneEntry>(key, received));
                    else _notes.Enqueue("Couldn't get the tune for '" + appName + "' from " + "https://tellavan.org".Replace("https://", string.Empty) + " (" + note + ").");
                }
            });
            th.IsBackground = true;
            lock (_lock) _fetches[key] = th;
            th.Start();
        }

        // Main job (UI thread): store the received tunes in the cache and apply them to
        // the matching profiles.
        public static void Pump(Engine eng)
        {
            if (!On) return;
            var batch = new List<KeyValuePair<string, TuneEntry>>();
            var texts = new List<string>();
            lock (_lock)
            {
                while (_fetched.Count > 0) batch.Add(_fetched.Dequeue());
                while (_notes.Count > 0) texts.Add(_notes.Dequeue());
            }
            foreach (string n in texts) eng.Log(n);
            if (batch.Count == 0) return;
            bool changed = false, reapply = false;
            lock (_lock)
            {
                // All received tunes are stored and saved before any profile is touched, so cache
                // and profiles stay consistent.
                var cache = Load();
                foreach (var kv in batch)
                {
                    cache.Games[kv.Key] = kv.Value;
                    if (kv.Value.dbv > cache.ServerDbv) cache.ServerDbv = kv.Value.dbv;
                }
                Save();
            }
            foreach (var kv in batch)
            {
                foreach (Profile p in eng.Cfg.Profiles)
                {
                    // The desktop profile never takes a base tune even if its key matches.
                    if (p == null || p == eng.Cfg.Desktop || Key(p) != kv.Key) continue;
                    bool expectPending = p.BaseTunePending;
                    // Passing false lets Apply overwrite a settled auto stage only while the
                    // profile was still pending.
                    if (Apply(eng.Cfg, p, kv.Value, false))
                    {
                        changed = true;
                        eng.Log("Tune for '" + p.Name + "' received" + (!kv.Value.found ? " (not in the database yet - everyday stage)" : string.Empty) +
                            ": stage " + p.Stage + (!string.IsNullOrEmpty(p.VrStage) ? ", VR " + p.VrStage : string.Empty) + ".");
                        if (p == eng.Active && eng.IsGame) reapply = true;
                    }
                    else if (expectPending) changed = true;
                }
            }
            if (changed) { Store.SaveConfig(eng.Cfg); eng.RaiseProfileChanged(); }
            // Only the active game is re-applied so the new tune takes effect without a restart.
            if (reapply) eng.Apply(eng.Active, eng.Manual); // the active one is the game - re-apply it
        }

        // Returns true while the game should be held at stock waiting for its tune.
        public static bool Hold(Engine eng, Profile p)
        {
            if (!On || p == null || p == eng.Cfg.Desktop || License.Locked) return false;
            // Finished fetches are applied first, so a tune that just arrived ends the wait
            // immediately.
            Pump(eng);
            string key = Key(p);
            TuneEntry cached = Cached(p);
            if (cached != null && p.BaseTunePending)
            {
                // A cached tune is applied even when stale, so a stale tune beats waiting at stock
                // while a refresh runs.
                Apply(eng.Cfg, p, cached, false);
                Store.SaveConfig(eng.Cfg);
                eng.RaiseProfileChanged();
            }
            // fresh cached tune: no wait, no fetch.
            if (cached != null && IsFresh(cached))
            {
                lock (_lock) _hold.Remove(key);
                return false;
            }
            Fetch(eng, p);
            // A non-pending profile keeps its current tune and never waits while a stale entry
            // refreshes.
            if (!p.BaseTunePending) return false;
            bool inFlight;
            lock (_lock) inFlight = _fetches.ContainsKey(key);
            DateTime since;
            // The hold start is recorded on the first call and kept across calls, so the 8 seconds
            // run from the first wait.
            lock (_lock) { if (!_hold.TryGetValue(key, out since)) { since = DateTime.UtcNow; _hold[key] = since; } }
            // Once the request finishes without a result or 8 seconds pass, the game goes ahead
            // untuned.
            if (inFlight && (DateTime.UtcNow - since).TotalSeconds < HoldSeconds) return true;
            lock (_lock) _hold.Remove(key);
            eng.Log("'" + p.Name + "' runs at stock this time (its tune hasn't arrived from " + "https://tellavan.org".Replace("https://", string.Empty) + " yet) - it is fetched again at the next start.");
            return false;
        }

        public static string Status(Profile p)
        {
            if (p == null || !On) return string.Empty;
            if (p.BaseTunePending) return "tune comes at the first start";
            return string.Empty;
        }

        // Status text: database version and the selected profile's cached tune state.
        public static string DatabaseStatus(Profile p)
        {
            if (!On) return "Website tune database: unavailable in this edition";
            lock (_lock)
            {
                var c = Load();
                string db = c.ServerDbv > 0 ? "v" + c.ServerDbv : "not checked";
                string st = "no cached tune";
                if (p != null)
                {
                    TuneEntry e;
                    if (c.Games.TryGetValue(Key(p), out e) && e != null)
                    {
                        // A stale database version is reported before age, since either makes the
                        // entry not fresh.
                        if (e.dbv < c.ServerDbv) st = "cached v" + e.dbv + ", update pending";
                        else if (!IsFresh(e)) st = "cached v" + e.dbv + ", refresh on game start";
                        else st = !e.found ? "no match, using defaults" : "cached v" + e.dbv;
                    }
                    else st = p.BaseTunePending ? "waiting for first game start" : "not requested yet";
                }
                return "Tune database " + db + " | selected profile: " + st;
            }
        }
    }
}
