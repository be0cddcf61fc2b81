/*
 * Holds the configuration model and the lookups and builders over it. StagePreset holds GPU
 * offsets, a clock cap, a voltage offset and a linked CPU preset name. CpuPreset is a list of
 * pattern-matched CPU control values. Profile is one game or program rule, AppSettings holds
 * PC-wide options, and AppState is a runtime record. AppConfig owns the lists and resolves stages,
 * profiles and CPU presets by name, case-insensitively. New profiles start in NewGameProfile,
 * which copies a template; callers then adjust fields, add the profile to Profiles, and pass it to
 * AssignRecommended or to BaseTune.MarkPending and GameDb.Apply. Defaults builds a fresh config
 * from Tuner output for the "balanced" level and adds a single Desktop profile.
 */
using System;
using System.Text.RegularExpressions;
using System.Diagnostics;
using System.Security.Principal;
using System.Windows.Forms;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Web.Script.Serialization;
using Microsoft.Win32;
using System.ServiceProcess;
using System.Management;

namespace BeastTuner
{
    // ---- Data model -------------------------------
    public class StagePreset
    {
        /// <summary>
        /// Stages are looked up by this name, case-insensitively, in AppConfig.FindStage, so two
        /// stages whose names differ only in case shadow each other.
        /// </summary>
        public string Name { get; set; }
        public string Description { get; set; }
        /// <summary>
        /// MakeStage fills these from its arguments and leaves VoltOffsetMv at 0.
        /// </summary>
        public int CoreOffsetMHz { get; set; }
        public int MemOffsetMHz { get; set; }
        public int MaxClockMHz { get; set; }     // 0 = leave alone
        public int VoltOffsetMv { get; set; }    // core voltage offset in millivolts
        public string CpuPreset { get; set; }    // CpuPreset NAME to switch on entering this stage; empty = stock
    }

    // A named set of CPU control changes; Settings are matched to XTU controls by XtuBridge.Resolve.
    public class CpuPreset
    {
        /// <summary>
        /// Settings is never null after construction, so MakePreset can call AddRange without a
        /// check.
        /// </summary>
        public CpuPreset() { Settings = new List<CpuSetting>(); }
        public string Name { get; set; }
        public string Description { get; set; }
        public List<CpuSetting> Settings { get; set; }
    }

    /// <summary>
    /// One CPU control change; DefaultCpuPresets builds these from the Rx* patterns in AppConfig
    /// with values such as "-30mV" or "+1".
    /// </summary>
    public class CpuSetting
    {
        public string Control { get; set; }     // case-insensitive regex on the XTU control name
        public string Value { get; set; }       // "-30mV", "200W", "+1", "default"
    }

    // An extra program EveryRig starts with a game (and can stop when the game exits).
    public class Addon
    {
        /// <summary>
        /// Path starts empty rather than null, and a new add-on is enabled until cleared.
        /// </summary>
        public Addon() { Path = string.Empty; Enabled = true; }
        public string Path { get; set; }    // program path or URL, same rules as Launch
        public bool Before { get; set; }    // start before the game instead of after
        public bool CloseWithGame { get; set; } // close it when the profile is switched off
        public bool Enabled { get; set; }   // default TRUE (set in the constructor)
        public int DelaySec { get; set; } // extra wait before THIS add-on
    }

    // A game/app match rule.
    public class Profile
    {
        /// <summary>
        /// Lists and most strings get non-null defaults here. Name, CpuPreset, Launch, Policy and
        /// the Mod* strings stay null, which is why readers such as EffectiveCpu test them with
        /// IsNullOrEmpty and NewGameProfile applies ?? to CpuPreset.
        /// </summary>
        public Profile()
        {
            Exes = new List<string>();
            CloseApps = new List<string>();
            Addons = new List<Addon>();
            // Default gap between add-ons is 5 seconds; a per-add-on DelaySec is extra on top.
            AddonDelaySec = 5;
            // "stock" is only the starting value; NewGameProfile and AssignRecommended replace it
            // for games.
            Stage = "stock";
            FanMode = "auto";
            // Six points rising from 30% at 40 degrees to 100% at 82 degrees.
            FanCurve = "40:30, 55:40, 65:55, 72:70, 78:85, 82:100";
            PowerPlan = string.Empty;
            Priority = "Normal";
            OpenXrRuntime = string.Empty;   // empty = leave the OpenXR runtime alone
            MinDriver = string.Empty;       // empty = no minimum
            MaxDriver = string.Empty;       // empty = none
            Notes = string.Empty;
            VrStage = string.Empty;         // empty = keep the normal stage
            ResetBackoff = string.Empty;
            VrResetBackoff = string.Empty;
        }

        /// <summary>
        /// Find returns the first profile with this name ignoring case, so AddScannedGame checks
        /// Find before reusing a database title as a name.
        /// </summary>
        public string Name { get; set; }
        // Process names of the game's exe (no .exe, case-insensitive), one or more.
        public List<string> Exes { get; set; }
        public string Stage { get; set; }        // stage preset name to use in-game
        public int CoreOffsetMHz { get; set; }   // per-profile overrides
        public int MemOffsetMHz { get; set; }
        public int MaxClockMHz { get; set; }     // 0 = leave alone
        public int VoltOffsetMv { get; set; }    // per-profile override (mV)
        public int PowerLimitW { get; set; }     // power limit in-game
        public string FanMode { get; set; }      // "auto" / "max" / "curve"
        public string FanCurve { get; set; }     // "temp:percent" points
        public string PowerPlan { get; set; }    // Windows power plan name while in game; empty = original
        public string Priority { get; set; }     // process priority in-game
        public List<string> CloseApps { get; set; }// processes to close while this profile is active
        public bool GameDvrOff { get; set; }     // turn Game DVR recording off for this profile
        public string OpenXrRuntime { get; set; } // active OpenXR runtime to switch to; empty = leave alone
        public string MinDriver { get; set; }    // required driver version floor
        public string MaxDriver { get; set; }    // highest known-good driver for this profile
        public int UncleanShutdowns { get; set; }
        public string CpuPreset { get; set; }    // CPU preset NAME for this game; empty = follow the stage's preset
        public List<Addon> Addons { get; set; }   // extra programs started with this game (order = launch order)
        public int AddonDelaySec { get; set; }    // seconds to wait between add-ons
        public bool AddonsOnDetect { get; set; }  // detection-started games also fire the add-ons
        public bool IsApp { get; set; }          // a program, not a game
        public string ModPrint { get; set; }
        public double ModFps { get; set; }
        public double ModLow { get; set; }
        public string ModStage { get; set; }
        public string ModWarned { get; set; }
        public string Launch { get; set; }       // empty = no button (detection-only profile)
        public string Notes { get; set; }
        public bool FreeSlot { get; set; }
        public bool StageAuto { get; set; }
        public string VrStage { get; set; }      // VR stage: applied INSTEAD of Stage when VR is in use; empty = Stage.
        public bool VrStageAuto { get; set; }
        public bool VrAutoDoneFlag { get; set; }
        public bool LastVr { get; set; }
        public bool AutoStageDone { get; set; }
        public int FrameCapFps { get; set; }     // 0 = leave alone
        public string Policy { get; set; }
        public bool BaseTunePending { get; set; }
        public bool StartUntuned { get; set; }
        public int QuickExits { get; set; }
        public string ResetBackoff { get; set; }
        public string VrResetBackoff { get; set; }
    }

    // PC-level settings.
    public class AppSettings
    {
        /// <summary>
        /// Starting values for a new settings object. RyzenOptIn, ShareResults, CloseBgApps and the
        /// other booleans not set here start false, and SettingsRev starts at 0.
        /// </summary>
        public AppSettings()
        {
            AutoDetect = true;
            DesktopProfile = "Desktop";
            GpuTempLimitC = 83;
            TempBackoffStepMHz = 30;       // per-step size
            TempBackoffMaxSteps = 4;
            DriverResetCoreBackoffMHz = 30;
            DriverResetMemBackoffMHz = 250;
            CsvLogging = true;
            Fahrenheit = true;
            AutoFreeRam = true;
            FreeRamBelowGB = 4;
            BalancedOnDesktop = true;
            SuggestPrograms = true;
            IgnoredPrograms = new List<string>();
            CloseInGames = new List<string>();
            VrHotkeys = true;
            VoiceFeedback = true;
            SessionReports = true;
            NetworkWarning = true;
            ShowTooltips = true;
            MeasureFps = true;
            FrameCapsOn = false;
            ForceFastGpu = true;
            BatteryQuiet = false;
            CpuAffinity = true;
            ProBalance = false;
            KeepModBackups = true;
            HotkeyFans = "Ctrl+Shift+F9";
            HotkeyFreeRam = "Ctrl+Shift+F10";
            HotkeyStageDown = "Ctrl+Shift+F11";
            HotkeyStageUp = "Ctrl+Shift+F12";
            CpuTempLimitC = 90;
            CpuFanCurveOn = true;
            // Uses the shared constant, which passes SafeCpuCurve.
            CpuFanCurve = DefaultCpuFanCurve;
            AlsoBoost = new List<string>();
            CatchAllProfile = string.Empty;
            ExtraGameFolders = new List<string>();
            ExtraLibraryFolders = new List<string>();
            PcName = string.Empty;
            TuneLevel = "balanced";        // max / balanced / safest / sim
            Headset = "none";
            SimsFocus = true;
        }
        public bool AutoDetect { get; set; }
        public string DesktopProfile { get; set; }
        public int GpuTempLimitC { get; set; }
        public int TempBackoffStepMHz { get; set; }
        public int TempBackoffMaxSteps { get; set; }
        public int DriverResetCoreBackoffMHz { get; set; }
        public int DriverResetMemBackoffMHz { get; set; }
        public bool CsvLogging { get; set; }
        public bool Fahrenheit { get; set; }
        public bool AutoFreeRam { get; set; }
        public int FreeRamBelowGB { get; set; }
        public bool BalancedOnDesktop { get; set; }
        public bool RyzenOptIn { get; set; }

        // ---- VR hotkeys ---------------------------------------
        public bool VrHotkeys { get; set; }
        public bool VoiceFeedback { get; set; }
        public string HotkeyFans { get; set; }       // default "Ctrl+Shift+F9"
        public string HotkeyFreeRam { get; set; }    // default "Ctrl+Shift+F10"
        public string HotkeyStageDown { get; set; }  // default "Ctrl+Shift+F11"
        public string HotkeyStageUp { get; set; }    // default "Ctrl+Shift+F12"

        // ---- Completion reports -----------------------------
        public bool SessionReports { get; set; }
        public bool NetworkWarning { get; set; }
        public bool ShowTooltips { get; set; }
        public bool VrFpsLayer { get; set; }
        public bool MeasureFps { get; set; }
        public bool OpenXrLeave { get; set; }
        public bool FrameCapsOn { get; set; }
        public bool ForceFastGpu { get; set; }
        public bool BatteryQuiet { get; set; }
        public bool PauseRgbInGames { get; set; }
        public bool RgbPauseCorsair { get; set; }
        /// <summary>
        /// Defaults writes AppConfig.LatestSettingsRev here; a settings object made only by this
        /// constructor keeps 0.
        /// </summary>
        public int SettingsRev { get; set; }
        public int CpuTempLimitC { get; set; }
        public bool CpuFanCurveOn { get; set; }
        public string CpuFanCurve { get; set; }    // "temp:percent" points (CPU temp, fan %)
        /// <summary>
        /// Checked by SafeCpuCurve: temperatures 52 to 67 and percents 70 to 100 are all in range,
        /// and 67:100 reaches full speed at or below 90 degrees, so it returns true.
        /// </summary>
        public const string DefaultCpuFanCurve = "52:70, 57:80, 62:90, 67:100";
        public List<string> AlsoBoost { get; set; }
        public string CatchAllProfile { get; set; }
        public List<string> ExtraGameFolders { get; set; }
        public List<string> ExtraLibraryFolders { get; set; } // extra Steam library folders to scan
        public int GameDbApplied { get; set; }
        public string PcName { get; set; }
        public string TuneLevel { get; set; }      // tuning intensity preset: max / balanced / safest / sim
        public string Headset { get; set; }
        public bool SimsFocus { get; set; }
        public int SetupVersion { get; set; }
        /// <summary>
        /// Accepts a fan curve only when its syntax, every point's range and a full-speed point all
        /// check out. For example, "30:20, 90:100" passes. "40:30, 95:100" fails because its only
        /// 100% point is above 90 degrees. "40:10, 80:100" fails because 10% is below the 20%
        /// floor.
        /// </summary>
        public static bool SafeCpuCurve(string c)
        {
            // Null or empty fails at once. The regex allows only 2-3 digit temperatures and 1-3
            // digit percents separated by commas and single colons, so the Split and int.Parse
            // below cannot throw or overflow.
            if (string.IsNullOrEmpty(c) || !Regex.IsMatch(c, @"^\s*\d{2,3}\s*:\s*\d{1,3}(\s*,\s*\d{2,3}\s*:\s*\d{1,3})*\s*$")) return false;
            bool reachesMax = false;
            foreach (string p in c.Split(','))   // points are "temp:percent": range-check both
            {                                    // and require a point reaching 100%
                string[] kv = p.Split(':');
                int t = int.Parse(kv[0].Trim()), f = int.Parse(kv[1].Trim());
                if (t < 25 || t > 95 || f < 20 || f > 100) return false;
                // A 100% point counts only at 90 degrees or below, so a curve whose only
                // full-speed point is at 91-95 is rejected even though each value is in range.
                if (t <= 90 && f >= 100) reachesMax = true;
            }
            return reachesMax;
        }
        public bool SuggestPrograms { get; set; }
        public List<string> IgnoredPrograms { get; set; }
        public bool ShareResults { get; set; }
        public bool ShareAsked { get; set; }
        public bool CloseBgApps { get; set; }
        public List<string> CloseInGames { get; set; }
        public bool TelemetryOverlay { get; set; }
        public bool CpuAffinity { get; set; }
        public bool ProBalance { get; set; }
        public bool KeepModBackups { get; set; }
    }

    public class AppConfig
    {
        /// <summary>
        /// Used as a case-insensitive pattern, so plain text matches any control name containing
        /// it.
        /// </summary>
        public const string RxVoltOffset = "core voltage offset";
        public const string DesktopUv = "desktop-75w";
        /// <summary>
        /// The lookaheads are anchored at the start and scan the whole name, so any control
        /// containing "short" or "time" anywhere is excluded. This keeps power limit 2 and
        /// time-window controls out.
        /// </summary>
        public const string RxPL1 = "^(?!.*short)(?!.*time).*(turbo boost power max|long duration power|power limit 1)";
        /// <summary>
        /// The trailing lookahead rejects a match followed anywhere later by "enable", so on/off
        /// switch controls sharing the power-limit-2 wording are skipped.
        /// </summary>
        public const string RxPL2 = "(turbo boost short power max|short duration power|power limit 2)(?!.*enable)";
        public const string RxIccMax = "(core iccmax|processor core iccmax|core current limit)";
        /// <summary>
        /// Anchored, so it matches "3 active cores" through "8 active performance cores" but not
        /// 1-, 2- or 9-core ratio controls.
        /// </summary>
        public const string RxAllCoreRatios = "^[3-8] active (performance )?cores?$";
        /// <summary>
        /// Defaults stamps this onto new settings.
        /// </summary>
        public const int LatestSettingsRev = 4;

        public AppSettings Settings { get; set; }
        public List<StagePreset> Stages { get; set; }
        public List<Profile> Profiles { get; set; }
        public List<CpuPreset> CpuPresets { get; set; }
        public Profile GameDefaults { get; set; }

        /// <summary>
        /// Returns null for a missing list, an empty name, or no match. The first case-insensitive
        /// match wins.
        /// </summary>
        public CpuPreset FindCpu(string name)
        {
            if (CpuPresets == null || string.IsNullOrEmpty(name)) return null;
            foreach (CpuPreset cp in CpuPresets)
                if (string.Equals(cp.Name, name, StringComparison.OrdinalIgnoreCase)) return cp;
            return null;
        }

        /// <summary>
        /// Resolution order is the profile's own preset, then the preset of its stage, then
        /// "stock". For example, a profile with an empty CpuPreset on a stage whose CpuPreset is
        /// "light-uv" yields "light-uv", and a null profile yields "stock". The name is not checked
        /// against CpuPresets, so FindCpu on it can still return null.
        /// </summary>
        public string EffectiveCpu(Profile p)
        {
            if (p == null) return "stock";
            if (!string.IsNullOrEmpty(p.CpuPreset)) return p.CpuPreset;
            StagePreset st = FindStage(p.Stage);
            if (st != null && !string.IsNullOrEmpty(st.CpuPreset)) return st.CpuPreset;
            return "stock";
        }

        /// <summary>
        /// Assumes Profiles is non-null; returns null when nothing matches.
        /// </summary>
        public Profile Find(string name)
        {
            foreach (Profile p in Profiles)
                if (string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase)) return p;
            return null;
        }

        /// <summary>
        /// Same rules as Find, over Stages.
        /// </summary>
        public StagePreset FindStage(string name)
        {
            foreach (StagePreset st in Stages)
                if (string.Equals(st.Name, name, StringComparison.OrdinalIgnoreCase)) return st;
            return null;
        }

        /// <summary>
        /// Builds a profile without adding it to Profiles. The template is like, else GameDefaults,
        /// else the first profile that is not Desktop. With none, hard defaults apply. Stage, CPU
        /// preset and clock offsets follow separate rules below, so a fallback profile supplies
        /// only power, fan, plan, priority, close-app and Game DVR settings.
        /// </summary>
        public Profile NewGameProfile(string name, IEnumerable<string> exes, Profile like)
        {
            Profile src = like ?? GameDefaults;
            if (src == null)
            {
                foreach (Profile p in Profiles)
                {
                    // Desktop is re-resolved each pass and compared by reference.
                    if (p != Desktop) { src = p; break; }
                }
            }

            Profile np = new Profile();
            np.Name = name;
            np.Exes = new List<string>(exes);
            if (src != null)
            {
                np.PowerLimitW = src.PowerLimitW;
                np.FanMode = src.FanMode;
                np.FanCurve = src.FanCurve;
                np.PowerPlan = src.PowerPlan;
                np.Priority = src.Priority;
                // Copies into a new list so later edits to this profile's CloseApps leave the
                // template's list unchanged.
                np.CloseApps = new List<string>(src.CloseApps ?? new List<string>());
                np.GameDvrOff = src.GameDvrOff;
                // The OpenXR runtime is inherited only from GameDefaults, never from like or a
                // fallback profile.
                if (src == GameDefaults) np.OpenXrRuntime = src.OpenXrRuntime ?? string.Empty;
            }
            else
            {
                np.PowerLimitW = 400;
                np.FanMode = "curve";
                np.PowerPlan = "Ultimate Performance";
                np.Priority = "AboveNormal";
                np.GameDvrOff = true;
            }
            // With no like and no GameDefaults the stage is "mild". With Defaults' config (only
            // Desktop, no GameDefaults) the hard-coded branch above runs as well.
            np.Stage = like != null ? like.Stage : (GameDefaults != null ? GameDefaults.Stage : "mild");
            np.CpuPreset = like != null ? (like.CpuPreset ?? string.Empty) : string.Empty;
            if (like != null)
            {
                np.CoreOffsetMHz = like.CoreOffsetMHz;
                np.MemOffsetMHz = like.MemOffsetMHz;
                np.MaxClockMHz = like.MaxClockMHz;
            }
            return np;
        }

        /// <summary>
        /// Creates and registers a profile for a scanned game, then tunes it as a program or a game
        /// depending on the entry GameDb.For returns.
        /// </summary>
        public Profile AddScannedGame(FoundGame g)
        {
            string name = g.Name;
            bool exact;
            DbTitle title = GameDb.Find(g.Exes, g.Name + "|" + g.Folder, out exact);
            // Only an exact database match with a non-empty title not already used as a profile
            // name replaces the scanned name. Otherwise the scanned name is kept.
            if (title != null && exact && !string.IsNullOrEmpty(title.name) && Find(title.name) == null)
                name = title.name;

            Profile p = NewGameProfile(name, g.Exes, null);
            p.Notes = "Added by Scan for games (" + g.Source + "): " + g.Folder;
            p.StageAuto = true;
            // Added to Profiles before the GameDb calls and AssignRecommended run, and
            // AssignRecommended only visits profiles already in Profiles.
            Profiles.Add(p);

            DbTitle own = GameDb.For(p);
            // Program branch: clears game-only settings the same way AddProgram does, then marks a
            // base tune and applies database values.
            if (GameDb.IsProgram(own))
            {
                p.IsApp = true;
                p.OpenXrRuntime = string.Empty;
                p.GameDvrOff = false;
                p.Priority = "Normal";
                p.FrameCapFps = 0;
                BaseTune.MarkPending(this, p);
                GameDb.Apply(this, p, true);
            }
            else
            {
                // Restricted to the new profile, so other profiles keep their stages. This also
                // replaces the stage NewGameProfile chose.
                AssignRecommended(this, new Profile[] { p });
            }
            return p;
        }

        /// <summary>
        /// Registers a non-game program by path. For example, "C:\\Apps\\tool.exe" gives the exe
        /// name "tool". Stage is "mild" when that stage exists, else "stock", with every offset
        /// zeroed.
        /// </summary>
        public Profile AddProgram(string name, string exePath)
        {
            string exe = Path.GetFileNameWithoutExtension(exePath);
            Profile p = NewGameProfile(name, new string[] { exe }, null);
            p.IsApp = true;
            p.Stage = FindStage("mild") != null ? "mild" : "stock";
            p.CpuPreset = string.Empty;
            p.CoreOffsetMHz = 0;
            p.MemOffsetMHz = 0;
            p.MaxClockMHz = 0;
            p.OpenXrRuntime = string.Empty;
            p.GameDvrOff = false;
            p.Priority = "Normal";
            p.FrameCapFps = 0;
            p.StageAuto = false;
            p.Launch = exePath;
            p.Notes = "Program (not a game) added by hand: " + exePath;
            // Only programs that have a database entry get a pending base tune and database
            // values. Unlike the game paths, the profile is added to Profiles after these calls.
            if (GameDb.For(p) != null)
            {
                BaseTune.MarkPending(this, p);
                GameDb.Apply(this, p, true);
            }
            Profiles.Add(p);
            return p;
        }

        /// <summary>
        /// Falls back to the first profile when the configured name is missing, and throws if
        /// Profiles is empty. Defaults puts "Desktop" first.
        /// </summary>
        public Profile Desktop
        {
            get { return Find(Settings.DesktopProfile) ?? Profiles[0]; }
        }

        /// <summary>
        /// The linked CPU preset comes from the stage name via StageCpu, so a stage named "strong"
        /// gets "boost".
        /// </summary>
        internal static StagePreset MakeStage(string name, int core, int mem, int maxClock, string description)
        {
            StagePreset st = new StagePreset();
            st.Name = name;
            st.CoreOffsetMHz = core;
            st.MemOffsetMHz = mem;
            st.MaxClockMHz = maxClock;
            st.Description = description;
            st.CpuPreset = StageCpu(name);
            return st;
        }

        /// <summary>
        /// Case-insensitive, and null is treated as empty. Unknown names, including "stock" itself,
        /// give "stock". Every name returned matches one of the six DefaultCpuPresets.
        /// </summary>
        public static string StageCpu(string stage)
        {
            switch ((stage ?? string.Empty).ToLowerInvariant())
            {
                case "mild": return "light-uv";
                case "strong": return "boost";
                case "undervolt": return "cool-uv";
                case "sim": return "sim";
                case "max-oc": return "max-oc";
            }
            return "stock";
        }

        private static CpuSetting MakeSetting(string control, string value)
        {
            CpuSetting s = new CpuSetting();
            s.Control = control;
            s.Value = value;
            return s;
        }

        /// <summary>
        /// params allows zero settings, as the "stock" preset has.
        /// </summary>
        private static CpuPreset MakePreset(string name, string description, params CpuSetting[] settings)
        {
            CpuPreset cp = new CpuPreset();
            cp.Name = name;
            cp.Description = description;
            cp.Settings.AddRange(settings);
            return cp;
        }

        /// <summary>
        /// Maps known exe names to display titles, ignoring case, and returns any other name
        /// unchanged. The table is rebuilt on each call.
        /// </summary>
        public static string NiceExeName(string exe)
        {
            Dictionary<string, string> names = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                { "skyrimvr", "Skyrim VR" },
                { "fallout4vr", "Fallout 4 VR" },
                { "il-2", "IL-2 Sturmovik Great Battles" },
                { "aces", "Aces of Thunder" },
                { "ghvr", "Green Hell VR" },
                { "amtrucks", "American Truck Simulator" },
                { "eurotrucks2", "Euro Truck Simulator 2" },
                { "armareforgersteam", "Arma Reforger" },
                { "forzahorizon5", "Forza Horizon 5" },
                { "thehuntercotw_f", "theHunter: Call of the Wild" },
                { "uboat", "UBOAT" },
                { "wreckfest_x64", "Wreckfest" },
                { "gta5", "Grand Theft Auto V Legacy" },
                { "gta5_enhanced", "Grand Theft Auto V Enhanced" },
                { "nascar25_steam", "NASCAR 25" },
            };
            string nice;
            return names.TryGetValue(exe, out nice) ? nice : exe;
        }

        /// <summary>
        /// Unlike AddProgram, this keeps the game template's settings and lets AssignRecommended
        /// choose the stage after the profile is added.
        /// </summary>
        public Profile AddManualGame(string name, string exePath)
        {
            string exe = Path.GetFileNameWithoutExtension(exePath);
            Profile p = NewGameProfile(name, new string[] { exe }, null);
            p.Launch = exePath;
            p.StageAuto = true;
            p.Notes = "Game added by hand: " + exePath;
            Profiles.Add(p);
            AssignRecommended(this, new Profile[] { p });
            return p;
        }

        /// <summary>
        /// Applies recommendations to every eligible profile.
        /// </summary>
        public static void AssignRecommended(AppConfig c)
        {
            AssignRecommended(c, null);
        }

        /// <summary>
        /// Skips Desktop, programs and profiles on the "custom" stage, so hand-chosen stages
        /// survive. only, when given, is checked with Contains. Each remaining profile gets
        /// GameDefaults' stage or "mild". Its CpuPreset is cleared so EffectiveCpu follows the
        /// stage. MarkPending runs before GameDb.Apply, the same order the Add* methods use.
        /// </summary>
        public static void AssignRecommended(AppConfig c, ICollection<Profile> only)
        {
            foreach (Profile p in c.Profiles)
            {
                if (p == c.Desktop || p.IsApp || string.Equals(p.Stage, "custom", StringComparison.OrdinalIgnoreCase)) continue;
                if (only != null && !only.Contains(p)) continue;
                p.Stage = (c.GameDefaults != null && !string.IsNullOrEmpty(c.GameDefaults.Stage)) ? c.GameDefaults.Stage : "mild";
                p.CpuPreset = string.Empty;
                BaseTune.MarkPending(c, p);
                GameDb.Apply(c, p, true);
            }
        }

        /// <summary>
        /// Six presets whose names match the values StageCpu returns. "stock" has no settings; the
        /// others pair the control patterns with voltage, power and current values, and "max-oc"
        /// adds a +1 all-core ratio.
        /// </summary>
        public static List<CpuPreset> DefaultCpuPresets()
        {
            List<CpuPreset> list = new List<CpuPreset>();
            list.Add(MakePreset("stock", "Intel defaults - every CPU control EveryRig™ changed goes back to default."));
            list.Add(MakePreset("light-uv", "Small undervolt: same clocks, a little less heat and noise.",
                MakeSetting(RxVoltOffset, "-30mV"), MakeSetting(RxPL1, "200W"), MakeSetting(RxPL2, "251W")));
            list.Add(MakePreset("sim", "For CPU-bound sims (DCS, MSFS): holds full boost longer and cooler, for steadier frame times.",
                MakeSetting(RxVoltOffset, "-40mV"), MakeSetting(RxPL1, "225W"), MakeSetting(RxPL2, "251W"), MakeSetting(RxIccMax, "250A")));
            list.Add(MakePreset("boost", "Holds the CPU's full rated boost under load.",
                MakeSetting(RxVoltOffset, "-20mV"), MakeSetting(RxPL1, "251W"), MakeSetting(RxPL2, "251W"), MakeSetting(RxIccMax, "250A")));
            list.Add(MakePreset("cool-uv", "For GPU-bound VR: much cooler and quieter, with a tiny CPU trade-off.",
                MakeSetting(RxVoltOffset, "-60mV"), MakeSetting(RxPL1, "150W"), MakeSetting(RxPL2, "200W")));
            list.Add(MakePreset("max-oc", "A small all-core overclock, no undervolt. Runs hot - test it first.",
                MakeSetting(RxVoltOffset, "0mV"), MakeSetting(RxPL1, "251W"), MakeSetting(RxPL2, "251W"), MakeSetting(RxIccMax, "250A"), MakeSetting(RxAllCoreRatios, "+1")));
            return list;
        }

        /// <summary>
        /// Comma lists are trimmed and blank items dropped, so " a, ,b" gives ["a", "b"]. Game DVR
        /// off is set for every profile except one named exactly "Desktop", compared
        /// case-sensitively.
        /// </summary>
        private static Profile MakeProfile(string name, string stage, int powerLimitW, string fanMode, string powerPlan,
            string priority, string exes, string closeApps, string notes)
        {
            Profile p = new Profile();
            p.Name = name;
            p.Stage = stage;
            p.PowerLimitW = powerLimitW;
            p.FanMode = fanMode;
            p.PowerPlan = powerPlan;
            p.Priority = priority;
            p.GameDvrOff = name != "Desktop";
            foreach (string e in exes.Split(','))
                if (e.Trim().Length > 0) p.Exes.Add(e.Trim());
            foreach (string a in closeApps.Split(','))
                if (a.Trim().Length > 0) p.CloseApps.Add(a.Trim());
            p.Notes = notes;
            return p;
        }

        /// <summary>
        /// Removes database-generated lines from profile notes. Carriage returns are stripped, the
        /// first line is always kept, and later lines are dropped when they contain a marker phrase
        /// or start with a database kind. Trailing newlines are trimmed.
        /// </summary>
        public static string StripDbLines(string notes)
        {
            string[] lines = notes.Replace("\r", string.Empty).Split('\n');
            // The first line stays even if it matches, so a header such as the "Added by Scan for
            // games" note survives.
            List<string> kept = new List<string> { lines[0] };
            // Kinds are compared with hyphens turned into spaces, so a kind "open-world" removes a
            // line starting "Open world," or "open world.".
            HashSet<string> kinds = new HashSet<string>(
                GameDb.All.Where(t => t != null && !string.IsNullOrEmpty(t.kind)).Select(t => t.kind.Replace('-', ' ')),
                StringComparer.OrdinalIgnoreCase);
            string[] markers = { "usually CPU-bound", "usually GPU-bound", "anti-cheat:", "hands-off (strict anti-cheat)", "graphics card / CPU tune only", " VR: ", "VR tune '" };
            for (int i = 1; i < lines.Length; i++)
            {
                string line = lines[i];
                bool drop = markers.Any(m => line.IndexOf(m, StringComparison.OrdinalIgnoreCase) >= 0);
                if (!drop)
                {
                    foreach (string k in kinds)
                    {
                        // A kind counts only when followed by a comma or period, or when it is the
                        // whole trimmed line, so a longer line that merely begins with the same
                        // words is kept.
                        if (line.StartsWith(k + ",", StringComparison.OrdinalIgnoreCase)
                            || line.StartsWith(k + ".", StringComparison.OrdinalIgnoreCase)
                            || string.Equals(line.Trim(), k, StringComparison.OrdinalIgnoreCase))
                        {
                            drop = true;
                            break;
                        }
                    }
                }
                if (!drop) kept.Add(line);
            }
            return string.Join("\n", kept.ToArray()).TrimEnd('\n');
        }

        /// <summary>
        /// Builds a fresh config from the detected hardware at the "balanced" level. Every stage
        /// except "stock" gets a setup prompt in place of its description. The only profile is
        /// Desktop, and GameDefaults stays null, so new games in this config get NewGameProfile's
        /// hard-coded values.
        /// </summary>
        public static AppConfig Defaults()
        {
            AppConfig c = new AppConfig();
            c.Settings = new AppSettings();
            HwInfo hw = new HwInfo();
            c.Stages = Tuner.Stages(hw, "balanced");
            foreach (StagePreset st in c.Stages)
            {
                if (st.Name != "stock")
                    st.Description = "Not set up yet - run Setup (sidebar) to size this stage for your PC.";
            }
            c.CpuPresets = Tuner.CpuPresets(hw, "balanced");
            c.Profiles = new List<Profile>();
            c.Profiles.Add(MakeProfile("Desktop", "stock", 0, "auto", string.Empty, "Normal", string.Empty, string.Empty,
                "Applied when no game is running. Driver-default power limit, stock clocks, quiet fans."));
            c.Settings.SettingsRev = LatestSettingsRev;
            return c;
        }
    }

    /// <summary>
    /// Runtime record that is separate from the user configuration. The constructor sets the backup
    /// map, the touched list and five strings to empty. The remaining strings start null and the
    /// flags start false.
    /// </summary>
    public class AppState
    {
        public AppState()
        {
            TweakBackup = new Dictionary<string, string>();
            CpuTouched = new List<uint>();
            ActiveProfile = string.Empty;
            SinceUtc = string.Empty;
            SafeModeReason = string.Empty;
            DesktopPlanBefore = string.Empty;
            HardwareFingerprint = string.Empty;
        }
        public bool OcActive { get; set; }
        public string ActiveProfile { get; set; }
        public string SinceUtc { get; set; }
        public bool SafeMode { get; set; }
        public string SafeModeReason { get; set; }
        public Dictionary<string, string> TweakBackup { get; set; }
        public List<uint> CpuTouched { get; set; }
        public bool RyzenTouched { get; set; }
        public string CpuTunedSinceUtc { get; set; }
        public string AmdCapSaved { get; set; }
        public string DesktopPlanBefore { get; set; }
        public string LastPimaxXr { get; set; }
        public string HardwareFingerprint { get; set; }
        public bool HardwareReviewPending { get; set; }
        public bool HardwareReviewSafeMode { get; set; }
        public bool NoFanControlNoticeShown { get; set; }
        public string PreGamePlan { get; set; }
        public string PreGameDvr { get; set; }
        public string PreGameXr { get; set; }
        public bool PreGameXrSet { get; set; }
    }
}
