using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace BeastTuner
{
  // Saving/loading profiles.json, keeping backups and trimming logs.
  public static class Store
  {
    // Folder the app writes to. Normally next to the exe.
    public static string Dir = AppDomain.CurrentDomain.BaseDirectory;

    // Set when profiles.json did not exist yet, ie. a fresh install.
    public static bool FirstRun;

    // When LoadConfig had to repair an invalid stored fan curve, this holds the
    // curve that was there so Beast Mode can explain (once) why its curve
    // reverted to the stock default - a silent fan-control change otherwise.
    public static string CurveFixed;

    public static string ConfigPath { get { return Path.Combine(Dir, "profiles.json"); } }
    public static string StatePath { get { return Path.Combine(Dir, "state.json"); } }
    // In a folder that can't be written the path is still given; writing into it fails where it is tried.
    public static string LogDir { get { var d = Path.Combine(Dir, "logs"); try { Directory.CreateDirectory(d); } catch { } return d; } }

    static JavaScriptSerializer Serializer()
    {
      // The default limit (2 MB) is a DoS guard; a generously imported profiles
      // file can exceed it and then fail to load for no visible reason.
      return new JavaScriptSerializer { MaxJsonLength = 10000000 };
    }

    public static AppConfig LoadConfig(out string error)
    {
      error = null;
      // A missing file is a fresh install: defaults are written at once so later loads take the
      // normal path. In a folder that can't be written, the app runs on the defaults unsaved.
      if (!File.Exists(ConfigPath))
      {
        FirstRun = true;
        var fresh = AppConfig.Defaults();
        Persist(fresh);
        return fresh;
      }
      AppConfig cfg = null;
      Exception lastRead = null;
      // Antivirus has an empty file or a half-written one open for a moment.
      // Retry a few times before giving up on the file.
      for (int attempt = 0; attempt < 25 && cfg == null; attempt++)
      {
        // 400 ms gives on-access scanning time to release the file; with 25
        // tries that is ~10 s.
        // Permission errors are the same transient case (a scanner briefly
        // holding the file) - 3 retries, then move on. DirectoryNotFound /
        // FileNotFound stay out: the file really is not there.
        if (attempt >= 4 && !(lastRead is IOException) && !(lastRead is UnauthorizedAccessException)) break;
        // No wait before the first try; every retry waits 400 ms, so a healthy file loads without
        // delay.
        if (attempt > 0) System.Threading.Thread.Sleep(400);
        // Any parse or read failure, including an empty file or one with no profiles, lands in
        // lastRead and triggers another try.
        try { cfg = Parse(File.ReadAllText(ConfigPath)); lastRead = null; }
        catch (Exception ex) { cfg = null; lastRead = ex; }
      }
      // A file that parses but fails in Heal goes the same way as an unreadable one, to the backup
      // or defaults.
      if (cfg != null) { try { return Heal(cfg); } catch (Exception ex) { lastRead = ex; } }
      return Unreadable(lastRead, out error);
    }

    static AppConfig Parse(string json)
    {
      var cfg = Serializer().Deserialize<AppConfig>(json);
      // A fine-looking file with no profiles is just as unusable as one that does not
      // parse - treat it as such so the recovery path (backup / defaults) runs.
      if (cfg == null || cfg.Profiles == null || cfg.Profiles.Count == 0) throw new Exception("no profiles in file");
      return cfg;
    }

    // Put the bad file aside and bring the app back up on the newest backup, or on
    // defaults. Never freeze with no UI because one file is damaged.
    static AppConfig Unreadable(Exception err, out string error)
    {
      string why = err != null ? err.Message : "unknown error";
      string saved = null;
      string keepFailed = null;
      // Keep the unreadable file under a name that carries the date.
      try
      {
        DateTime now = DateTime.Now;
        string tag = now.ToString("yyyyMMdd-HHmmss");
        string keepPath = Path.Combine(Dir, "profiles.unreadable-" + tag + ".json");
        int n = 2;
        while (File.Exists(keepPath)) keepPath = Path.Combine(Dir, "profiles.unreadable-" + tag + "-" + n++ + ".json");
        try { File.Copy(ConfigPath, keepPath, false); saved = Path.GetFileName(keepPath); }
        catch (Exception keepEx)
        {
          // Folder is read-only, or another process holds the file open: say
          // exactly what was not saved, and remember the path so the next save
          // can complete the promise.
          keepFailed = keepEx.Message;
          // The name is reported even though the copy failed, because SaveConfig retries it before
          // overwriting profiles.json.
          _badCopyPending = keepPath;
          saved = Path.GetFileName(keepPath);
        }
      }
      catch (Exception keepEx) { keepFailed = keepEx.Message; }
      // Three outcomes: copy kept, no copy and no path chosen, or copy pending until the next
      // save.
      string keep = keepFailed == null ? " The unreadable file was kept as " + saved + "."
        : saved == null ? " A copy of the unreadable file could not be made (" + keepFailed + ")."
        : " A copy of the unreadable file could not be made yet (" + keepFailed + "); it is copied to " + saved + " before profiles.json is ever written.";

      try
      {
        string backupDir = Path.Combine(Dir, "backups");
        if (Directory.Exists(backupDir))
        {
          // Newest backups first; the write time is the truth of the order.
          var files = Directory.GetFiles(backupDir, "profiles-*.json");
          // Backups that fail to parse or heal are skipped; the first one that works wins, even if
          // it is older.
          foreach (var f in files.OrderByDescending(path => File.GetLastWriteTimeUtc(path)))
          {
            AppConfig b;
            try { b = Heal(Parse(File.ReadAllText(f))); }
            catch { continue; }
            string writeNote = "";
            // A failed write still returns the backup, so the app runs on it and only the disk
            // copy stays damaged.
            try { SaveConfig(b); }
            catch (Exception writeEx) { writeNote = " (not written to profiles.json yet: " + writeEx.Message + ")"; }
            error = "profiles.json could not be read (" + why + "). Your settings were restored from backup " + Path.Combine("backups", Path.GetFileName(f)) + writeNote + "." + keep;
            return b;
          }
        }
      }
      catch { }

      // Reached when there is no backups folder, no readable backup, or the backup scan itself
      // threw.
      error = "profiles.json could not be read (" + why + ") and no usable backup was found in backups\\. Built-in defaults are used." + keep;
      return AppConfig.Defaults();
    }

    static AppConfig Heal(AppConfig config)
    {
      if (config.Settings == null) config.Settings = new AppSettings();
      // A file without stages gets the whole built-in set; later code looks stages up by name.
      if (config.Stages == null || config.Stages.Count == 0) config.Stages = AppConfig.Defaults().Stages;
      // Who tunes the CPU, per stage. Older config files have neither the preset
      // list nor the per-stage setting, and their stages were hand-tuned with
      // Intel XTU - so an empty setting means CPU belongs to the user, and a
      // missing preset list gets filled in with examples.
      bool touchedCpu = false;
      if (config.CpuPresets == null || config.CpuPresets.Count == 0)
      {
        config.CpuPresets = AppConfig.DefaultCpuPresets();
        touchedCpu = true;
        // Recommended presets are only assigned when the preset list itself was missing, not on
        // every load.
        AppConfig.AssignRecommended(config);
      }
      foreach (var s in config.Stages)
      {
        if (s.CpuPreset == null) { s.CpuPreset = AppConfig.StageCpu(s.Name); touchedCpu = true; }
      }
      // New built-in stages: append any built-in that is not in the file by
      // name, not by count.
      foreach (var d in AppConfig.Defaults().Stages)
      {
        // Matching by name means a user's renamed or reordered stages do not block a new built-in
        // from being added.
        if (config.FindStage(d.Name) == null) { config.Stages.Add(d); touchedCpu = true; }
      }
      // Older files have no profile-level CPU preset either, same meaning.
      foreach (var p in config.Profiles) if (p.CpuPreset == null) p.CpuPreset = "";
      // Write back once if anything was missing, so a hand-edit that drops the
      // list is healed on disk and not just in memory every launch.
      if (touchedCpu) Persist(config);
      // Some fields only exist on newer versions. Older config files leave them
      // null, and code that iterates them then breaks, which is worse than
      // missing a feature in an old profiles.json.
      foreach (Profile p in config.Profiles)
      {
        if (p.Exes == null) p.Exes = new List<string>();
        if (p.CloseApps == null) p.CloseApps = new List<string>();
        if (p.Stage == null) p.Stage = "stock";
        if (p.FanMode == null) p.FanMode = "auto";
        if (p.FanCurve == null) p.FanCurve = "";
        if (p.PowerPlan == null) p.PowerPlan = "";
        if (p.Priority == null) p.Priority = "Normal";
        if (p.OpenXrRuntime == null) p.OpenXrRuntime = "";
        if (p.MinDriver == null) p.MinDriver = "";
        if (p.MaxDriver == null) p.MaxDriver = "";
        if (p.Addons == null) p.Addons = new List<Addon>();
      }
      if (config.Settings.AlsoBoost == null) config.Settings.AlsoBoost = new List<string>();
      if (string.IsNullOrEmpty(config.Settings.CpuFanCurve)) config.Settings.CpuFanCurve = AppSettings.DefaultCpuFanCurve;
      // Keep the CPU taming on for existing installs: the setting rides along with
      // the config file and no app update replaces the file, so shipping a new default
      // alone would never reach anyone already using the app.
      if (!config.Settings.CpuFanCurveOn) { config.Settings.CpuFanCurveOn = true; Persist(config); }
      // A stored curve that fails the safety check is replaced by the stock default;
      // CurveFixed keeps the old one so Beast Mode can explain the change.
      if (!AppSettings.SafeCpuCurve(config.Settings.CpuFanCurve)) { CurveFixed = config.Settings.CpuFanCurve; config.Settings.CpuFanCurve = AppSettings.DefaultCpuFanCurve; Persist(config); }
      // Missing or out of range: fall back to 90.
      if (config.Settings.CpuTempLimitC < 70 || config.Settings.CpuTempLimitC > 95) config.Settings.CpuTempLimitC = 90;
      // Lists from newer versions; an older file leaves them null.
      if (config.Settings.IgnoredPrograms == null) config.Settings.IgnoredPrograms = new List<string>();
      if (config.Settings.CloseInGames == null) config.Settings.CloseInGames = new List<string>();
      // One-time upgrades. Settings.SettingsRev records which of them already
      // ran for this file.
      if (config.Settings.SettingsRev < 1)
      {
        // Each SettingsRev step runs once: the number is saved with the file, so a later load
        // skips it.
        config.Settings.BatteryQuiet = false;
        config.Settings.SettingsRev = 1;
        Persist(config);
      }
      if (config.Settings.SettingsRev < 2)
      {
        // Take the game database's verdict on every profile that already exists.
        foreach (Profile p in config.Profiles)
        {
          if (p == null || p == config.Desktop) continue;
          DbTitle dbt = GameDb.For(p);
          if (dbt == null) continue;
          // A database entry with no policy counts as "full".
          p.Policy = dbt.policy ?? "full";
          // A hand-picked stage is never moved; only profiles still following
          // the auto-stage, and only when the database says hands-off AND the
          // built-in stage of that name exists.
          if (p.StageAuto && dbt.policy == "hands-off" && config.FindStage("hands-off") != null)
            p.Stage = "hands-off";
        }
        config.Settings.SuggestPrograms = true;
        config.Settings.SettingsRev = 2;
        Persist(config);
      }
      if (config.Settings.SettingsRev < 3)
      {
        // Only adopt the database's verdict for a profile that has no policy yet.
        foreach (Profile p in config.Profiles)
        {
          // Unlike rev 2, an existing policy is kept, and so is the desktop profile.
          if (p == null || p == config.Desktop || !string.IsNullOrEmpty(p.Policy)) continue;
          DbTitle dbt = GameDb.For(p);
          if (dbt != null) p.Policy = dbt.policy ?? "full";
        }
        config.Settings.SettingsRev = 3;
        Persist(config);
      }
      if (config.Settings.SettingsRev < 4)
      {
        // Strip database-written lines from the notes once.
        foreach (Profile p in config.Profiles)
          if (p != null && !string.IsNullOrEmpty(p.Notes))
            p.Notes = AppConfig.StripDbLines(p.Notes);
        config.Settings.SettingsRev = 4;
        Persist(config);
      }
      // Exe lists get a cleanup; the file is only written when something changed.
      {
        bool changed = false;
        foreach (Profile p in config.Profiles)
        {
          // Only profiles whose notes mark them as scanned are touched; hand-made exe lists stay
          // as they are.
          if (p.Exes == null || p.Exes.Count < 2 || p.Notes == null) continue;
          if (p.Notes.IndexOf("Added by Scan", StringComparison.OrdinalIgnoreCase) < 0) continue;
          // Keep only the exes a human would call the game: not patcher,
          // redist, crash handler or anti-cheat - and, when any remain,
          // not a launcher or a "play..." stub either.
          List<string> tidy = p.Exes.Where(e => !GameScanner.IsJunk(SystemOps.Norm(e))).ToList();
          var named = tidy.Where(e => e.IndexOf("launcher", StringComparison.OrdinalIgnoreCase) < 0
            && !e.StartsWith("play", StringComparison.OrdinalIgnoreCase)).ToList();
          // Launcher and play filtering applies only if something else remains, so a launcher-only
          // game keeps its launcher.
          if (named.Count > 0) tidy = named;
          // An empty result never replaces the list; a profile is never left with no exes.
          if (tidy.Count > 0 && tidy.Count != p.Exes.Count) { p.Exes = tidy; changed = true; }
        }
        // SteamVR's own apps are never games - purge them from every profile
        // that still stores them, so SteamVR is not started (or closed) like a game.
        foreach (Profile p in config.Profiles)
          if (p.Exes != null && p.Exes.RemoveAll(e => GameScanner.NeverGame.Contains(SystemOps.Norm(e))) > 0) changed = true;
        if (changed) Persist(config);
        // Defaults for the 2.0 Settings fields (existing configs deserialize
        // with these null, and the UI and heal code iterate them)
        if (config.Settings.ExtraGameFolders == null) config.Settings.ExtraGameFolders = new List<string>();
        if (config.Settings.ExtraLibraryFolders == null) config.Settings.ExtraLibraryFolders = new List<string>();
        if (config.Settings.CatchAllProfile == null) config.Settings.CatchAllProfile = "";
        // If an earlier build added its own streaming tool to any close list,
        // take it back out.
        {
          bool closeChanged = false;
          foreach (Profile p in config.Profiles)
            if (p.CloseApps != null && p.CloseApps.RemoveAll(e => string.Equals(SystemOps.Norm(e), "anycam", StringComparison.OrdinalIgnoreCase)) > 0) closeChanged = true;
          if (closeChanged) Persist(config);
        }
        // Retire the old catch-all profile: split each of its exes back out
        // into its own game profile, once, with the notes saying so.
        if (config.Settings.CatchAllProfile.Length > 0)
        {
          Profile legacy = config.Find(config.Settings.CatchAllProfile);
          // Cleared before splitting so the retirement happens only once, even if the profile was
          // not found.
          config.Settings.CatchAllProfile = "";
          if (legacy != null && legacy != config.Desktop)
          {
            int at = config.Profiles.IndexOf(legacy);
            config.Profiles.Remove(legacy);
            foreach (string exe in legacy.Exes)
            {
              string n = SystemOps.Norm(exe);
              if (n.Length == 0 || GameScanner.NeverGame.Contains(n)) continue;
              // An exe already owned by another profile is not split out, so no exe ends up in two
              // profiles.
              if (config.Profiles.Any(p => p.Exes.Any(e => string.Equals(SystemOps.Norm(e), n, StringComparison.OrdinalIgnoreCase)))) continue;
              string name = AppConfig.NiceExeName(n);
              // A name clash gets the exe in brackets, for example "Foo (foo)", to keep profile
              // names unique.
              if (config.Find(name) != null) name += " (" + n + ")";
              Profile np = config.NewGameProfile(name, new string[] { exe }, legacy);
              np.Notes = "Split out of the old 'Other VR / games' profile (1.7).";
              // New profiles take the old profile's slot in order; the clamp keeps the index in
              // range after removal.
              config.Profiles.Insert(Math.Min(Math.Max(at, 0), config.Profiles.Count), np);
              at++;
            }
          }
          Persist(config);
        }
      }
      return config;
    }

    // Best effort save right after healing, so only the heal itself repeats the
    // work if a read-only folder makes the save fail this time.
    static void Persist(AppConfig c) { try { SaveConfig(c); } catch { } }

    public static void SaveConfig(AppConfig c)
    {
      string json = Pretty(Serializer().Serialize(c));
      // A new profiles.json may only be written once the unreadable file is
      // safely kept - see the failed copy in Unreadable.
      if (_badCopyPending != null)
      {
        // With no profiles.json there is nothing to preserve, so the pending copy is dropped.
        if (!File.Exists(ConfigPath)) { _badCopyPending = null; }
        else
        {
          try
          {
            // A copy made earlier by someone else is not overwritten; the promise counts as kept.
            if (!File.Exists(_badCopyPending)) File.Copy(ConfigPath, _badCopyPending, false);
            _badCopyPending = null;
          }
          catch (Exception ex) { throw new IOException("profiles.json was not saved: the unreadable original could not be kept as " + Path.GetFileName(_badCopyPending) + " (" + ex.Message + ")", ex); }
        }
      }
      // If WriteAtomic throws, no daily backup is made, so backups only hold content that was
      // saved.
      WriteAtomic(ConfigPath, json);
      // One copy per day, thinned out by Prune.
      try
      {
        string bdir = Path.Combine(Dir, "backups");
        string copy = Path.Combine(bdir, "profiles-" + DateTime.Now.ToString("yyyyMMdd") + ".json");
        // The first save of a day sets that day's backup; later saves that day do not update it.
        if (!File.Exists(copy)) { Directory.CreateDirectory(bdir); File.WriteAllText(copy, json, new UTF8Encoding(false)); Prune(bdir); }
      }
      catch { }
    }

    // Grandfather-father-son: the newest fourteen daily copies, then one per
    // week for half a year.
    static void Prune(string bdir)
    {
      // Substring(9) drops "profiles-"; names that are not eight digits are left alone and never
      // pruned.
      var files = Directory.GetFiles(bdir, "profiles-*.json")
        .Select(f => new { f, d = Path.GetFileNameWithoutExtension(f).Substring(9) })
        .Where(x => x.d.Length == 8 && x.d.All(char.IsDigit))
        .OrderByDescending(x => x.d)
        .ToList();
      var cal = CultureInfo.InvariantCulture.Calendar;
      var weekOnDisk = new HashSet<string>();
      DateTime halfYear = DateTime.Now.AddDays(-183);
      // The 14 newest dates are always kept; from the 15th on, the newest file of each week within
      // 183 days survives.
      for (int i = 14; i < files.Count; i++)
      {
        DateTime d;
        if (!DateTime.TryParseExact(files[i].d, "yyyyMMdd", null, DateTimeStyles.None, out d)) continue;
        // Week keys pair the calendar year with the ISO-style week, so late-December days can
        // share a key with a different week.
        string wk = d.Year + "-" + cal.GetWeekOfYear(d, CalendarWeekRule.FirstFourDayWeek, DayOfWeek.Monday);
        if (d >= halfYear && weekOnDisk.Add(wk)) continue;
        try { File.Delete(files[i].f); } catch { }
      }
    }

    // One snapshot of every file a failed switch could leave torn apart,
    // taken before the config is saved. Rolling: the last ten
    // (before-*.json + state.json pair) are kept.
    public static void SnapshotBeforeChange(string why)
    {
      try
      {
        string bdir = Path.Combine(Dir, "backups");
        Directory.CreateDirectory(bdir);
        // The reason text goes into the file name, so anything other than word characters, dots
        // and dashes becomes "_".
        string t = DateTime.Now.ToString("yyyyMMdd-HHmm") + "-" + Regex.Replace(why ?? "change", @"[^\w\.\-]", "_");
        if (File.Exists(ConfigPath)) File.Copy(ConfigPath, Path.Combine(bdir, "before-" + t + ".json"), true);
        if (File.Exists(StatePath)) File.Copy(StatePath, Path.Combine(bdir, "before-" + t + ".state.json"), true);
        // Names start with a sortable timestamp, so descending name order is newest first; state
        // files are excluded and deleted with their pair.
        var old = Directory.GetFiles(bdir, "before-*.json").Where(f => !f.EndsWith(".state.json")).OrderByDescending(f => f).ToList();
        foreach (var f in old.Skip(10))
        {
          try
          {
            File.Delete(f);
            string st = f.Substring(0, f.Length - ".json".Length) + ".state.json";
            if (File.Exists(st)) File.Delete(st);
          }
          catch { }
        }
      }
      catch { }
    }

    // When CleanLogs last ran, in UTC so it does not jump with the system clock.
    public static DateTime LastLogClean = DateTime.MinValue;

    // Date-named logs older than the retention window, plus anything bloated.
    public static void CleanLogs()
    {
      LastLogClean = DateTime.UtcNow;
      try
      {
        DateTime cutoff = DateTime.Now.AddDays(-30);
        string dir = LogDir;
        foreach (string pat in new[] { "beastlog-*.csv", "featuretest-*.txt", "selftest-*.txt" })
          foreach (string f in Directory.GetFiles(dir, pat))
          {
            try { if (File.GetLastWriteTime(f) < cutoff) File.Delete(f); } catch { }
          }
        {
          // Per-session dumps in logs/sessions rotate on the same schedule
          string sdir = Path.Combine(dir, "sessions");
          if (Directory.Exists(sdir))
            foreach (string f in Directory.GetFiles(sdir))
              try { if (File.GetLastWriteTime(f) < cutoff) File.Delete(f); } catch { }
          foreach (string f in new[] { "app-errors.log" }) TrimLog(Path.Combine(dir, f));
        }
      }
      catch { }
    }

    // Any log that has grown past ~5 MB is cut back to its most recent ~1 MB.
    public static void TrimLog(string path)
    {
      try
      {
        FileInfo fi = new FileInfo(path);
        // Files under 5 MB (5242880 bytes) are left alone; larger ones keep their last 1 MB
        // (1048576 bytes).
        if (!fi.Exists || fi.Length < 5242880) return;
        byte[] tail;
        using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
        {
          long keep = 1048576;
          fs.Seek(-keep, SeekOrigin.End);
          tail = new byte[keep];
          int got = 0;
          while (got < keep) { int n = fs.Read(tail, got, (int)keep - got); if (n <= 0) break; got += n; }
        }
        // Cut at a line boundary
        int nl = Array.IndexOf(tail, (byte)10);
        byte[] marker = Encoding.UTF8.GetBytes("(older lines removed " + DateTime.Now.ToString("yyyy-MM-dd") + " - logs are kept small automatically)\r\n");
        using (FileStream fs = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.ReadWrite))
        {
          fs.Write(marker, 0, marker.Length);
          fs.Write(tail, nl + 1, tail.Length - nl - 1);
        }
      }
      catch { }
    }

    // The profiles.json text as-is, pretty-printed - the same Pretty the saver uses
    public static string ExportJson(AppConfig c) { return Pretty(Serializer().Serialize(c)); }
    // Parse an exported/shared profiles file; throws if it is not one
    public static AppConfig ParseImport(string json)
    {
      AppConfig c = Serializer().Deserialize<AppConfig>(json);
      // Unlike Parse, an import must also carry stages; it is not healed here.
      if (c == null || c.Profiles == null || c.Profiles.Count == 0 || c.Stages == null)
        throw new Exception("this is not a profiles file");
      return c;
    }

    public static AppState LoadState()
    {
      try
      {
        if (File.Exists(StatePath))
        {
          AppState s = Serializer().Deserialize<AppState>(File.ReadAllText(StatePath));
          // Mirror Heal: null collections are a legal state.json from an older
          // version, and live code iterates them - restoring settings must
          // never itself be the thing that crashes the app.
          if (s != null)
          {
            if (s.TweakBackup == null) s.TweakBackup = new Dictionary<string, string>();
            if (s.CpuTouched == null) s.CpuTouched = new List<uint>();
            if (s.HardwareFingerprint == null) s.HardwareFingerprint = "";
            return s;
          }
        }
      }
      catch { }
      // A missing, unreadable or empty state file gives a fresh state instead of an error.
      return new AppState();
    }

    public static void SaveState(AppState s)
    {
      // Best effort: a failed write leaves the last state on disk intact.
      try { WriteAtomic(StatePath, Pretty(Serializer().Serialize(s))); }
      catch { }
    }

    // Pending copy of the unreadable profiles.json , see Unreadable/SaveConfig.
    static string _badCopyPending;

    static void WriteAtomic(string path, string text)
    {
      // stage in the destination folder, never the temp folder:
      // File.Move/Replace cannot cross volumes
      string tmp = path + ".tmp";
      File.WriteAllText(tmp, text, new UTF8Encoding(false));
      // Replace swaps the file in one step, so a reader sees either the old or the new file, never
      // a half-written one.
      if (File.Exists(path)) File.Replace(tmp, path, null);
      else File.Move(tmp, path);
    }

    // Minimal pretty-printer so profiles.json stays readable and diff-friendly
    public static string Pretty(string json)
    {
      StringBuilder sb = new StringBuilder();
      int indent = 0;
      bool inStr = false;
      for (int i = 0; i < json.Length; i++)
      {
        char ch = json[i];
        // An escaped character is copied as a pair, so an escaped quote does not end the string.
        if (ch == '\\' && inStr && i + 1 < json.Length) { sb.Append(ch).Append(json[i + 1]); i++; continue; }
        if (ch == '"') { inStr = !inStr; sb.Append(ch); continue; }
        if (inStr) { sb.Append(ch); continue; }
        switch (ch)
        {
          case '{': case '[':
            // Empty {} or [] stay on one line instead of opening an indented block.
            if (i + 1 < json.Length && (json[i + 1] == '}' || json[i + 1] == ']')) { sb.Append(ch).Append(json[i + 1]); i++; break; }
            indent++; sb.Append(ch).AppendLine().Append(new string(' ', indent * 2)); break;
          case '}': case ']':
            indent--; sb.AppendLine().Append(new string(' ', indent * 2)).Append(ch); break;
          case ',': sb.Append(ch).AppendLine().Append(new string(' ', indent * 2)); break;
          case ':': sb.Append(": "); break;
          default: sb.Append(ch); break;
        }
      }
      return sb.ToString();
    }
  }
}
