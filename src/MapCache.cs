using System;
using System.IO;
using System.Management;
using System.Web.Script.Serialization;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Security.Cryptography;
using System.Drawing;
using System.IO.Compression;



namespace BeastTuner {
    // The trial is over: buy it, enter a key, or exit EveryRig.
    public class TrialEndedForm : Form {
        public TrialEndedForm(Engine e) {
            Ui.FitToScreen(this);
            // Closes with OK only while the form is alive and the licence is actually unlocked; a
            // purchase event that still leaves it locked keeps the dialog open.
            Action buyn = delegate { if (!IsDisposed && !License.Locked) { DialogResult = DialogResult.OK; Close(); } };
            License.Purchased += buyn;
            // License.Changed may fire off the UI thread, so the close is marshalled through
            // BeginInvoke. It is skipped once the handle is gone, and a race with disposal is
            // swallowed.
            Action chng = delegate { try { if (IsHandleCreated && !IsDisposed) BeginInvoke(buyn); } catch { } };
            License.Changed += chng;                         // a key pasted in - continuing closes too, like here
            // Both handlers are on static events; unhooking on close stops a disposed form being
            // kept alive or closed again.
            FormClosed += delegate { License.Purchased -= buyn; License.Changed -= chng; };
            Text = "EveryRig\u2122 - trial ended";
            Icon = IconFactory.LoadAppIcon(0);
            // Layout is placed by hand in scaled pixels, so automatic scaling is turned off to
            // avoid scaling twice.
            AutoScaleMode = AutoScaleMode.None; float uh = Ui.DpiScale(this);
            Func<int, int> px = delegate(int v) { return (int)(v * uh); };

            FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false;
            ShowInTaskbar = true;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = IconFactory.Background; ForeColor = IconFactory.TextColor; Font = new Font("Segoe UI", 11.5f);

            int x = px(28), w = px(560), y = px(24);
            var h = new Label { AutoSize = false, Font = new Font("Segoe UI Semibold", 17f),
                Text = "Your 14-day trial has ended" };
            h.SetBounds(x, y, w, px(40)); Controls.Add(h);
            y += px(48);
            var body = new Label { AutoSize = false, ForeColor = IconFactory.MutedText,
                Text = "EveryRig\u2122 is paused: it isn't tuning anything, and your graphics card and CPU are back at their normal stock settings.\n\n" +
                       "Buy EveryRig\u2122 Pro once to switch everything back on - your games, stages and settings are all still here. One key covers 2 of your PCs." };
            body.SetBounds(x, y, w, px(130)); Controls.Add(body);
            y += px(142);
            var buy = new BigButton("Buy EveryRig\u2122 Pro", "★") { Dock = DockStyle.None, Primary = true, FontPt = 12f };
            var have = new BigButton("I have a key", string.Empty) { Dock = DockStyle.None, FontPt = 12f };
            var exit = new BigButton("Exit EveryRig\u2122", string.Empty) { Dock = DockStyle.None, FontPt = 12f };
            buy.SetBounds(x, y, px(230), px(46));
            have.SetBounds(x + px(242), y, px(160), px(46));
            exit.SetBounds(x + px(414), y, px(146), px(46));
            Controls.Add(buy); Controls.Add(have); Controls.Add(exit);
            // Height is the last row's top, plus button height, plus bottom margin; width is the
            // content width with the left margin on both sides.
            ClientSize = new Size(x * 2 + w, y + px(46) + px(26));

            buy.Click += delegate { if (Support.ConfirmBuy(this, e)) License.StartBuy(); };
            have.Click += delegate {
                using (var lf = new LicenseForm(e)) lf.ShowDialog(this);
                // After the key dialog, an unlocked licence ends this dialog with OK; a cancelled
                // or bad key leaves it open.
                if (!License.Locked) { DialogResult = DialogResult.OK; Close(); }
            };
            // Abort is the only result from this dialog that means exit; OK means licensed.
            exit.Click += delegate { DialogResult = DialogResult.Abort; Close(); };
        }
    }

    // A newer build is available: "Update now" closes this window and hands over to the installer.
    public class UpdateForm : Form {
        public UpdateForm(Engine e, Action installNow) {
            Ui.FitToScreen(this);
            Text = "EveryRig\u2122 update";
            Icon = IconFactory.LoadAppIcon(0);
            AutoScaleMode = AutoScaleMode.None; float uh = Ui.DpiScale(this);
            Func<int, int> px = delegate(int v) { return (int)(v * uh); };
            FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false;
            ShowInTaskbar = true; StartPosition = FormStartPosition.CenterScreen; TopMost = true;
            BackColor = IconFactory.Background; ForeColor = IconFactory.TextColor; Font = new Font("Segoe UI", 11.5f);

            int x = px(28), w = px(520), y = px(24);
            var h = new Label { AutoSize = false, Font = new Font("Segoe UI Semibold", 17f),
                Text = "EveryRig\u2122 " + Updater.NewVersion + " is available" };
            h.SetBounds(x, y, w, px(40)); Controls.Add(h);
            y += px(46);
            // A null or blank notes text hides the "What's new" heading and box, and the rest of
            // the layout moves up.
            string notes = (Updater.Notes ?? string.Empty).Trim();
            if (notes.Length > 0) {
                var ht = new Label { AutoSize = false, ForeColor = IconFactory.MutedText, Font = new Font("Segoe UI Semibold", 11f), Text = "What's new" };
                ht.SetBounds(x, y, w, px(22)); Controls.Add(ht);
                y += px(26);
                var bx = new TextBox { Multiline = true, ReadOnly = true, BorderStyle = BorderStyle.FixedSingle,
                    ScrollBars = ScrollBars.Vertical, BackColor = IconFactory.Background, ForeColor = IconFactory.TextColor,
                    Text = notes, TabStop = false };
                bx.SetBounds(x, y, w, px(150)); Controls.Add(bx);
                y += px(162);
            }
            var body = new Label { AutoSize = false, ForeColor = IconFactory.MutedText,
                Text = "Updating takes a moment. Your games, stages and settings are all kept. EveryRig\u2122 closes, the installer runs, and it starts again by itself." };
            body.SetBounds(x, y, w, px(52)); Controls.Add(body);
            y += px(60);
            var go = new BigButton("Update now", "⬇") { Dock = DockStyle.None, Primary = true, FontPt = 12f };
            var later = new BigButton("Later", string.Empty) { Dock = DockStyle.None, FontPt = 12f };
            go.SetBounds(x, y, px(220), px(46));
            later.SetBounds(x + px(232), y, px(150), px(46));
            Controls.Add(go); Controls.Add(later);
            ClientSize = new Size(x * 2 + w, y + px(46) + px(24));
            // The window closes before the installer handover, so it isn't left on top while the
            // installer runs; a null action just closes.
            go.Click += delegate { Close(); if (installNow != null) installNow(); };
            later.Click += delegate { Close(); };
        }
    }



    // Microsoft Flight Simulator Map Enhancement (community add-on): reads its two small AppSettings JSON
    // files (cache paths, sizes, switches) so the PC check can say whether the add-on is actually caching
    // map tiles or is pointed at a missing folder, and builds a text summary. The sim's own rolling cache
    // is never read - only its size.
    public static class MapCache {
        static string Dir { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "msfs2020-map-enhancement"); } }
        public static string SettingsDir { get { return Directory.Exists(Dir) ? Dir : null; } }

        // One record per installed flavour. CacheOn = disk cache on; CachePath may not exist (then the
        // add-on writes nowhere, and the map is downloaded from the sim again on every flight).
        public class Info {
            public string Sim; public string File;
            public bool CacheOn; public string CachePath; public double CacheGB = -1, UsedGB = -1, FreeGB = -1;
            public bool CacheDirExists;
            public bool DeleteRollingAtStart; public string RollingPath; public bool RollingExists; public double RollingGB = -1;
            public string Store; public string InstalledStore; public bool SimInstalled;
            public string Error;
        }

        public static List<Info> Read() {
            var infos = new List<Info>();
            // Order here is the order of rows in the check and summary: 2024 first, then 2020.
            string[][] sims = { new[] { "MSFS 2024", "AppSettings-2024.json" }, new[] { "MSFS 2020", "AppSettings.json" } };
            foreach (var sim in sims) {
                string path = Path.Combine(Dir, sim[1]);
                // A path that can't be probed counts as absent, so that flavour is left out of the
                // list.
                bool there; try { there = File.Exists(path); } catch { there = false; }
                if (!there) continue;
                var r = new Info { Sim = sim[0], File = path };
                Dictionary<string, object> c;
                try {
                    // Raises the serializer's default length limit so a larger settings file still
                    // parses.
                    var ser = new JavaScriptSerializer { MaxJsonLength = 4194304 };     // file is a few KB; future-proof
                    c = ser.Deserialize<Dictionary<string, object>>(File.ReadAllText(path));
                    r.CacheOn = Bool(c, "EnableDiskCache");
                    r.CachePath = Txt(c, "DiskCachePath");
                    r.CacheGB = Num(c, "DiskCacheSizeGB");
                    r.RollingPath = Txt(c, "RollingCachePath");
                    r.DeleteRollingAtStart = Bool(c, "DeleteRollingCacheWhenStart");
                    r.Store = Txt(c, "GameStore");
                } catch (Exception ex) {
                    // The record is kept with only Sim, File and Error set; Check and Summary test
                    // Error first and skip the other fields.
                    r.Error = ex.Message;        // can't read it (open in another program): say so, don't guess
                    infos.Add(r);
                    continue;
                }
                // Checks run only after a clean parse, so CachePath and RollingPath are the
                // non-null strings from Txt. Any IO error leaves CacheDirExists false.
                try { r.CacheDirExists = r.CachePath.Length > 0 && Directory.Exists(r.CachePath); } catch { }
                if (r.CacheDirExists) {
                    // Used and free space are filled only for an existing folder; otherwise they
                    // stay -1, which the size check and Gb read as unknown.
                    r.UsedGB = DirGB(r.CachePath);
                    // Free space is for the drive holding the cache folder, from its path root.
                    try { r.FreeGB = new DriveInfo(Path.GetPathRoot(r.CachePath)).AvailableFreeSpace / 1073741824.0; } catch { }
                }
                try { r.RollingExists = r.RollingPath.Length > 0 && File.Exists(r.RollingPath);
                    if (r.RollingExists) r.RollingGB = new FileInfo(r.RollingPath).Length / 1073741824.0; } catch { }
                r.InstalledStore = InstalledStoreFor(r.Sim == "MSFS 2024", out r.SimInstalled);
                infos.Add(r);
            }
            return infos;
        }

        // Is the store's sim flavour installed here? Marker folders for the Store (LocalAppData packages)
        // and Steam (roaming AppData) versions.
        static string InstalledStoreFor(bool y2024, out bool found) {
            found = false;
            try {
                string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                string roam = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                bool store = Directory.Exists(Path.Combine(local,
                    y2024 ? "Packages\\Microsoft.Limitless_8wekyb3d8bbwe" : "Packages\\Microsoft.FlightSimulator_8wekyb3d8bbwe"));
                bool steam = Directory.Exists(Path.Combine(roam,
                    y2024 ? "Microsoft Flight Simulator 2024" : "Microsoft Flight Simulator"));
                // found is true if either marker exists, even when the store can't be named.
                found = store || steam;
                // A single store's marker is named; both or neither gives null, which Check treats
                // as "can't tell" and never flags.
                return store && !steam ? "MS Store" : steam && !store ? "Steam" : null;
            } catch { return null; }
        }

        // Shared by the PC check and the summary so both say the same thing.
        // level: 0 fine / 1 worth a look / 2 broken.
        public static List<Tuple<int, string, string>> Check() {
            var rows = new List<Tuple<int, string, string>>();
            foreach (var r in Read()) {
                // A sim whose settings file exists but isn't installed is skipped; an unreadable
                // file is still reported, since SimInstalled is never set on that path.
                if (!r.SimInstalled && r.Error == null) continue;     // no sim there (and we couldn't read it anyway): don't nag
                string what = "Map Enhancement cache (" + r.Sim + ")";
                // An unreadable file is level 1, not 2: the settings themselves are unknown.
                if (r.Error != null) { rows.Add(Tuple.Create(1, what, "Couldn't read its settings file: " + r.Error)); continue; }
                var probs = new List<string>();
                int lvl = 0;
                // The disk cache is the whole point of the tool: off (or pointed nowhere) means every flight
                // re-downloads the maps and terrain loads blurrier, even though the sim's own cache is on.
                if (!r.CacheOn) {
                    lvl = Math.Max(lvl, 1);
                    probs.Add("Disk Cache is off - map tiles aren't saved, so every flight downloads the imagery again and terrain loads slower and blurrier. Turn on Disk Cache in Map Enhancement's settings and pick a folder on a fast drive with room.");
                } else if (!r.CacheDirExists)
                    { lvl = 2; probs.Add("its cache folder " + (r.CachePath.Length > 0 ? "\"" + r.CachePath + "\"" : "(none set)") + " doesn't exist, so map tiles aren't being saved. Create the folder or pick an existing one in Map Enhancement's settings."); }
                else if (r.CacheGB > 0 && r.FreeGB >= 0 && r.FreeGB + Math.Max(0, r.UsedGB) < r.CacheGB)
                    { lvl = Math.Max(lvl, 1); probs.Add("it's set to " + Gb(r.CacheGB) + " but the drive only has room for about " + Gb(r.FreeGB + Math.Max(0, r.UsedGB)) + ". Lower the cache size or free up space on that drive."); }
                // The sim's rolling cache: we never read it (tens of GB of .blobs, no names) - only sizes -
                // so a path whose folder doesn't exist is the checkable thing.
                if (r.RollingPath.Length > 0 && !r.RollingExists && !r.DeleteRollingAtStart && DirMissing(r.RollingPath))
                    { lvl = Math.Max(lvl, 1); probs.Add("it looks for the sim's rolling cache at \"" + r.RollingPath + "\" but that folder doesn't exist. Set the same path as the sim's own Rolling cache setting."); }
                // Store flavour mismatch: Map Enhancement won't find the sim's files at all. (Unknown/none
                // found here is not flagged - we can't tell from the file name alone.)
                if (r.InstalledStore != null && r.Store.Length > 0 && StoreKey(r.Store) != StoreKey(r.InstalledStore))
                    { lvl = Math.Max(lvl, 1); probs.Add("it's set for the " + r.Store + " version but this PC has the " + r.InstalledStore + " version of " + r.Sim + ". Pick the right store in Map Enhancement's settings."); }
                // The row carries the worst level of all problems; the first message leads with a
                // capital and the rest follow after "Also:".
                if (probs.Count > 0) rows.Add(Tuple.Create(lvl, what, char.ToUpper(probs[0][0]) + probs[0].Substring(1) + (probs.Count > 1 ? " Also: " + string.Join(" ", probs.Skip(1).ToArray()) : "")));
                else rows.Add(Tuple.Create(0, what, "On, " + Gb(r.CacheGB) + " at " + r.CachePath +
                    (r.UsedGB >= 0 ? " (" + Gb(r.UsedGB) + " used)" : "") + (r.RollingExists ? "; the sim's rolling cache file is found (" + Gb(r.RollingGB) + ")." : ".")));
            }
            return rows;
        }

        // Text for the report: what's configured and what it is actually using. null if not installed here.
        public static string Summary() {
            var infos = Read();
            // No settings file for either flavour means the add-on isn't set up here, so the
            // report leaves the section out.
            if (infos.Count == 0) return null;
            var sb = new StringBuilder();
            sb.AppendLine("MSFS Map Enhancement - cache settings (from " + Dir + ") and what is on disk");
            foreach (var r in infos) {
                sb.AppendLine();
                sb.AppendLine("== " + r.Sim + "  (" + Path.GetFileName(r.File) + ")");
                if (r.Error != null) { sb.AppendLine("could not read: " + r.Error); continue; }
                sb.AppendLine("Disk Cache (map tiles): " + (r.CacheOn ? "ON" : "OFF") + ", size limit " + Gb(r.CacheGB) + ", folder " +
                    (r.CachePath.Length > 0 ? r.CachePath : "(none)") + (r.CacheDirExists ? " - exists" : " - MISSING"));
                if (r.CacheDirExists) sb.AppendLine("  folder holds " + Gb(r.UsedGB) + " now (rolling cache file included if it sits there), drive free " + Gb(r.FreeGB));
                sb.AppendLine("Sim rolling cache path set in Map Enhancement: " + (r.RollingPath.Length > 0 ? r.RollingPath : "(none)") +
                    (r.RollingPath.Length > 0 ? (r.RollingExists ? " - file found, " + Gb(r.RollingGB) : " - no file there now" + (r.DeleteRollingAtStart ? " (normal right after Map Enhancement starts - it deletes it, the sim makes a new one)" : "")) : ""));
                sb.AppendLine("Delete rolling cache when Map Enhancement starts: " + (r.DeleteRollingAtStart ? "yes" : "no"));
                sb.AppendLine("Game store set in Map Enhancement: " + (r.Store.Length > 0 ? r.Store : "(not set)") + "; installed on this PC: " + (r.InstalledStore ?? "unknown (both or neither found)"));
            }
            sb.AppendLine();
            sb.AppendLine("The sim's own rolling cache size and path are set in the sim (MSFS 2024: Settings > General > Online/Data > Rolling cache;");
            sb.AppendLine("MSFS 2020: Options > General > Data). They are not stored in UserCfg.opt, so ask the user for a screenshot of that page if needed.");
            sb.AppendLine("PC check result:");
            // The levels map to tags: 0 is [OK], 1 is [LOOK], anything else is [FIX].
            foreach (var row in Check()) sb.AppendLine((row.Item1 == 0 ? "[OK]  " : row.Item1 == 1 ? "[LOOK] " : "[FIX] ") + row.Item2 + " - " + row.Item3);
            return sb.ToString();
        }

        // True when the folder that should hold the file isn't there (or the path has no folder part).
        static bool DirMissing(string p) { try { string root = Path.GetDirectoryName(p); return string.IsNullOrEmpty(root) || !Directory.Exists(root); } catch { return false; } }
        /// <summary>
        /// Folds store names to one key so "Steam" and "steam" match, and "MS Store", "Xbox" or any
        /// text holding "ms" all become "ms". Anything else is compared as lower-cased text.
        /// </summary>
        static string StoreKey(string s) { s = (s ?? string.Empty).ToLowerInvariant(); return s.Contains("steam") ? "steam" : (s.Contains("store") || s.Contains("xbox") || s.Contains("ms") ? "ms" : s); }
        // GB with a sensible precision: above 10 GB we show a whole number (a 50 GB limit isn't "50.0").
        static string Gb(double v) { return v < 0 ? "?" : v >= 10 ? Math.Round(v).ToString("0") + " GB" : v.ToString("0.0") + " GB"; }
        /// <summary>
        /// Never returns null, so callers can test .Length on CachePath, RollingPath and Store
        /// without a null check.
        /// </summary>
        static string Txt(Dictionary<string, object> c, string k) { object v; return c.TryGetValue(k, out v) && v != null ? v.ToString().Trim() : string.Empty; }
        /// <summary>
        /// Only a real JSON true counts as on; a string "true", a number or a missing key all read
        /// as off.
        /// </summary>
        static bool Bool(Dictionary<string, object> c, string k) { object v; return c.TryGetValue(k, out v) && v is bool && (bool)v; }
        /// <summary>
        /// A missing key, a null or a value Convert can't turn into a number gives -1, which Gb
        /// prints as "?" and the size checks treat as unknown.
        /// </summary>
        static double Num(Dictionary<string, object> c, string k) { try { object v; return c.TryGetValue(k, out v) && v != null ? Convert.ToDouble(v) : -1; } catch { return -1; } }

        // Folder size in GB; counting stops after 200k files so a huge cache on a slow drive can't stall
        // starting the tuner.
        static double DirGB(string path) {
            long b = 0; int n = 0;
            try {
                foreach (FileInfo f in new DirectoryInfo(path).EnumerateFiles("*", SearchOption.AllDirectories)) {
                    try { b += f.Length; } catch { }
                    // The cap counts files, not bytes: past 200,000 files the size returned is
                    // only what was summed so far, so it can be low.
                    if (++n > 200000) break;
                }
            } catch { return -1; }
            // Bytes to binary GB: 53,687,091,200 bytes / 1,073,741,824 = 50.0.
            return b / 1073741824.0;
        }
    }
}
