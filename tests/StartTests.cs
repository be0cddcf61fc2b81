using System;
using System.IO;
using System.Threading;
using BeastTuner;
using Xunit;

public class StartTests
{
    // Start as Program.Main does after its checks, in a fresh folder: the profiles are created, the
    // Desktop profile is applied and the hotkeys are taken until the program exits.
    [Fact]
    public void TheTrayStartsTheEngineOnAFreshFolder()
    {
        string oldDir = Store.Dir, dir = Path.Combine(Path.GetTempPath(), "everyrig-start-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        Store.Dir = dir;
        var probe = new Hotkeys();
        try
        {
            // On a thread of its own: the tray's one-shot timers (the first-run wizard) belong to that thread and never
            // fire in a later test's message loop.
            string taken = null;
            var thread = new Thread(() =>
            {
                var tray = new TrayContext(true);
                try { taken = probe.Add("Ctrl+Shift+F9", "fans", () => { }); }
                finally { tray.Shutdown(); }
            });
            thread.Start();
            thread.Join();
            Assert.True(File.Exists(Store.ConfigPath));
            Assert.Contains("GPU set for 'Desktop'", File.ReadAllText(Path.Combine(Store.LogDir, "events.log")));
            Assert.Equal("Ctrl+Shift+F9 is already used by another program", taken);
            Assert.Null(probe.Add("Ctrl+Shift+F9", "fans", () => { }));
        }
        finally
        {
            probe.Dispose();
            Store.Dir = oldDir;
            Directory.Delete(dir, true);
        }
    }

    // The first start in a folder the program can't write in (/sys takes no new files, whoever asks) runs on the defaults.
    [Fact]
    public void AFirstStartInAReadOnlyFolderRunsOnTheDefaults()
    {
        string oldDir = Store.Dir;
        bool firstRun = Store.FirstRun;
        Store.Dir = "/sys";
        try
        {
            string err;
            AppConfig cfg = Store.LoadConfig(out err);
            Assert.Null(err);
            Assert.Equal("Desktop", cfg.Profiles[0].Name);
            Assert.False(File.Exists(Store.ConfigPath));
            // the engine opens its event log there next
            Assert.Equal(Path.Combine("/sys", "logs"), Store.LogDir);
        }
        finally
        {
            Store.Dir = oldDir;
            Store.FirstRun = firstRun;
        }
    }
}
