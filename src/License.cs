/*
 * Decides whether Pro features are available on this PC, either from a signed license code saved
 * to disk or from a trial period whose start is kept in several places. Init loads the trial start
 * and the saved code, then starts a background thread that renews codes near expiry, moves codes
 * to a new machine code, retries expired keys and pulls the trial start earlier from the server.
 * Codes arrive through Enter, the buy flow's claim polling, or renewal, and all of them pass
 * through Install. Install verifies the code with Parse, saves it, sets current and raises
 * Changed. Parse checks the signature, tier, machine list and expiry against MachineCode or
 * OldMachineCode.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using Microsoft.Win32;

namespace BeastTuner {

    public static class License {
        public const int TrialDays = 14;
        public const int FreeGames = 3;
        public const int MaxPcs = 2;

        private const string RegKey = "HKEY_CURRENT_USER\\Software\\EveryRig";
        private const string CryptographyKey = "HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Cryptography";
        /// <summary>
        /// 30 days, added only for keyed licenses (non-empty Id), because those can still be
        /// renewed online after Exp.
        /// </summary>
        private const long GraceSeconds = 2592000L;
        /// <summary>
        /// 20 days: once a keyed license's Exp is closer than this, RenewOnce asks the server for a
        /// fresh code.
        /// </summary>
        private const long RenewWindowSeconds = 1728000L;
        /// <summary>
        /// Exactly 32 lowercase hex digits, the form NewNonce produces; any other value read back
        /// from the buy flag is discarded.
        /// </summary>
        private const string NoncePattern = "^[0-9a-f]{32}$";

        /// <summary>
        /// The verified license or null. Install, Remove and RenewOnce replace it as a whole, and
        /// both the UI and the worker thread read it.
        /// </summary>
        private static volatile LicenseInfo current;
        /// <summary>
        /// Id of a saved keyed license that failed only because it expired. While current is null,
        /// RenewOnce keeps trying to activate it, and Install or Remove clears it.
        /// </summary>
        private static volatile string pendingRenewId;
        /// <summary>
        /// Last Locked value seen by Init or CheckExpiry, so Changed fires only when the value
        /// flips.
        /// </summary>
        private static bool wasLocked;
        private static LicenseInfo pendingRenewInfo;
        private static System.Windows.Forms.Timer buyTimer;
        private static DateTime buyPollUntil;
        private static bool claimBusy;
        private static string publicKeyXml;
        private static string machineCode;
        private static string oldMachineCode;

        private static readonly object trialLock = new object();
        /// <summary>
        /// MaxValue means no trial start is loaded yet, which makes TrialDaysLeft 0. Access goes
        /// through trialStart under trialLock because the worker thread also writes it.
        /// </summary>
        private static DateTime trialStartValue = DateTime.MaxValue;
        public static string LastError = string.Empty;
        private static volatile string buyNonce = string.Empty;
        private static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        private static DateTime trialStart {
            get { lock (trialLock) { return trialStartValue; } }
            set { lock (trialLock) { trialStartValue = value; } }
        }

        public static event Action Changed;
        public static event Action Purchased;

        /// <summary>
        /// True when licensing is off for this brand, when a valid license is loaded, or when trial
        /// days remain.
        /// </summary>
        public static bool Pro {
            get { return !Brand.Licensing || Licensed || TrialDaysLeft > 0; }
        }

        public static bool Licensed {
            get { return IsValid(current); }
        }

        /// <summary>
        /// Exp 0 never expires. For other values, a keyed license gets the grace period added: with
        /// Exp=1000 and Id "EVRG-…", the license is valid while Now &lt; 2593000; with an empty Id,
        /// only while Now &lt; 1000.
        /// </summary>
        private static bool IsValid(LicenseInfo info) {
            return info != null && (info.Exp == 0L || Now < info.Exp + (info.Id.Length > 0 ? GraceSeconds : 0L));
        }

        public static bool Locked {
            get { return Brand.Licensing && !Licensed && !(TrialDaysLeft > 0); }
        }

        /// <summary>
        /// The trial and the grace period run out by the clock alone, with no event, so a periodic
        /// call here is what turns that edge into a Changed event.
        /// </summary>
        public static void CheckExpiry() {
            bool locked = Locked;
            if (locked != wasLocked) {
                wasLocked = locked;
                RaiseChanged();
            }
        }

        public static LicenseInfo Current {
            get { return current; }
        }

        public static int TrialDaysLeft {
            get {
                if (!Brand.Licensing || trialStart == DateTime.MaxValue) return 0;
                // A trial started 13.2 days ago gives left 0.8, which Ceiling turns into 1; at
                // 14.0 days or more the result is 0.
                double left = TrialDays - (DateTime.UtcNow - trialStart).TotalDays;
                return left > 0d ? (int)Math.Ceiling(left) : 0;
            }
        }

        public static string Status {
            get {
                if (!Brand.Licensing) return string.Empty;
                LicenseInfo info = current;
                if (IsValid(info)) {
                    // The "until" date is shown only for unkeyed licenses, because keyed ones are
                    // renewed in the background.
                    return "Pro" + (info.Tier == "beta" ? " (beta)" : string.Empty)
                        + (info.Name.Length > 0 ? " - licensed to " + info.Name : string.Empty)
                        + (info.Exp > 0L && info.Id.Length == 0 ? " until " + FromUnix(info.Exp).ToLocalTime().ToString("yyyy-MM-dd") : string.Empty);
                }
                if (TrialDaysLeft > 0) {
                    return "trial - " + TrialDaysLeft + " day" + (TrialDaysLeft != 1 ? "s" : string.Empty) + " left";
                }
                return "trial ended - paused";
            }
        }

        public static string TitleTag {
            get {
                if (!Brand.Licensing) return string.Empty;
                if (Licensed) return "Pro";
                return TrialDaysLeft > 0 ? "trial" : "(trial ended)";
            }
        }

        /// <summary>
        /// A copy built without the license key (see PublicKeyXml) can verify no code: it is a
        /// development build, and the title says so.
        /// </summary>
        public static string DevTitleTag {
            get {
                if (!Brand.Licensing) return string.Empty;
                return Assembly.GetExecutingAssembly().GetManifestResourceInfo("BeastTuner.license-public-key.xml") == null ? " (dev build)" : string.Empty;
            }
        }

        public static string KeyId {
            get {
                LicenseInfo info = current;
                // Returns only keys with the EVRG- prefix; a GUID-style key gives an empty string.
                return IsValid(info) && info.Id.StartsWith("EVRG-", StringComparison.OrdinalIgnoreCase) ? info.Id : string.Empty;
            }
        }

        public static bool StageAllowed(string stage) {
            return Pro;
        }

        public static bool GameAllowed(AppConfig cfg, Profile p) {
            // Without Pro, the only profiles allowed are no profile at all and the desktop profile
            // itself, compared by reference.
            return Pro || p == null || object.ReferenceEquals(p, cfg.Desktop);
        }

        public static void Init(Action<string> log) {
            if (!Brand.Licensing) return;
            // The trial start is loaded first so that Status and the log lines below already
            // reflect it.
            trialStart = LoadTrialStart();
            string saved = null;
            try {
                if (File.Exists(LicPath)) saved = File.ReadAllText(LicPath).Trim();
            } catch { }
            if (!string.IsNullOrEmpty(saved)) {
                string err;
                LicenseInfo expired;
                LicenseInfo info = Parse(saved, out err, out expired);
                if (info != null) {
                    current = info;
                } else {
                    // expired is filled only when expiry was the sole failure, so an expired keyed
                    // code is retried online. Other failures leave the file on disk but load no
                    // license.
                    if (expired != null && expired.Id.Length > 0) {
                        pendingRenewId = expired.Id;
                        pendingRenewInfo = expired;
                    }
                    log("License: the saved license is not valid on this PC (" + err + ")"
                        + (pendingRenewId != null ? " - renewing it online" : string.Empty) + " - "
                        + (TrialDaysLeft > 0 ? "running on the trial" : "the trial has ended, so EveryRig™ is paused") + ".");
                }
            }
            // Seeds wasLocked so that the first CheckExpiry doesn't raise a Changed event with
            // nothing changed.
            wasLocked = Locked;
            log("EveryRig™ " + Status + ". Machine code " + MachineCode + ".");
            // Network work runs on a background thread so it never blocks startup or keeps the
            // process alive.
            Thread worker = new Thread(() => RenewLoop(log));
            worker.IsBackground = true;
            worker.Start();
        }

        private static void RenewLoop(Action<string> log) {
            // Waits 15 seconds before the first attempt.
            try { Thread.Sleep(15000); } catch { }
            while (true) {
                try { RenewOnce(log); } catch { }
                DateTime since = DateTime.UtcNow;
                while (true) {
                    bool renewing = pendingRenewId != null;
                    // Sleeps 5 minutes while a renewal is pending, otherwise 30.
                    try { Thread.Sleep((renewing ? 5 : 30) * 60 * 1000); } catch { }
                    TimeSpan waited = DateTime.UtcNow - since;
                    // Stops waiting after 12 hours, at once if the clock went backwards, or after
                    // 10 minutes while a renewal is pending. With a renewal pending, the second
                    // 5-minute sleep reaches 10 minutes and triggers the next attempt.
                    if (waited.TotalHours >= 12d || waited.TotalSeconds < 0d || (pendingRenewId != null && waited.TotalMinutes >= 10d)) break;
                }
            }
        }

        /// <summary>
        /// Sends the whole old code to the server and installs the code it returns; Install then
        /// sets current and clears pendingRenewId. Any failure returns false and leaves the old
        /// code in place.
        /// </summary>
        private static bool TryMigrate(LicenseInfo info, Action<string> log) {
            string err;
            string token = Api.Migrate(info.Raw, out err);
            if (token != null) {
                string installErr;
                if (Install(token, out installErr)) {
                    log("License moved to this PC's new machine code " + MachineCode + " (was " + OldMachineCode + ") - same key, same PC slot.");
                    return true;
                }
                err = installErr;
            }
            log("License: moving it to the new machine code didn't work yet (" + err + ") - it keeps working, trying again later.");
            return false;
        }

        /// <summary>
        /// Runs three steps in order: migrate or renew current, retry a pending expired key, then
        /// move the trial start earlier. Each step rereads current because an earlier step may have
        /// replaced it.
        /// </summary>
        private static void RenewOnce(Action<string> log) {
            LicenseInfo info = current;
            if (NeedsMigration(info)) {
                TryMigrate(info, log);
                info = current;
            }
            if (info != null && info.Id.Length > 0 && !NeedsMigration(info)) {
                // Renews when Exp is 0 or within 20 days. For example, Exp - Now = 1,000,000
                // seconds is below 1,728,000, so it renews.
                if (info.Exp == 0L || info.Exp - Now < RenewWindowSeconds) {
                    string renewErr;
                    string token = Api.Activate(info.Id, out renewErr);
                    if (token != null) {
                        string installErr;
                        if (Install(token, out installErr)) log("License renewed online.");
                    } else if (renewErr.StartsWith("revoked") || renewErr.StartsWith("unknown")) {
                        log("License: the website says this key is " + renewErr + ".");
                        // Checks that current is still the same object, so a code installed
                        // meanwhile on another thread isn't wiped.
                        if (object.ReferenceEquals(current, info)) {
                            current = null;
                            try { File.Delete(LicPath); } catch { }
                        }
                        RaiseChanged();
                    }
                }
            }
            string pendingId = pendingRenewId;
            if (current == null && pendingId != null) {
                LicenseInfo stale = pendingRenewInfo;
                // A stale code tied to the old machine code is migrated instead of activated. The
                // pending Id is cleared only when migration succeeds, and the method returns so
                // the next round tries again.
                if (stale != null && stale.Id == pendingId && NeedsMigration(stale)) {
                    if (TryMigrate(stale, log)) {
                        pendingRenewId = null;
                        pendingRenewInfo = null;
                    }
                    return;
                }
                string activateErr;
                string renewed = Api.Activate(pendingId, out activateErr);
                if (renewed != null) {
                    string saveErr;
                    // Rechecks current and pendingRenewId after the network call, since the user
                    // may have entered or removed a license in the meantime.
                    if (current == null && pendingRenewId == pendingId && Install(renewed, out saveErr)) {
                        pendingRenewId = null;
                        log("License renewed online.");
                    }
                } else if (activateErr.StartsWith("revoked") || activateErr.StartsWith("unknown")) {
                    log("License: the website says this key is " + activateErr + ".");
                    if (current == null && pendingRenewId == pendingId) {
                        pendingRenewId = null;
                        try { File.Delete(LicPath); } catch { }
                    }
                }
            }
            DateTime serverStart;
            // Runs only while unlicensed, and only an earlier server date is accepted, so this
            // step can shorten the trial but never lengthen it.
            if (current == null && Api.TrialStart(out serverStart) && serverStart < trialStart) {
                trialStart = serverStart;
                SaveTrialStart(serverStart);
                RaiseChanged();
            }
        }

        /// <summary>
        /// Returns null on success, otherwise an error message. A full code starting with "EVR1."
        /// is installed directly. An EVRG- key of at least 24 characters (spaces removed) or a
        /// GUID-shaped key is activated online, and the code the server returns is installed.
        /// </summary>
        public static string Enter(string key) {
            key = (key ?? string.Empty).Trim();
            string err;
            if (key.StartsWith("EVR1.", StringComparison.Ordinal)) {
                return Install(key, out err) ? null : err;
            }
            // Spaces are stripped only for keys, after the full-code branch has been ruled out.
            key = key.Replace(" ", string.Empty);
            bool evrgKey = key.ToUpperInvariant().StartsWith("EVRG-") && key.Length >= 24;
            bool guidKey = Regex.IsMatch(key, "^[0-9A-Fa-f]{8}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{12}$");
            if (!evrgKey && !guidKey) {
                return "That doesn't look like an EveryRig™ key (EVRG-XXXX-XXXX-XXXX-XXXX, or the key from your purchase email) or a license code.";
            }
            // EVRG keys are sent uppercased; GUID keys are sent as typed.
            if (evrgKey) key = key.ToUpperInvariant();
            string activateErr;
            string token = Api.Activate(key, out activateErr);
            if (token == null) return activateErr;
            string installErr;
            return Install(token, out installErr) ? null : installErr;
        }

        private static string BuyFlagPath {
            get { return Path.Combine(Store.Dir, "buy-pending.txt"); }
        }

        /// <summary>
        /// Encrypts the flag with DPAPI for the current user and writes plain text if that throws.
        /// ReadBuyFlag accepts both forms because a failed Unprotect falls back to the raw bytes.
        /// </summary>
        private static void WriteBuyFlag(string text) {
            byte[] data = Encoding.UTF8.GetBytes(text);
            try {
                File.WriteAllBytes(BuyFlagPath, ProtectedData.Protect(data, null, DataProtectionScope.CurrentUser));
            } catch {
                File.WriteAllText(BuyFlagPath, text);
            }
        }

        private static string[] ReadBuyFlag() {
            try {
                byte[] data = File.ReadAllBytes(BuyFlagPath);
                try {
                    data = ProtectedData.Unprotect(data, null, DataProtectionScope.CurrentUser);
                } catch { }
                return Encoding.UTF8.GetString(data).Replace("\r", string.Empty).Split('\n');
            } catch {
                return new string[0];
            }
        }

        public static string BuyUrl {
            get {
                string nonce = buyNonce;
                // The nonce is appended only when one is set, which lets a later claim match this
                // purchase.
                return "https://store.example/buy?m=" + Uri.EscapeDataString(MachineCode) + (nonce.Length > 0 ? "&n=" + nonce : string.Empty);
            }
        }

        private static string NewNonce() {
            byte[] bytes = new byte[16];
            using (RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider()) {
                rng.GetBytes(bytes);
            }
            // Turns 16 random bytes into 32 lowercase hex digits, the form NoncePattern expects.
            return BitConverter.ToString(bytes).Replace("-", string.Empty).ToLowerInvariant();
        }

        public static void StartBuy() {
            string nonce = string.Empty;
            try {
                // A flag at most 7 days old keeps its nonce, so opening the buy page again doesn't
                // lose a purchase in progress.
                if (File.Exists(BuyFlagPath) && (DateTime.UtcNow - File.GetLastWriteTimeUtc(BuyFlagPath)).TotalDays <= 7d) {
                    string[] lines = ReadBuyFlag();
                    string saved = lines.Length > 1 ? lines[1].Trim().ToLowerInvariant() : string.Empty;
                    if (Regex.IsMatch(saved, NoncePattern)) nonce = saved;
                }
            } catch { }
            buyNonce = nonce.Length > 0 ? nonce : NewNonce();
            try {
                // Rewriting the flag also refreshes its write time, which restarts the 7-day age.
                WriteBuyFlag(DateTime.UtcNow.ToString("o") + "\r\n" + buyNonce);
            } catch { }
            Launcher.OpenUrl(BuyUrl);
            // Polls for 45 minutes after the page is opened.
            StartClaimPolling(45);
        }

        /// <summary>
        /// At startup, resumes 10 minutes of polling with the saved nonce when a buy flag no older
        /// than 7 days exists. Older flags are deleted. A malformed nonce leaves buyNonce empty,
        /// but polling still starts.
        /// </summary>
        public static void ResumePendingBuy() {
            if (Licensed || !Brand.Licensing) return;
            try {
                if (!File.Exists(BuyFlagPath)) return;
                TimeSpan age = DateTime.UtcNow - File.GetLastWriteTimeUtc(BuyFlagPath);
                if (age.TotalDays > 7d) {
                    File.Delete(BuyFlagPath);
                    return;
                }
                string[] lines = ReadBuyFlag();
                string saved = lines.Length > 1 ? lines[1].Trim().ToLowerInvariant() : string.Empty;
                buyNonce = Regex.IsMatch(saved, NoncePattern) ? saved : string.Empty;
            } catch {
                return;
            }
            StartClaimPolling(10);
        }

        /// <summary>
        /// Calling this again while polling only extends the deadline, so one timer runs at a time.
        /// It needs the UI thread, because the Forms timer ticks there and the captured
        /// SynchronizationContext posts results back to it.
        /// </summary>
        private static void StartClaimPolling(int minutes) {
            if (Licensed) return;
            buyPollUntil = DateTime.UtcNow.AddMinutes(minutes);
            if (buyTimer != null) return;
            SynchronizationContext context = SynchronizationContext.Current;
            buyTimer = new System.Windows.Forms.Timer();
            buyTimer.Interval = 6000;
            buyTimer.Tick += (sender, e) => {
                if (Licensed || DateTime.UtcNow > buyPollUntil) {
                    StopClaimPolling();
                    return;
                }
                // claimBusy allows one claim request in flight, and ticks during a slow request
                // are skipped. The flag is cleared in the posted callback.
                if (claimBusy) return;
                claimBusy = true;
                // Each tick captures the nonce, so the request uses the value current at that
                // tick.
                string nonce = buyNonce;
                Thread claim = new Thread(() => {
                    string claimErr;
                    string token = Api.Claim(nonce, out claimErr);
                    // Runs on the captured context, so Install, disposing the timer and Purchased
                    // all happen on the UI thread. claimBusy is reset even when no token came
                    // back.
                    SendOrPostCallback done = state => {
                        claimBusy = false;
                        if (token == null) return;
                        string installErr;
                        if (!Install(token, out installErr)) return;
                        try { File.Delete(BuyFlagPath); } catch { }
                        StopClaimPolling();
                        Action handler = Purchased;
                        if (handler != null) {
                            try { handler(); } catch { }
                        }
                    };
                    if (context != null) context.Post(done, null);
                    else done(null);
                });
                claim.IsBackground = true;
                claim.Start();
            };
            buyTimer.Start();
        }

        private static void StopClaimPolling() {
            if (buyTimer == null) return;
            try {
                buyTimer.Stop();
                buyTimer.Dispose();
            } catch { }
            buyTimer = null;
        }

        /// <summary>
        /// Writes the file before setting current, so a failed save leaves the earlier state
        /// untouched. Success clears any pending renewal and raises Changed.
        /// </summary>
        private static bool Install(string token, out string err) {
            LicenseInfo info = Verify(token, out err);
            if (info == null) return false;
            try {
                File.WriteAllText(LicPath, token);
            } catch (Exception ex) {
                err = "could not save the license: " + ex.Message;
                return false;
            }
            current = info;
            pendingRenewId = null;
            RaiseChanged();
            return true;
        }

        /// <summary>
        /// Clears local state and raises Changed at once. For keyed licenses, the server release
        /// runs on a background thread, and its errors are ignored.
        /// </summary>
        public static void Remove() {
            LicenseInfo old = current;
            current = null;
            pendingRenewId = null;
            try { File.Delete(LicPath); } catch { }
            RaiseChanged();
            if (old != null && old.Id.Length > 0 && old.Raw.Length > 0) {
                string raw = old.Raw.Trim();
                Thread release = new Thread(() => {
                    try {
                        string err;
                        Api.Release(raw, out err);
                    } catch { }
                });
                release.IsBackground = true;
                release.Start();
            }
        }

        /// <summary>
        /// Handler exceptions are swallowed so they can't break the licensing flows or the worker
        /// thread.
        /// </summary>
        private static void RaiseChanged() {
            Action handler = Changed;
            if (handler != null) {
                try { handler(); } catch { }
            }
        }

        public static LicenseInfo Verify(string token, out string err) {
            LicenseInfo expired;
            return Parse(token, out err, out expired);
        }

        /// <summary>
        /// Expects "EVR1.&lt;payload&gt;.&lt;signature&gt;" in base64url, with an RSA SHA-256
        /// signature over the ASCII text "EVR1.&lt;payload&gt;" checked against the embedded public
        /// key. On failure it returns null with err set, and expired is set only when every check
        /// but expiry passed. Any exception, such as bad base64, bad JSON or a missing key, becomes
        /// "unreadable".
        /// </summary>
        private static LicenseInfo Parse(string token, out string err, out LicenseInfo expired) {
            err = string.Empty;
            expired = null;
            try {
                string[] parts = token.Trim().Split('.');
                if (parts.Length != 3 || parts[0] != "EVR1") {
                    err = "not a license code";
                    return null;
                }
                byte[] payload = B64u(parts[1]);
                byte[] signature = B64u(parts[2]);
                using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider()) {
                    rsa.PersistKeyInCsp = false;
                    rsa.FromXmlString(PublicKeyXml);
                    if (!rsa.VerifyData(Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]), CryptoConfig.MapNameToOID("SHA256"), signature)) {
                        err = "the signature doesn't match - not a genuine EveryRig™ license";
                        return null;
                    }
                }
                Dictionary<string, object> fields = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(payload));
                // Missing or null fields read as empty, and non-integer numbers read as 0, so a
                // missing exp means the license never expires.
                Func<string, string> text = name => fields.ContainsKey(name) && fields[name] != null ? Convert.ToString(fields[name]) : string.Empty;
                Func<string, long> number = name => {
                    long value;
                    return long.TryParse(text(name), out value) ? value : 0L;
                };
                LicenseInfo info = new LicenseInfo();
                info.Id = text("id");
                info.Name = text("name");
                info.Tier = text("tier");
                info.Machine = text("machine");
                info.Iat = number("iat");
                info.Exp = number("exp");
                info.Raw = token;
                if (info.Tier != "pro" && info.Tier != "beta") {
                    err = "not a Pro license";
                    return null;
                }
                // The machine field is split on comma, space and semicolon. It must hold one or
                // two entries and no "*"; for example, "ab12-…, CD34-…" gives two uppercase
                // entries.
                string[] machines = info.Machine.ToUpperInvariant().Split(new char[] { ',', ' ', ';' }, StringSplitOptions.RemoveEmptyEntries);
                if (machines.Length == 0 || machines.Length > 2 || machines.Contains("*")) {
                    err = "it isn't tied to this PC - ask for a code made with your machine code";
                    return null;
                }
                // Either the current or the old machine code is accepted, so an old-code license
                // keeps working until it is migrated.
                if (!machines.Contains(MachineCode.ToUpperInvariant()) && !machines.Contains(OldMachineCode.ToUpperInvariant())) {
                    err = "it was made for another PC (machine code " + info.Machine + ")";
                    return null;
                }
                // Uses the same bound as IsValid, so expired here matches what IsValid would
                // reject.
                if (info.Exp > 0L && Now > info.Exp + (info.Id.Length > 0 ? GraceSeconds : 0L)) {
                    err = "it expired on " + FromUnix(info.Exp).ToLocalTime().ToString("yyyy-MM-dd");
                    expired = info;
                    return null;
                }
                return info;
            } catch (Exception ex) {
                err = "unreadable (" + ex.Message + ")";
                return null;
            }
        }

        /// <summary>
        /// The key is cached after the first read. A missing resource is cached as empty and throws
        /// on every use, which Parse reports as unreadable.
        /// </summary>
        private static string PublicKeyXml {
            get {
                if (publicKeyXml != null) return publicKeyXml;
                using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("BeastTuner.license-public-key.xml")) {
                    publicKeyXml = stream != null ? new StreamReader(stream).ReadToEnd() : string.Empty;
                }
                if (publicKeyXml.Length == 0) throw new Exception("no license key built into this copy");
                return publicKeyXml;
            }
        }

        /// <summary>
        /// Built once per process from the board serial, system UUID and CPU id, with placeholder
        /// values dropped. When both the board serial and the UUID are placeholders, the Windows
        /// MachineGuid is added, and if the text is still under 8 characters, the computer name.
        /// The result has the form XXXX-XXXX-XXXX-XXXX.
        /// </summary>
        public static string MachineCode {
            get {
                if (machineCode != null) return machineCode;
                string board = string.Empty;
                string uuid = string.Empty;
                string cpu = string.Empty;
                try {
                    using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT SerialNumber FROM Win32_BaseBoard")) {
                        foreach (ManagementObject item in searcher.Get()) {
                            // Concatenates every board serial, whereas UUID and CPU take only the
                            // first result.
                            board += Convert.ToString(item["SerialNumber"]).Trim();
                        }
                    }
                } catch { }
                try {
                    using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT UUID FROM Win32_ComputerSystemProduct")) {
                        foreach (ManagementObject item in searcher.Get()) {
                            uuid = Convert.ToString(item["UUID"]).Trim();
                            break;
                        }
                    }
                } catch { }
                try {
                    using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT ProcessorId FROM Win32_Processor")) {
                        foreach (ManagementObject item in searcher.Get()) {
                            cpu = Convert.ToString(item["ProcessorId"]).Trim();
                            break;
                        }
                    }
                } catch { }
                StringBuilder sb = new StringBuilder();
                sb.Append(IsPlaceholderId(board) ? string.Empty : board.ToUpperInvariant()).Append('|')
                  .Append(IsPlaceholderId(uuid) ? string.Empty : uuid.ToUpperInvariant()).Append('|')
                  .Append(cpu.ToUpperInvariant());
                if (IsPlaceholderId(board) && IsPlaceholderId(uuid)) {
                    sb.Append('|');
                    try {
                        sb.Append(Registry.GetValue(CryptographyKey, "MachineGuid", string.Empty) as string);
                    } catch { }
                }
                // With every source empty, the text is "|||" (3 characters), which is under 8, so
                // the computer name is appended.
                if (sb.Length < 8) sb.Append('|').Append(Environment.MachineName);
                machineCode = HashCode("EveryRig2|" + sb);
                return machineCode;
            }
        }

        /// <summary>
        /// Keeps the earlier formula so that codes issued for it still verify and can be migrated.
        /// It uses MachineGuid, board serial and CPU id with no placeholder filtering and a
        /// different prefix.
        /// </summary>
        public static string OldMachineCode {
            get {
                if (oldMachineCode != null) return oldMachineCode;
                StringBuilder sb = new StringBuilder();
                try {
                    sb.Append(Registry.GetValue(CryptographyKey, "MachineGuid", string.Empty) as string);
                } catch { }
                sb.Append('|');
                try {
                    using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT SerialNumber FROM Win32_BaseBoard")) {
                        foreach (ManagementObject item in searcher.Get()) {
                            sb.Append(Convert.ToString(item["SerialNumber"]).Trim());
                        }
                    }
                } catch { }
                sb.Append('|');
                try {
                    using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT ProcessorId FROM Win32_Processor")) {
                        foreach (ManagementObject item in searcher.Get()) {
                            sb.Append(Convert.ToString(item["ProcessorId"]).Trim());
                            break;
                        }
                    }
                } catch { }
                // If only the two separators are present, the computer name is added.
                if (sb.Length < 4) sb.Append(Environment.MachineName);
                oldMachineCode = HashCode("EveryRig|" + sb);
                return oldMachineCode;
            }
        }

        /// <summary>
        /// Takes the first 8 bytes of the SHA-256 hash as 16 uppercase hex digits, grouped by 4
        /// with dashes.
        /// </summary>
        private static string HashCode(string text) {
            byte[] hash;
            using (SHA256 sha = SHA256.Create()) {
                hash = sha.ComputeHash(Encoding.UTF8.GetBytes(text));
            }
            string hex = BitConverter.ToString(hash, 0, 8).Replace("-", string.Empty);
            return hex.Substring(0, 4) + "-" + hex.Substring(4, 4) + "-" + hex.Substring(8, 4) + "-" + hex.Substring(12, 4);
        }

        /// <summary>
        /// Treats as not identifying hardware: values under 4 characters, values made only of 0, f
        /// or x with dashes or spaces, and the listed filler strings, all compared
        /// case-insensitively.
        /// </summary>
        internal static bool IsPlaceholderId(string id) {
            id = (id ?? string.Empty).Trim();
            if (id.Length < 4) return true;
            string lower = id.ToLowerInvariant();
            if (Regex.IsMatch(lower, "^[0\\-\\s]+$|^[f\\-\\s]+$|^[x\\-\\s]+$")) return true;
            string[] junk = new string[] {
                "default string", "to be filled by o.e.m.", "to be filled by oem", "system serial number",
                "base board serial number", "not applicable", "not specified", "none", "n/a", "na",
                "123456789", "0123456789", "serial", "invalid", "oem",
                "03000200-0400-0500-0006-000700080009", "00020003-0004-0005-0006-000700080009" };
            foreach (string value in junk) {
                if (lower == value) return true;
            }
            return lower.Contains("to be filled") || lower.Contains("default string");
        }

        private static string[] MachinesOf(LicenseInfo info) {
            string machines = info == null ? string.Empty : (info.Machine ?? string.Empty);
            return machines.ToUpperInvariant().Split(new char[] { ',', ' ', ';' }, StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>
        /// True for a keyed license that lists the old machine code but not the current one.
        /// </summary>
        private static bool NeedsMigration(LicenseInfo info) {
            return info != null && info.Id.Length > 0
                && !MachinesOf(info).Contains(MachineCode.ToUpperInvariant())
                && MachinesOf(info).Contains(OldMachineCode.ToUpperInvariant());
        }

        private static string LicPath {
            get { return Path.Combine(Store.Dir, "license.txt"); }
        }

        /// <summary>
        /// Returns the saved code only while a valid license is loaded, otherwise empty.
        /// </summary>
        internal static string TokenText {
            get {
                try {
                    return Licensed && File.Exists(LicPath) ? File.ReadAllText(LicPath).Trim() : string.Empty;
                } catch {
                    return string.Empty;
                }
            }
        }

        private static string TrialFile1 {
            get { return Path.Combine(Store.Dir, "trial.dat"); }
        }

        private static string TrialFile2 {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "EveryRig", "t.dat"); }
        }

        /// <summary>
        /// Reads the start from two files and the registry and keeps the earliest usable one, so
        /// removing one copy doesn't restart the trial. Unreadable values, and values at or below
        /// 1600000000 seconds, are skipped. With none found the start is now, and a future start is
        /// clamped to now. The result is written back to all three places.
        /// </summary>
        private static DateTime LoadTrialStart() {
            List<DateTime> starts = new List<DateTime>();
            Action<string> add = text => {
                long seconds;
                if (text != null && long.TryParse(Unscramble(text.Trim()), out seconds) && seconds > 1600000000L) {
                    starts.Add(FromUnix(seconds));
                }
            };
            try {
                if (File.Exists(TrialFile1)) add(File.ReadAllText(TrialFile1));
            } catch { }
            try {
                if (File.Exists(TrialFile2)) add(File.ReadAllText(TrialFile2));
            } catch { }
            try {
                add(Registry.GetValue(RegKey, "t", null) as string);
            } catch { }
            DateTime start = starts.Count > 0 ? starts.Min() : DateTime.UtcNow;
            if (start > DateTime.UtcNow) start = DateTime.UtcNow;
            SaveTrialStart(start);
            return start;
        }

        private static void SaveTrialStart(DateTime start) {
            // Stored as whole Unix seconds, so fractions of a second are dropped.
            string text = Scramble(((long)(start - Epoch).TotalSeconds).ToString());
            try {
                File.WriteAllText(TrialFile1, text);
            } catch { }
            try {
                Directory.CreateDirectory(Path.GetDirectoryName(TrialFile2));
                File.WriteAllText(TrialFile2, text);
            } catch { }
            try {
                Registry.SetValue(RegKey, "t", text);
            } catch { }
        }

        /// <summary>
        /// XORs each ASCII byte with 90+i, then base64-encodes the result; Unscramble reverses
        /// this. For example, "1" (0x31) at i=0 becomes 0x6B.
        /// </summary>
        private static string Scramble(string text) {
            byte[] bytes = Encoding.ASCII.GetBytes(text);
            for (int i = 0; i < bytes.Length; i++) {
                bytes[i] ^= (byte)(90 + i);
            }
            return Convert.ToBase64String(bytes);
        }

        private static string Unscramble(string text) {
            try {
                byte[] bytes = Convert.FromBase64String(text);
                for (int i = 0; i < bytes.Length; i++) {
                    bytes[i] ^= (byte)(90 + i);
                }
                return Encoding.ASCII.GetString(bytes);
            } catch {
                // Bad base64 yields an empty string, which long.TryParse then rejects.
                return string.Empty;
            }
        }

        /// <summary>
        /// Whole seconds since the Unix epoch in UTC, truncated.
        /// </summary>
        public static long Now {
            get { return (long)(DateTime.UtcNow - Epoch).TotalSeconds; }
        }

        private static DateTime FromUnix(long seconds) {
            return Epoch.AddSeconds(seconds);
        }

        /// <summary>
        /// Maps - and _ back to + and / and restores the padding. A length with remainder 1 gets no
        /// padding, and FromBase64String throws on it.
        /// </summary>
        public static byte[] B64u(string s) {
            s = s.Replace('-', '+').Replace('_', '/');
            switch (s.Length % 4) {
                case 2: s += "=="; break;
                case 3: s += "="; break;
            }
            return Convert.FromBase64String(s);
        }
    }
}
