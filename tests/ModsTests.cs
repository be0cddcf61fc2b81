/*
 * Tests mod scanning, mod rollback and secret redaction on a game folder made fresh for each test.
 * xUnit creates a new ModsTests for every test, so the constructor builds a temp folder holding a
 * game.exe and a profile that launches it. Dispose removes that folder and any mod backups kept
 * under Store.Dir for the profile. Put writes text to a path relative to the game folder, creating
 * subfolders as needed.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using BeastTuner;
using Xunit;

public class ModsTests : IDisposable
{
    /// <summary>
    /// Random names for the folder and the profile keep tests from sharing files or backups.
    /// </summary>
    readonly string game = Path.Combine(Path.GetTempPath(), "everyrig-mods-" + Guid.NewGuid().ToString("N"));
    readonly Profile p = new Profile { Name = "Mod Test " + Guid.NewGuid().ToString("N") };

    public ModsTests()
    {
        Directory.CreateDirectory(game);
        File.WriteAllText(Path.Combine(game, "game.exe"), "exe");
        // The exe is listed without .exe; Launch holds the full path, from which the scan is
        // expected to find the game folder.
        p.Exes.Add("game");
        p.Launch = Path.Combine(game, "game.exe");
    }

    public void Dispose()
    {
        Directory.Delete(game, true);
        string backups = Path.Combine(Store.Dir, "mod-backups");
        if (Directory.Exists(Path.Combine(backups, p.Name))) Directory.Delete(Path.Combine(backups, p.Name), true);
        // The shared backups folder goes only when nothing from any other profile is left in it.
        if (Directory.Exists(backups) && !Directory.EnumerateFileSystemEntries(backups).Any()) Directory.Delete(backups);
    }

    void Put(string relative, string text)
    {
        string f = Path.Combine(game, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(f));
        File.WriteAllText(f, text);
    }

    [Fact]
    public void ScanNamesModsBesideTheGameAndWarnsOfTwoHooks()
    {
        // A lone proxy DLL is reported as unknown...
        Put("d3d11.dll", "not Microsoft's");
        ModScan scan = Mods.Scan(p, true);
        Assert.Equal(game, scan.Folder);
        // With nothing to explain it, the printed result must begin with the unknown DLL.
        Assert.StartsWith("Unknown d3d11.dll", scan.Print);

        // ...but not once a known mod explains it; two graphics hooks together are warned about.
        Put(Path.Combine("reshade-shaders", "Shaders", "a.fx"), "shader");
        Put("OptiScaler.ini", "[Upscalers]");
        Directory.CreateDirectory(Path.Combine(game, "BepInEx"));
        scan = Mods.Scan(p, true);
        // Names must come back in this order; a shaders folder, an ini file and a loader folder
        // are each enough to report their mod.
        Assert.Equal(new[] { "ReShade", "OptiScaler (upscaler mod)", "BepInEx mod loader" }, scan.Found.Select(m => m.Name).ToArray());
        Assert.Contains(scan.Warnings, w => w.StartsWith("Two graphics hooks at once (ReShade + OptiScaler"));
        Assert.Contains("ReShade", scan.Text());
    }

    /// <summary>
    /// libc calls, so this test needs a platform that provides libc, as under mono on Linux.
    /// </summary>
    [DllImport("libc")] static extern int chmod(string path, uint mode);
    [DllImport("libc")] static extern uint geteuid();
    [DllImport("libc")] static extern int seteuid(uint euid);

    [Fact]
    public void GameFolderThatCannotBeListedIsStillScanned()
    {
        Put("ReShade.ini", "[GENERAL]");
        // Its files can be opened but the folder can't be listed; root lists any folder, so the scan runs as nobody.
        Assert.Equal(0, chmod(game, Convert.ToUInt32("111", 8)));
        bool root = geteuid() == 0;
        ModScan scan;
        try
        {
            // Root ignores permission bits, so the effective user id is switched before scanning
            // and switched back in finally.
            if (root) Assert.Equal(0, seteuid(65534));
            scan = Mods.Scan(p, true);
        }
        finally
        {
            // Root is restored first, because the chmod below needs it; 755 lets Dispose list and
            // delete the folder again.
            if (root) seteuid(0);
            chmod(game, Convert.ToUInt32("755", 8));
        }
        Assert.Equal(game, scan.Folder);
        // The mod is found through the ini opened by name, even though listing the folder failed.
        Assert.Equal("ReShade", scan.Found.Single().Name);
    }

    [Fact]
    public void RemovedModIsNamedAndPutBackButUserSettingsStay()
    {
        Put("dxgi.dll", "reshade build");
        Put("ReShade.ini", "PresetPath=a.ini");
        Put(Path.Combine("reshade-shaders", "Shaders", "a.fx"), "shader");
        // Snapshot records the mod files as they are now, so a scan right afterwards finds nothing
        // broken.
        ModRollback.Snapshot(p, Mods.Scan(p, true), m => { });
        Assert.Null(ModRollback.Broken(p, Mods.Scan(p, true)));

        File.Delete(Path.Combine(game, "dxgi.dll"));
        Put("ReShade.ini", "PresetPath=b.ini");   // the user's own change is no damage
        ModScan now = Mods.Scan(p, true);
        // Only the deleted DLL counts as damage; the edited ini does not.
        Assert.Equal("Missing: dxgi.dll", ModRollback.Broken(p, now));

        // Declining accepts this state, so Broken returns null for the same scan.
        ModRollback.Decline(p, now);
        Assert.Null(ModRollback.Broken(p, now));

        // Restore still brings back the missing DLL from its backup, and leaves the user's ini as
        // edited.
        string notice = ModRollback.Restore(p, m => { });
        Assert.StartsWith("Put back 1 mod file(s)", notice);
        Assert.Equal("reshade build", File.ReadAllText(Path.Combine(game, "dxgi.dll")));
        Assert.Equal("PresetPath=b.ini", File.ReadAllText(Path.Combine(game, "ReShade.ini")));
        Assert.Null(ModRollback.Broken(p, Mods.Scan(p, true)));
    }

    [Fact]
    public void SecretsAreRemovedFromSettingsText()
    {
        // Values of token and password keys become (removed) in both the JSON and the ini text,
        // while other keys keep their values.
        string clean = GameConfigs.RedactSecrets("{\"access_token\":\"abc123def456\",\"volume\":80}\r\n[Login]\r\nPassword=hunter2\r\nQuality=high");
        Assert.Equal("{\"access_token\":\"(removed)\",\"volume\":80}\r\n[Login]\r\nPassword=(removed)\r\nQuality=high", clean);
    }
}
