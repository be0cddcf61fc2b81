using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using BeastTuner;
using Xunit;

public class HotkeyTests
{
    [DllImport("libX11.so.6")] static extern IntPtr XOpenDisplay(string name);
    [DllImport("libX11.so.6")] static extern byte XKeysymToKeycode(IntPtr display, IntPtr keysym);
    [DllImport("libX11.so.6")] static extern int XCloseDisplay(IntPtr display);
    [DllImport("libXtst.so.6")] static extern int XTestFakeKeyEvent(IntPtr display, uint keycode, bool press, UIntPtr delay);

    // Presses the keys (X keysyms) together on the X server the tests run under, then lets them go.
    static void Press(params int[] syms)
    {
        IntPtr x = XOpenDisplay(null);
        foreach (int s in syms) XTestFakeKeyEvent(x, XKeysymToKeycode(x, (IntPtr)s), true, UIntPtr.Zero);
        foreach (int s in syms) XTestFakeKeyEvent(x, XKeysymToKeycode(x, (IntPtr)s), false, UIntPtr.Zero);
        XCloseDisplay(x);
    }

    // Ctrl+Shift+F9 pressed on the X server the tests run under turns all fans to 100% through the keys the tray
    // takes at its start. The folder was set up before, so no wizard, question or offer comes up while the test
    // pumps the tray's messages; the tray runs on a thread of its own, so its timers fire in no other test's loop.
    [Fact]
    public void APressedHotkeyTurnsTheFansTo100()
    {
        string oldDir = Store.Dir, dir = Path.Combine(Path.GetTempPath(), "everyrig-hotkey-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        Store.Dir = dir;
        AppConfig cfg = AppConfig.Defaults();
        cfg.Settings.SetupVersion = 1;
        cfg.Settings.ShareAsked = true;
        Store.SaveConfig(cfg);
        Store.FirstRun = false;
        File.WriteAllText(Path.Combine(dir, "inspection-offered-" + typeof(Engine).Assembly.GetName().Version.ToString(2) + ".flag"), "");
        bool on = false;
        try
        {
            var thread = new Thread(() =>
            {
                var tray = new TrayContext(true);
                try
                {
                    Press(0xffe3, 0xffe1, 0xffc6);   // Control_L, Shift_L, F9
                    string log = Path.Combine(Store.LogDir, "events.log");
                    on = SpinWait.SpinUntil(() => { Application.DoEvents(); return File.ReadAllText(log).Contains("All fans 100%: ON"); }, 5000);
                }
                finally { tray.Shutdown(); }
            });
            thread.Start();
            thread.Join();
            Assert.True(on);
        }
        finally
        {
            Store.Dir = oldDir;
            Directory.Delete(dir, true);
        }
    }

    // A combination whose key is a plain digit, as written by hand in the settings: Ctrl+Shift+7 fires on the 7 key.
    [Fact]
    public void ADigitKeyFiresOnThatDigit()
    {
        bool fired = false;
        using (var keys = new Hotkeys())
        {
            Assert.Null(keys.Add("Ctrl+Shift+7", "test", () => fired = true));
            Press(0xffe3, 0xffe1, 0x37);   // Control_L, Shift_L, 7
            SpinWait.SpinUntil(() => { Application.DoEvents(); return fired; }, 5000);
        }
        Assert.True(fired);
    }
}
