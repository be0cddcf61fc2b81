using System.IO;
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
        using (var rig = new Rig())
        using (var first = new Hotkeys())
        using (var second = new Hotkeys())
        {
            Engine e = rig.Engine;
            Assert.True(File.Exists(Path.Combine(Store.Dir, "profiles.json")));
            Assert.Same(e.Cfg.Desktop, e.Active);
            string key = e.Cfg.Settings.HotkeyFreeRam;
            Assert.Null(first.Add(key, "Free RAM", () => { }));
            Assert.Equal(key + " is already used by another program", second.Add(key, "Free RAM", () => { }));
            first.Dispose();
            Assert.Null(second.Add(key, "Free RAM", () => { }));
        }
    }
}
