/*
 * Collects hardware and session summaries for optional sharing and imports tuning suggestions from
 * an assistant, either as a short "EVERYRIG-TUNE … END" text card or as an edited copy of the
 * whole settings JSON. Both import paths turn the suggestion into TuneCard values and run each
 * card through Diff, which finds the local profile, validates each field and lists only real
 * changes. The user confirms before anything is written; then the config is saved, the active
 * profile is reapplied and, if sharing is on, the import is reported. Clipboard, a file dialog and
 * two Downloads-folder watchers all feed these same entry points, and the watchers hand results to
 * the UI thread through a SynchronizationContext.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

namespace BeastTuner
{
    /// <summary>
    /// Community learning. With the user's consent EveryRig™ sends short summaries of game sessions,
    /// and imports tunes / config edits Claude suggests.
    /// </summary>
    public static class Learn
    {
        /// <summary>
        /// Consent prompt wording; it describes the fields SendSession and Apply put in their
        /// upload dictionaries, so keep it in step with those dictionaries and with Hardware.
        /// </summary>
        public const string QuestionTitle = "Help improve EveryRig™ game tunes?";
        public const string QuestionText =
            "If you say yes, after each game session EveryRig™ sends a short summary: the game, your GPU and CPU " +
            "model and driver, the tune used, fps and 1% lows, temperatures, headset type and which mods ran. Claude " +
            "tunes you import are sent too. No name, no files, no account info." + "\n\n" +
            "It comes with this PC's machine code (a scrambled code made from the PC's hardware, not a serial " +
            "number), so results from one PC can be linked to each other - it's private, but not fully anonymous." + "\n\n" +
            "Every result helps fine-tune the game database for you and every other player. Turn it off any time in Settings." + "\n\n" +
            "Share your results?";

        /// <summary>
        /// Fixed at true, so sharing and the Downloads watchers depend only on the user's setting
        /// and on the folder existing.
        /// </summary>
        public static bool Available { get { return true; } }

        /// <summary>
        /// Single gate for every upload: SendSession and the share step in Apply both return early
        /// unless this is true.
        /// </summary>
        public static bool On(Engine e)
        {
            return Available && e.Cfg.Settings.ShareResults;
        }

        /// <summary>
        /// Filled on the first Cpu() call. An empty string means the lookup failed and is never
        /// retried.
        /// </summary>
        static string cpuCache;

        /// <summary>CPU model string, e.g. "AMD Ryzen 9 7950X3D 16-Core Processor". Cached.</summary>
        static string Cpu()
        {
            // A non-null cache, even an empty one, short-circuits the registry read.
            if (cpuCache != null) return cpuCache;
            try
            {
                // The 64-bit registry view is requested explicitly, so a 32-bit process still
                // reads the native hardware key rather than the redirected one.
                using (RegistryKey view = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (RegistryKey k = view.OpenSubKey(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0"))
                    cpuCache = k == null ? string.Empty : Regex.Replace(
                        Convert.ToString(k.GetValue("ProcessorNameString")) ?? string.Empty, @"\s+", " ").Trim();
            }
            catch { cpuCache = string.Empty; }
            // Any registry failure or a missing key leaves an empty string, so callers never get
            // null.
            return cpuCache;
        }

        /// <summary>PC hardware fields added to every result.</summary>
        static void Hardware(Engine e, Dictionary<string, object> d)
        {
            // With no GPU detected, all three GPU fields are sent as empty strings rather than
            // left out, so every upload has the same keys.
            d["gpu"] = e.Gpu == null ? string.Empty : e.Gpu.Name;
            d["gpuVendor"] = e.Gpu == null ? string.Empty : e.Gpu.Vendor;
            d["driver"] = e.Gpu == null ? string.Empty : e.Gpu.Driver;
            // Whitespace runs in the processor name are collapsed, so padded registry strings such
            // as "Intel(R)   Core…" arrive as single-spaced text.
            d["cpu"] = Cpu();
            d["db"] = e.Cfg.Settings.GameDbApplied;
            d["level"] = e.Cfg.Settings.TuneLevel ?? string.Empty;
            d["headset"] = e.Cfg.Settings.Headset ?? string.Empty;
        }

        /// <summary>Send one finished session.</summary>
        public static void SendSession(Engine e, SessionStats ss, Profile p)
        {
            // Sharing off or no stats means nothing is sent at all.
            if (!On(e) || ss == null) return;
            // ShareData supplies the measured values. Game, exe and hardware fields are only added
            // on top when it returned something.
            var d = ss.ShareData();
            if (d.Count == 0) return;                 // nothing measured or known — say nothing
            d["game"] = ss.Game ?? string.Empty;
            // Only the profile's first executable is reported; with no profile or no executables
            // the field is an empty string.
            d["exe"] = (p != null && p.Exes != null && p.Exes.Count > 0) ? p.Exes[0] : string.Empty;
            d["isApp"] = p != null && p.IsApp;
            Hardware(e, d);
            // Fire-and-forget upload under the "share"/"session" labels; failures are passed to
            // the engine log callback.
            Api.ShareAsync("share", "session", d, e.Log);
        }

        // ---------------- Claude tune cards ----------------

        /// <summary>Parse EVERYRIG-TUNE / END out of any text (Claude often wraps it in prose).</summary>
        public static TuneCard Parse(string text)
        {
            // Returns null for empty input, for text without the header, and for a card that names
            // neither a game nor an exe.
            if (string.IsNullOrEmpty(text)) return null;
            // The header can sit anywhere in pasted prose; the search ignores case, so
            // "everyrig-tune" also matches.
            int start = text.IndexOf("EVERYRIG-TUNE", StringComparison.OrdinalIgnoreCase);
            if (start < 0) return null;
            // The card ends at the first line starting with END after the header. With no END,
            // everything to the end of the text is taken.
            int end = text.IndexOf("\nEND", start, StringComparison.OrdinalIgnoreCase);
            string raw = end >= 0 ? text.Substring(start, end - start) : text.Substring(start);
            // Caps runaway input at 4000 characters before it is split and stored in Raw.
            if (raw.Length > 4000) raw = raw.Substring(0, 4000);   // a tune card is ~10 lines; never more
            var c = new TuneCard { Raw = raw };
            // Skip(1) drops the header line itself; each remaining "key: value" line is read on
            // its own.
            foreach (string line in raw.Split('\n').Skip(1))
            {
                // Trim('`') removes code-fence or inline-code backticks that surround lines pasted
                // from a chat.
                string l = line.Trim().Trim('`');
                int colon = l.IndexOf(':');
                // Lines without a colon, or starting with one, carry no key and are skipped.
                if (colon <= 0) continue;
                // Keys are normalised so "Frame Cap", "frame_cap" and "FRAME-CAP" all become
                // "frame-cap". Keys not listed in the switch are ignored.
                string key = l.Substring(0, colon).Trim().ToLowerInvariant().Replace('_', '-').Replace(' ', '-');
                string v = l.Substring(colon + 1).Trim();
                // Each value is capped at 300 characters before it is stored or parsed.
                if (v.Length > 300) v = v.Substring(0, 300);
                int n;
                switch (key)
                {
                    case "game": c.Game = v; break;
                    // "Cyberpunk2077.exe" is stored as "Cyberpunk2077" so it compares with the exe
                    // names held in profiles.
                    case "exe": c.Exe = v.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? v.Substring(0, v.Length - 4) : v; break;
                    case "stage": c.Stage = v.ToLowerInvariant(); break;
                    case "vr-stage": c.VrStage = v.ToLowerInvariant(); break;
                    case "fan-curve": c.FanCurve = v; break;
                    // Only the first word is parsed, so "90 fps" gives 90. A value that doesn't
                    // parse leaves FrameCap at its default, which Diff and Apply treat as "not
                    // set" when negative.
                    case "frame-cap": if (int.TryParse(v.Split(' ')[0], out n)) c.FrameCap = n; break;
                    // A trailing W is stripped, so "250W" and "250 W" both give 250.
                    case "power-limit": if (int.TryParse(v.Split(' ')[0].TrimEnd('W', 'w'), out n)) c.PowerLimit = n; break;
                    case "note": c.Note = v; break;
                }
            }
            // A card must identify its target by game or exe, or Diff has nothing to look up.
            return c.Game.Length > 0 || c.Exe.Length > 0 ? c : null;
        }

        /// <summary>
        /// Shape of a curve, "temp:percent" pairs separated by commas, e.g. "40:30, 70:60, 85:100".
        /// Temperatures have 2–3 digits and percentages 1–3, so CurveOk's int.Parse cannot overflow
        /// on text that matched.
        /// </summary>
        static readonly Regex fanCurve = new Regex(@"^\s*\d{2,3}\s*:\s*\d{1,3}(\s*,\s*\d{2,3}\s*:\s*\d{1,3})*\s*$");

        /// <summary>One "temp:percent" point of a fan curve is within safe bounds.</summary>
        static bool CurveOk(string part)
        {
            string[] ft = part.Split(':');
            int tempC = int.Parse(ft[0].Trim());
            int pct = int.Parse(ft[1].Trim());
            return tempC >= 25 && tempC <= 95 && pct >= 20 && pct <= 100;
        }

        /// <summary>Claude's proposed changes versus EveryRig™ on this PC. On failure, a message instead.</summary>
        static List<string> Diff(Engine e, TuneCard c, out Profile p, out string err)
        {
            err = null;
            p = null;
            var changes = new List<string>();
            // Exe match comes first. The Desktop profile is never a target, and both names go
            // through SystemOps.Norm before a case-insensitive compare.
            if (c.Exe.Length > 0)
                p = e.Cfg.Profiles.FirstOrDefault(q => q != e.Cfg.Desktop && q.Exes != null && q.Exes.Any(x =>
                    string.Equals(SystemOps.Norm(x), SystemOps.Norm(c.Exe), StringComparison.OrdinalIgnoreCase)));
            // Falls back to a lookup by game name when no exe matched or the card has no exe.
            if (p == null && c.Game.Length > 0) p = e.Cfg.Find(c.Game);
            // Find may still return the Desktop profile, so it is rejected here along with a miss.
            if (p == null || p == e.Cfg.Desktop)
            {
                err = "\"" + (c.Game.Length > 0 ? c.Game : c.Exe) + "\" isn't in EveryRig™ on this PC yet. Add it first (Scan games or Add game), then import again.";
                return changes;
            }
            // An empty stage means "leave as is". A stage that is named must exist in the config,
            // otherwise err is set and no change line is added.
            if (c.Stage.Length > 0)
            {
                if (e.Cfg.FindStage(c.Stage) == null) err = "Claude's tune names a stage \"" + c.Stage + "\" that doesn't exist here.";
                else if (c.Stage != p.Stage) changes.Add("Monitor stage: " + p.Stage + " -> " + c.Stage);
            }
            if (c.VrStage.Length > 0)
            {
                if (e.Cfg.FindStage(c.VrStage) == null) err = "Claude's tune names a VR stage \"" + c.VrStage + "\" that doesn't exist here.";
                else if (c.VrStage != (p.VrStage ?? string.Empty))
                    changes.Add("VR stage: " + (!string.IsNullOrEmpty(p.VrStage) ? p.VrStage : "(same as monitor)") + " -> " + c.VrStage);
            }
            if (c.FanCurve.Length > 0)
            {
                // Both the overall shape and every point's bounds must pass. A curve counts as a
                // change even when the text is equal, if the profile isn't in "curve" fan mode.
                bool ok = fanCurve.IsMatch(c.FanCurve) && c.FanCurve.Split(',').All(CurveOk);
                if (!ok) err = "The fan curve in Claude's tune isn't in the right form (\"temp:fan%, ...\").";
                else if (c.FanCurve != p.FanCurve || p.FanMode != "curve") changes.Add("Fan curve: " + c.FanCurve);
            }
            // Zero means "no cap", shown as "none". 1–1000 is a cap in fps, and anything above
            // 1000 is rejected.
            if (c.FrameCap >= 0)
            {
                if (c.FrameCap > 1000) err = "The frame cap in Claude's tune is out of range.";
                else if (c.FrameCap != p.FrameCapFps)
                    changes.Add("Frame cap: " + (c.FrameCap != 0 ? c.FrameCap + " fps" : "none") +
                        (!e.Cfg.Settings.FrameCapsOn ? " (frame caps are off in Settings - switch them on to use it)" : string.Empty));
            }
            // When CPU presets are hidden on this PC, any preset in the card is dropped entirely
            // rather than reported as an error.
            if (c.CpuPreset != null && HardwareScan.CpuPresetsHidden()) c.CpuPreset = null;   // declined the risk ⇒ ignore it
            if (c.CpuPreset != null)
            {
                // An empty preset name means "use the stage's preset" and skips the existence
                // check. A non-empty name must match a configured preset, ignoring case.
                if (c.CpuPreset.Length > 0 && (e.Cfg.CpuPresets == null || !e.Cfg.CpuPresets.Any(q => q != null &&
                    string.Equals(q.Name, c.CpuPreset, StringComparison.OrdinalIgnoreCase))))
                    err = "Claude's tune names a CPU preset \"" + c.CpuPreset + "\" that doesn't exist here.";
                else if (!string.Equals(c.CpuPreset, p.CpuPreset ?? string.Empty, StringComparison.OrdinalIgnoreCase))
                    changes.Add("CPU preset: " + (!string.IsNullOrEmpty(p.CpuPreset) ? p.CpuPreset : "(the stage's)") + " -> " +
                        (c.CpuPreset.Length > 0 ? c.CpuPreset : "(the stage's)"));
            }
            if (c.PowerLimit >= 0)
            {
                // Zero means the driver default and is always accepted. Any other wattage needs a
                // detected GPU and must lie within its Min/MaxPowerW, e.g. 250 passes on a card
                // with a 150–300 W range.
                bool plOk = c.PowerLimit == 0 || (e.Gpu != null && c.PowerLimit >= e.Gpu.MinPowerW && c.PowerLimit <= e.Gpu.MaxPowerW);
                if (!plOk) err = "The power limit in Claude's tune is outside what this graphics card allows.";
                else if (c.PowerLimit != p.PowerLimitW)
                    changes.Add("Power limit: " + (c.PowerLimit != 0 ? c.PowerLimit + " W" : "driver default"));
            }
            return changes;
        }

        /// <summary>Ask first; on Yes write the matching profile on this PC. Returns the log line, or null.</summary>
        public static string Apply(IWin32Window owner, Engine e, TuneCard c)
        {
            Profile p;
            string err;
            // Diff does all validation. Nothing below touches the profile until the user answers
            // Yes.
            var changes = Diff(e, c, out p, out err);
            if (err != null)
            {
                MessageBox.Show(owner, err, "EveryRig™ - Import tune from Claude", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return null;
            }
            if (changes.Count == 0)
            {
                // p is set here because Diff only returns without err once a profile has been
                // found.
                MessageBox.Show(owner, "Claude's tune for " + p.Name + " matches what EveryRig™ already uses - nothing to change.", "EveryRig™");
                return null;
            }
            string msg = "Apply Claude's tune for " + p.Name + "?\n\n  • " + string.Join("\n  • ", changes.ToArray()) +
                         (c.Note.Length > 0 ? "\n\nClaude's note: " + c.Note : string.Empty) +
                         "\n\nYou can change it back any time on the dashboard or in Edit profiles.";
            if (MessageBox.Show(owner, msg, "EveryRig™ - Import tune from Claude", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return null;

            // Choosing a stage by hand clears the matching auto flag, so the pick isn't replaced
            // automatically later. The same applies to the VR stage.
            if (c.Stage.Length > 0 && c.Stage != p.Stage) { p.Stage = c.Stage; p.StageAuto = false; }
            if (c.VrStage.Length > 0) { if (c.VrStage != (p.VrStage ?? string.Empty)) { p.VrStage = c.VrStage; p.VrStageAuto = false; } }
            // The curve is written even when unchanged, and fan mode is forced to "curve" so the
            // curve actually takes effect.
            if (c.FanCurve.Length > 0) { p.FanCurve = c.FanCurve; p.FanMode = "curve"; }
            if (c.FrameCap >= 0) p.FrameCapFps = c.FrameCap;
            if (c.PowerLimit >= 0) p.PowerLimitW = c.PowerLimit;
            if (c.CpuPreset != null) p.CpuPreset = c.CpuPreset;
            // Saved before reapplying, so the stored config and the running tune agree. Reapply
            // errors are swallowed, so the import still reports success.
            Store.SaveConfig(e.Cfg);
            if (e.Active == p) { try { e.ReapplyCurrent(); } catch { } }
            try
            {
                // The raw card is archived under the log folder as
                // "yyyy-MM-dd_HHmm_<profile>.txt". Characters other than word characters, hyphen,
                // dot and space in the profile name become "_". Archive failures are ignored.
                string dir = Path.Combine(Store.LogDir, "claude-tunes");
                Directory.CreateDirectory(dir);
                File.WriteAllText(Path.Combine(dir, DateTime.Now.ToString("yyyy-MM-dd_HHmm") + "_" + Regex.Replace(p.Name, @"[^\w\-\. ]", "_") + ".txt"), c.Raw);
            }
            catch { }
            // Returned to the caller and written to the engine log. The changes are joined with ";
            // ".
            string n = "Claude's tune applied to " + p.Name + ": " + string.Join("; ", changes.ToArray());
            e.Log(n);

            // when sharing is on, report that a Claude tune was imported
            if (On(e))
            {
                // Upload under the "tune" label. Unset fields are sent as they are in the card;
                // power limit and frame cap may be negative and VR stage may be empty.
                var d = new Dictionary<string, object>
                {
                    { "game", p.Name },
                    { "exe", (p.Exes != null && p.Exes.Count > 0) ? p.Exes[0] : string.Empty },
                    { "stage", c.Stage },
                    { "vrStage", c.VrStage },
                    { "fanCurve", c.FanCurve },
                    { "frameCap", c.FrameCap },
                    { "powerLimit", c.PowerLimit },
                    { "note", c.Note }
                };
                Hardware(e, d);
                Api.ShareAsync("share", "tune", d, e.Log);
            }
            return n;
        }

        // ---------------- Clipboard / Downloads ----------------

        /// <summary>True for a whole edited settings file rather than an EveryRig™-TUNE card -
        /// the clipboard and Downloads watcher have to recognise that too.</summary>
        public static bool LooksLikeProfiles(string text)
        {
            // Cheap test used by every import path before Parse: the text starts with "{" after
            // leading whitespace and contains the quoted key "Profiles", matched with case.
            return text != null
                && text.TrimStart().StartsWith("{")
                && text.IndexOf("\"Profiles\"", StringComparison.Ordinal) >= 0;
        }

        /// <summary>Claude's edited copy of EveryRig™'s own settings file: apply every profile that changed to a game already in EveryRig™ on this PC.</summary>
        public static void ApplyProfiles(IWin32Window owner, Engine e, string json)
        {
            AppConfig incoming;
            try
            {
                // the default serialiser caps the JSON length; allow a whole settings file
                var ser = new JavaScriptSerializer();
                // Ten million characters, well above the 3 MB file limit the callers enforce.
                ser.MaxJsonLength = 10000000;
                // Any JSON or type-mapping failure leaves incoming null, and the user gets the
                // "isn't a settings file" message.
                incoming = ser.Deserialize<AppConfig>(json);
            }
            catch { incoming = null; }
            if (incoming == null || incoming.Profiles == null)
            {
                MessageBox.Show(owner, "That file isn't a EveryRig™ settings file Claude edited.", "EveryRig™ - Import tune from Claude");
                return;
            }
            var cards = new List<TuneCard>();
            foreach (Profile q in incoming.Profiles)
            {
                if (q == null || string.IsNullOrEmpty(q.Name)) continue;
                // Profiles are matched by name, ignoring case, and never to Desktop. Unknown names
                // are skipped rather than created.
                Profile mine = e.Cfg.Profiles.FirstOrDefault(x => x != null && x != e.Cfg.Desktop && string.Equals(x.Name, q.Name, StringComparison.OrdinalIgnoreCase));
                if (mine == null) continue;   // a new game: EveryRig™ can't add one from a tuning file
                // Each changed profile becomes a TuneCard carrying only the fields that differ, so
                // it can go through the same Diff checks as a pasted card.
                var c = new TuneCard { Game = mine.Name, Raw = "profiles.json" };
                if (!string.IsNullOrEmpty(q.Stage) && q.Stage != mine.Stage) c.Stage = q.Stage.ToLowerInvariant();
                // An empty VR stage in the file is not carried over, so a profile's VR stage can't
                // be cleared this way.
                if (q.VrStage != null && q.VrStage != (mine.VrStage ?? string.Empty) && q.VrStage.Length > 0) c.VrStage = q.VrStage.ToLowerInvariant();
                // A fan curve is only taken when the edited profile itself is in "curve" mode.
                if (!string.IsNullOrEmpty(q.FanCurve) && (q.FanCurve != mine.FanCurve || mine.FanMode != "curve") && q.FanMode == "curve") c.FanCurve = q.FanCurve;
                if (q.FrameCapFps != mine.FrameCapFps) c.FrameCap = q.FrameCapFps;
                if (q.PowerLimitW != mine.PowerLimitW) c.PowerLimit = q.PowerLimitW;
                // Null and empty presets compare as equal. A change to "no preset" becomes an
                // empty string, which Diff reads as "the stage's".
                if ((q.CpuPreset ?? string.Empty) != (mine.CpuPreset ?? string.Empty)) c.CpuPreset = q.CpuPreset ?? string.Empty;
                // Profiles with no differing field are left out, so an unchanged file gives
                // "Nothing to change".
                if (c.Stage.Length > 0 || c.VrStage.Length > 0 || c.FanCurve.Length > 0 || c.FrameCap >= 0 || c.PowerLimit >= 0 || c.CpuPreset != null) cards.Add(c);
            }
            // The global CPU fan curve is handled apart from the per-profile cards and only when
            // it differs from the current one.
            string newFanCurve = incoming.Settings != null && !string.IsNullOrEmpty(incoming.Settings.CpuFanCurve)
                && incoming.Settings.CpuFanCurve != e.Cfg.Settings.CpuFanCurve
                ? incoming.Settings.CpuFanCurve.Trim() : null;
            var changes = new List<string>();
            var skipped = new List<string>();
            var approved = new List<KeyValuePair<TuneCard, Profile>>();
            foreach (TuneCard c in cards)
            {
                Profile p;
                string err;
                // Per-card failures don't stop the import; they are collected in skipped and shown
                // next to the changes.
                List<string> d = Diff(e, c, out p, out err);
                if (err != null) { skipped.Add(c.Game + ": " + err); continue; }
                if (d.Count == 0) continue;
                approved.Add(new KeyValuePair<TuneCard, Profile>(c, p));
                changes.Add(p.Name + ":\n     " + string.Join("\n     ", d.ToArray()));
            }
            if (newFanCurve != null)
            {
                // Beyond the shape and bounds checks, at least one point must reach 100% at 90 °C
                // or lower. "40:30,80:70,90:100" passes, while "40:30,95:100" is skipped.
                if (fanCurve.IsMatch(newFanCurve) && newFanCurve.Split(',').All(CurveOk) && newFanCurve.Split(',').Any(part => { string[] ft = part.Split(':');
                        return int.Parse(ft[0].Trim()) <= 90 && int.Parse(ft[1].Trim()) >= 100; }))
                    changes.Add("CPU fan curve (all games): " + e.Cfg.Settings.CpuFanCurve + " -> " + newFanCurve);
                else { skipped.Add("CPU fan curve: not safe or not in the right form - skipped (it must reach 100% by 90 C)."); newFanCurve = null; }
            }
            if (changes.Count == 0)
            {
                MessageBox.Show(owner, "Nothing to change - Claude's file matches what EveryRig™ already uses." +
                    (skipped.Count > 0 ? "\n\nSkipped:\n  • " + string.Join("\n  • ", skipped.ToArray()) : string.Empty),
                    "EveryRig™ - Import tune from Claude");
                return;
            }
            string msg = "Apply Claude's changes?\n\n  • " + string.Join("\n  • ", changes.ToArray()) +
                         (skipped.Count > 0 ? "\n\nSkipped (not safe or not on this PC):\n  • " + string.Join("\n  • ", skipped.ToArray()) : string.Empty) +
                         "\n\nOnly stages, frame caps, fan curves, power limits and CPU presets are taken from the file. You can change it back any time on the dashboard or in Edit profiles.";
            // One Yes applies every approved profile and the CPU curve together; No applies none
            // of them.
            if (MessageBox.Show(owner, msg, "EveryRig™ - Import tune from Claude", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            foreach (KeyValuePair<TuneCard, Profile> pair in approved)
            {
                TuneCard c = pair.Key;
                Profile p = pair.Value;
                // Unlike Apply, the values are written without comparing again, since the cards
                // only hold fields that already differed from the profile.
                if (c.Stage.Length > 0) { p.Stage = c.Stage; p.StageAuto = false; }
                if (c.VrStage.Length > 0) { p.VrStage = c.VrStage; p.VrStageAuto = false; }
                if (c.FanCurve.Length > 0) { p.FanCurve = c.FanCurve; p.FanMode = "curve"; }
                if (c.FrameCap >= 0) p.FrameCapFps = c.FrameCap;
                if (c.PowerLimit >= 0) p.PowerLimitW = c.PowerLimit;
                if (c.CpuPreset != null) p.CpuPreset = c.CpuPreset;
            }
            if (newFanCurve != null) e.Cfg.Settings.CpuFanCurve = newFanCurve;
            Store.SaveConfig(e.Cfg);
            // Whatever profile is active is reapplied, since any of the approved profiles, or the
            // global CPU curve, may affect it.
            try { if (e.Active != null) e.ReapplyCurrent(); } catch { }
            // The multi-line change text is flattened to one log line.
            e.Log("Claude's changes applied from profiles.json: " + string.Join(" | ", changes.ToArray()).Replace("\n     ", "; ").Replace("\n", " "));
        }

        /// <summary>Clipboard first, then ask for a file. Never executes anything.</summary>
        public static void ImportFromClipboardOrFile(IWin32Window owner, Engine e)
        {
            TuneCard c = null;
            try
            {
                // Clipboard access can throw, for example while another process holds the
                // clipboard. Any failure just falls through to the file dialog.
                if (Clipboard.ContainsText())
                {
                    string t = Clipboard.GetText();
                    // Settings JSON takes priority over tune-card parsing, so an edited settings
                    // file is never read as a card.
                    if (LooksLikeProfiles(t)) { ApplyProfiles(owner, e, t); return; }
                    c = Parse(t);
                }
            }
            catch { }
            if (c == null)
            {
                using (var ofd = new OpenFileDialog())
                {
                    ofd.Title = "Claude's tune (everyrig-tune.txt or profiles.json)";
                    ofd.Filter = "Claude's tune|*.txt;*.md;*.json|All files|*.*";
                    ofd.InitialDirectory = Downloads;
                    if (ofd.ShowDialog(owner) != DialogResult.OK) return;
                    string ext = Path.GetExtension(ofd.FileName).ToLowerInvariant();
                    // Script and program extensions are refused outright with guidance; the file
                    // is not opened.
                    if (ext == ".ps1" || ext == ".bat" || ext == ".cmd" || ext == ".exe" || ext == ".vbs" || ext == ".js")
                    {
                        // this app never runs anyone's script; the edited JSON is read here as data
                        MessageBox.Show(owner, "EveryRig™ doesn't run scripts or programs, to keep your PC safe." + "\n\n" +
                            "In Claude, ask:" + "\n" + "\"Give me the edited profiles.json as a file to download.\"" + "\n\n" +
                            "Download it and EveryRig™ will show the changes and ask you first.",
                            "EveryRig™ - Import tune from Claude", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        return;
                    }
                    try
                    {
                        // Files of 3,000,000 bytes or more, and files that can't be read, leave c
                        // null and lead to the "No tune found" message.
                        if (new FileInfo(ofd.FileName).Length < 3000000)
                        {
                            string t = File.ReadAllText(ofd.FileName);
                            if (LooksLikeProfiles(t)) { ApplyProfiles(owner, e, t); return; }
                            c = Parse(t);
                        }
                    }
                    catch { }
                }
                if (c == null)
                {
                    MessageBox.Show(owner, "No EveryRig™ tune found in that file." + "\n\n" +
                        "In Claude, ask:" + "\n" + "\"Give me the edited profiles.json as a file to download.\"" + "\n\n" +
                        "Download it and EveryRig™ will show the changes and ask you first.", "EveryRig™");
                    return;
                }
            }
            Apply(owner, e, c);
        }

        /// <summary>
        /// Worked out on every access from the user profile folder plus "Downloads".
        /// </summary>
        public static string Downloads { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads"); } }

        static FileSystemWatcher watcher;
        static FileSystemWatcher watcherJson;
        /// <summary>
        /// Full paths already handled by either watcher. A path is added before the file is read,
        /// so a later create or rename of the same name isn't offered again while the process runs.
        /// The lock is needed because watcher events arrive on thread-pool threads.
        /// </summary>
        static readonly HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public static void WatchDownloads(Engine e, SynchronizationContext ui, Action<TuneCard> ask)
        {
            WatchDownloads(e, ui, ask, null);
        }

        /// <summary>
        /// Sets up up to two watchers on Downloads. The JSON watcher is only created when askJson
        /// is given, and a failure in it is logged without stopping the tune-card watcher. Both
        /// callbacks are posted to ui, so dialogs open on the UI thread.
        /// </summary>
        public static void WatchDownloads(Engine e, SynchronizationContext ui, Action<TuneCard> ask, Action<string> askJson)
        {
            if (askJson != null)
                try
                {
                    if (Available && Directory.Exists(Downloads))
                    {
                        // Only names starting with "profiles" and ending in ".json" are seen.
                        watcherJson = new FileSystemWatcher(Downloads, "profiles*.json");
                        watcherJson.IncludeSubdirectories = false;
                        watcherJson.NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite;
                        FileSystemEventHandler hjson = delegate(object o, FileSystemEventArgs a)
                        {
                            try
                            {
                                string fn = Path.GetFileName(a.FullPath);
                                // Names containing "original" are ignored, so an unedited copy of
                                // the settings file doesn't trigger an import prompt.
                                if (fn.IndexOf("original", StringComparison.OrdinalIgnoreCase) >= 0) return;
                                lock (seen) { if (seen.Contains(a.FullPath)) return; seen.Add(a.FullPath); }
                                // Waits on the event thread so a browser can finish writing the
                                // file before its size is read.
                                Thread.Sleep(800);
                                if (new FileInfo(a.FullPath).Length > 3000000) return;
                                string json = File.ReadAllText(a.FullPath);
                                if (LooksLikeProfiles(json)) ui.Post(delegate(object s) { askJson(json); }, null);
                            }
                            catch { }
                        };
                        watcherJson.Created += hjson;
                        // Renames are handled like creations, since browsers often download under
                        // a temporary name and rename it at the end. RenamedEventArgs.FullPath is
                        // the new name.
                        watcherJson.Renamed += delegate(object o, RenamedEventArgs a) { hjson(o, a); };
                        watcherJson.EnableRaisingEvents = true;
                    }
                }
                catch (Exception ex) { e.Log("Watching Downloads for Claude's profiles failed: " + ex.Message); }
            try
            {
                if (!Available || !Directory.Exists(Downloads)) return;
                // Tune cards arrive as files named "everyrig-tune…"; the extension is checked
                // inside the handler.
                watcher = new FileSystemWatcher(Downloads, "everyrig-tune*.*");
                watcher.IncludeSubdirectories = false;
                watcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite;
                FileSystemEventHandler h = delegate(object o, FileSystemEventArgs a)
                {
                    try
                    {
                        string ext = Path.GetExtension(a.FullPath).ToLowerInvariant();
                        if (ext != ".txt" && ext != ".md") return;                      // never act on scripts, programs or anything else
                        lock (seen) { if (seen.Contains(a.FullPath)) return; seen.Add(a.FullPath); }
                        Thread.Sleep(800);                                              // let the browser finish writing it
                        // A much lower cap than for the JSON file, since a tune card is only a few
                        // short lines.
                        if (new FileInfo(a.FullPath).Length > 200000) return;           // a tune card is ~10 lines
                        TuneCard c = Parse(File.ReadAllText(a.FullPath));
                        // Only a successfully parsed card reaches the UI; the ask callback decides
                        // whether to call Apply.
                        if (c != null) ui.Post(delegate(object s) { ask(c); }, null);
                    }
                    catch { }
                };
                watcher.Created += h;
                watcher.Renamed += delegate(object o, RenamedEventArgs a) { h(o, a); };
                watcher.EnableRaisingEvents = true;
            }
            catch (Exception ex) { e.Log("Watching Downloads for Claude's tunes failed: " + ex.Message); }
        }
    }
}
