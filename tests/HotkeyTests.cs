using System;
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

    // Ctrl+Shift+F9 pressed on the X server the tests run under runs the action it was added with. The window is
    // made on a thread of its own, whose messages are pumped: no other window's timers (a tray's first-run wizard)
    // fire there.
    [Fact]
    public void APressedHotkeyRunsItsAction()
    {
        bool ran = false;
        var thread = new Thread(() =>
        {
            var keys = new Hotkeys();
            if (keys.Add("Ctrl+Shift+F9", "fans", () => ran = true) == null)
            {
                IntPtr x = XOpenDisplay(null);
                int[] syms = { 0xffe3, 0xffe1, 0xffc6 };   // Control_L, Shift_L, F9
                foreach (int s in syms) XTestFakeKeyEvent(x, XKeysymToKeycode(x, (IntPtr)s), true, UIntPtr.Zero);
                foreach (int s in syms) XTestFakeKeyEvent(x, XKeysymToKeycode(x, (IntPtr)s), false, UIntPtr.Zero);
                XCloseDisplay(x);
                SpinWait.SpinUntil(() => { Application.DoEvents(); return ran; }, 10000);
            }
            keys.Dispose();
        });
        thread.Start();
        thread.Join();
        Assert.True(ran);
    }
}
