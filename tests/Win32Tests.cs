using System;
using System.IO;
using System.Reflection;
using System.Threading;
using BeastTuner;
using Xunit;

[Collection("Store.Dir")]
public class Win32Tests
{
    // The start path as TrayContext runs it, in a fresh folder: the engine writes profiles.json and sits on the
    // Desktop profile, and a VR hotkey is taken through the Windows stand-in, held from a second owner until let go.
    [Fact]
    public void TheEngineStartsInAFreshFolderAndTakesItsHotkeys()
    {
        string old = Store.Dir, dir = Path.Combine(Path.GetTempPath(), "everyrig-start-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        Store.Dir = dir;
        var records = new OutsideRecords();
        var engine = new Engine { Testing = true };
        var first = new Hotkeys();
        var second = new Hotkeys();
        try
        {
            engine.Start();
            Assert.True(File.Exists(Path.Combine(dir, "profiles.json")));
            Assert.Same(engine.Cfg.Desktop, engine.Active);
            string key = engine.Cfg.Settings.HotkeyFreeRam;
            Assert.Null(first.Add(key, "Free RAM", () => { }));
            Assert.Equal(key + " is already used by another program", second.Add(key, "Free RAM", () => { }));
            first.Dispose();
            Assert.Null(second.Add(key, "Free RAM", () => { }));
            // the start-up scan runs in the background and writes to the folder
            FieldInfo ready = typeof(Engine).GetField("_bgReady", BindingFlags.NonPublic | BindingFlags.Instance);
            Assert.True(SpinWait.SpinUntil(() => (bool)ready.GetValue(engine), 30000));
        }
        finally
        {
            first.Dispose(); second.Dispose(); engine.Dispose();
            Store.Dir = old;
            Directory.Delete(dir, true);
            records.Dispose();
        }
    }
}
