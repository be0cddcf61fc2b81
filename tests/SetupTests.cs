/*
 * Checks the setup path: a hardware description goes into Tuner.Build with the user's SetupChoices
 * and an optional live config, and the AppConfig that comes back is checked for its stages, CPU
 * presets, game defaults and settings. Other tests cover support levels from Support.Check, CPU
 * name parsing, GameScanner's Steam library scan and its test for leftover profiles. Most tests
 * take their hardware from the Rtx4080 helper so results don't depend on the machine. The first
 * test is the exception and uses whatever HardwareScan.Scan reports.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BeastTuner;
using Xunit;

public class SetupTests
{
    /// <summary>
    /// A fixed NVIDIA Ada card with a 360 W cap and lockable clocks, plus an unlocked Intel CPU
    /// with XTU present; only intelGen and tier vary, so each test picks which CPU rules apply.
    /// </summary>
    static HwInfo Rtx4080(int intelGen, string tier)
    {
        return new HwInfo { GpuTuning = true, GpuVendor = "NVIDIA", GpuFamily = "Ada", GpuMaxW = 360, GpuCanLock = true, GpuMaxBoostMHz = 2800,
                            CpuVendor = "Intel", IntelGen = intelGen, IntelTier = tier, CpuUnlocked = true, XtuInstalled = true };
    }

    [Fact]
    public void BuildOnAScannedPcGivesTheNamedStagesAndCpuPresets()
    {
        // Scan(null) reads the machine running the tests, so the assertions below use only names
        // that must exist whatever hardware is found.
        HwInfo hw = HardwareScan.Scan(null);
        AppConfig c = Tuner.Build(hw, new SetupChoices { Sims = true, Level = "balanced", Headset = "none", PcName = "Rig" }, null);

        // Every named stage must exist and point to a CPU preset FindCpu can resolve; a stage
        // naming an absent preset fails here.
        foreach (string stage in new[] { "stock", "mild", "sim", "strong", "max-oc", "undervolt", "hands-off" })
        {
            StagePreset st = c.FindStage(stage);
            Assert.NotNull(st);
            Assert.NotNull(c.FindCpu(st.CpuPreset));
        }
        // Sequence equality also checks order, so the built CPU presets must keep the default
        // names in the default order.
        Assert.Equal(AppConfig.DefaultCpuPresets().Select(p => p.Name), c.CpuPresets.Select(p => p.Name));
        Assert.Equal("cool-uv", c.FindStage("undervolt").CpuPreset);
        Assert.Equal("sim", c.GameDefaults.Stage);
        Assert.Equal("Rig", c.Settings.PcName);
        Assert.True(c.Settings.SetupVersion > 0);
        Assert.Contains("undervolt", Tuner.Explain(hw, c));
    }

    [Fact]
    public void LevelsScaleTheTuneAndRiskyCpusGetNoExtraClocks()
    {
        HwInfo hw = Rtx4080(14, "i9");
        // Only the level changes between the three builds, so every difference below comes from
        // the level alone.
        Func<string, AppConfig> build = level => Tuner.Build(hw, new SetupChoices { Level = level }, null);
        AppConfig cautious = build("cautious"), balanced = build("balanced"), bold = build("performance");

        // The strong stage's core offset must rise strictly from cautious to balanced to
        // performance.
        Assert.True(cautious.FindStage("strong").CoreOffsetMHz < balanced.FindStage("strong").CoreOffsetMHz);
        Assert.True(balanced.FindStage("strong").CoreOffsetMHz < bold.FindStage("strong").CoreOffsetMHz);
        Assert.Equal(0, cautious.GameDefaults.PowerLimitW);        // stock power limit
        Assert.Equal(360, balanced.GameDefaults.PowerLimitW);      // the most the card allows
        Assert.Equal("mild", cautious.GameDefaults.Stage);
        Assert.Equal("strong", balanced.GameDefaults.Stage);
        // At the cautious level the first setting of the light-uv preset is -15mV.
        Assert.Equal("-15mV", cautious.FindCpu("light-uv").Settings[0].Value);

        // 14th gen i9: no all-core ratio raise; a 12th gen K keeps it.
        Assert.DoesNotContain(balanced.FindCpu("max-oc").Settings, s => s.Control == AppConfig.RxAllCoreRatios);
        // Tuner.CpuPresets is called here without a full Build, taking the hardware and level
        // directly.
        Assert.Contains(Tuner.CpuPresets(Rtx4080(12, "i7"), "balanced").First(p => p.Name == "max-oc").Settings, s => s.Control == AppConfig.RxAllCoreRatios);
    }

    [Fact]
    public void ALaptopCoreCpuIsReadAsItsOwnGeneration()
    {
        // A laptop name with "11th Gen" and a G7 suffix; ParseCpu must still read generation 11.
        var hw = new HwInfo { CpuName = "11th Gen Intel(R) Core(TM) i7-1165G7 @ 2.80GHz", CpuVendor = "Intel", XtuInstalled = true };
        HardwareScan.ParseCpu(hw);
        Assert.Equal(11, hw.IntelGen);
        // CpuTuningText is the failure message, so a false result shows the reason given.
        Assert.True(hw.CpuTunable, hw.CpuTuningText);
    }

    [Fact]
    public void BuildTwiceOnTheLiveConfigAddsNoGameTwice()
    {
        AppConfig live = AppConfig.Defaults();
        // A stage of the user's own, which both rebuilds must keep with its 33 MHz offset.
        live.Stages.Add(new StagePreset { Name = "my-own", CoreOffsetMHz = 33 });
        var game = new FoundGame { Name = "Cool Game", Folder = "C:\\Games\\Cool Game", Source = "folder", Exes = { "CoolGame" } };
        AppConfig last = null;
        // The same game is built and added twice against one live config; both the live config and
        // the last build must end with a single profile.
        for (int i = 0; i < 2; i++)
        {
            last = Tuner.Build(Rtx4080(12, "i7"), new SetupChoices { Level = "balanced" }, live);
            last.AddScannedGame(game);
        }
        Assert.Single(live.Profiles);
        Assert.Single(last.Profiles, p => p.Name == "Cool Game");
        Assert.Equal(33, last.FindStage("my-own").CoreOffsetMHz);
    }

    [Fact]
    public void SupportLevelFollowsWhatCanBeTuned()
    {
        // With XTU present the level is full support, without it Limited, and an empty HwInfo is
        // not supported.
        Assert.Equal("Fully supported", Support.Check(Rtx4080(13, "i5")).Level);
        HwInfo noXtu = Rtx4080(13, "i5");
        noXtu.XtuInstalled = false;
        Assert.Equal("Limited", Support.Check(noXtu).Level);
        Assert.Equal("Not supported", Support.Check(new HwInfo()).Level);
    }

    [Fact]
    public void ScanFindsTheGameInASteamLibraryAndLeavesJunkOut()
    {
        // A unique temp folder per run, removed in the finally block.
        string lib = Path.Combine(Path.GetTempPath(), "setuptest-" + Guid.NewGuid().ToString("N"));
        string game = Path.Combine(lib, "steamapps", "common", "Cool Game");
        try
        {
            Directory.CreateDirectory(Path.Combine(game, "Redist"));
            // The crash handler is larger than the game exe, yet only CoolGame may be found.
            File.WriteAllBytes(Path.Combine(game, "CoolGame.exe"), new byte[2000]);
            File.WriteAllBytes(Path.Combine(game, "UnityCrashHandler64.exe"), new byte[3000]);
            // The setup.exe in Redist must be left out as well.
            File.WriteAllBytes(Path.Combine(game, "Redist", "setup.exe"), new byte[100]);
            // The manifest's name differs from the install folder, and the expected name is the
            // manifest's "Cool Game Deluxe".
            File.WriteAllText(Path.Combine(lib, "steamapps", "appmanifest_42.acf"), "\"AppState\"\n{\n\t\"appid\"\t\t\"42\"\n\t\"name\"\t\t\"Cool Game Deluxe\"\n\t\"installdir\"\t\t\"Cool Game\"\n}\n");
            // A SteamVR folder under common, which must not show up as a second game in this
            // library.
            Directory.CreateDirectory(Path.Combine(lib, "steamapps", "common", "SteamVR", "bin"));
            File.WriteAllBytes(Path.Combine(lib, "steamapps", "common", "SteamVR", "bin", "vrmonitor.exe"), new byte[100]);

            // No folders in the first list, this library in the second, and a callback that
            // ignores what it is given.
            List<FoundGame> found = GameScanner.Scan(new List<string>(), new List<string> { lib }, delegate { });

            // Only entries inside the temp library are counted.
            FoundGame g = Assert.Single(found, f => f.Folder.StartsWith(lib));
            Assert.Equal("Cool Game Deluxe", g.Name);
            Assert.Equal(new[] { "CoolGame" }, g.Exes);
            Assert.Equal("Steam", g.Source);
        }
        finally { Directory.Delete(lib, true); }
    }

    [Fact]
    public void OnlyScannedProfilesOfNoGameAreLeftovers()
    {
        // Scan-added profiles whose exes are all non-games, such as vrmonitor, or a crash handler
        // plus an uninstaller, are leftovers.
        Assert.True(GameScanner.LeftoverNotAGame(new Profile { Notes = "Added by Scan for games (Steam): D:\\Steam\\steamapps\\common\\SteamVR", Exes = { "vrmonitor" } }));
        Assert.True(GameScanner.LeftoverNotAGame(new Profile { Notes = "Added by Scan for games (folder): D:\\Games\\Thing", Exes = { "UnityCrashHandler64", "unins000" } }));
        Assert.False(GameScanner.LeftoverNotAGame(new Profile { Notes = "Added by Scan for games (folder): D:\\Games\\Cool", Exes = { "CoolGame" } }));
        // A profile added by hand is never a leftover, even with a setup exe.
        Assert.False(GameScanner.LeftoverNotAGame(new Profile { Notes = "Game added by hand: D:\\Tools\\setup.exe", Exes = { "setup" } }));
        Assert.Contains("VRMonitor", GameScanner.NeverGame);
    }
}
