using System;
using System.IO;
using System.Reflection;
using System.Threading;
using BeastTuner;
using Xunit;

// An engine started as TrayContext starts it, in test mode (no app closing or detection), on a folder of its own
// that holds the board-fan library the way the program's folder does.
sealed class Rig : IDisposable
{
    readonly string _oldDir = Store.Dir, _dir = Path.Combine(Path.GetTempPath(), "everyrig-" + Guid.NewGuid().ToString("N"));
    readonly OutsideRecords _records = new OutsideRecords();
    public readonly Engine Engine = new Engine();

    public Rig()
    {
        Directory.CreateDirectory(Path.Combine(_dir, "LHM"));
        File.Copy(Path.Combine(_oldDir, "LHM", "LibreHardwareMonitorLib.dll"), Path.Combine(_dir, "LHM", "LibreHardwareMonitorLib.dll"));
        Store.Dir = _dir;
        Engine.Testing = true;
        Engine.Start();
        // the start-up scan (board fans, Ryzen check) runs in the background and writes to the folder
        FieldInfo ready = typeof(Engine).GetField("_bgReady", BindingFlags.NonPublic | BindingFlags.Instance);
        Assert.True(SpinWait.SpinUntil(() => (bool)ready.GetValue(Engine), 30000));
    }

    // What the engine's one-second timer runs.
    public void Tick(int n)
    {
        MethodInfo tick = typeof(Engine).GetMethod("Tick", BindingFlags.NonPublic | BindingFlags.Instance);
        for (int i = 0; i < n; i++) tick.Invoke(Engine, null);
    }

    public void Dispose()
    {
        Engine.Dispose();
        Store.Dir = _oldDir;
        Directory.Delete(_dir, true);
        _records.Dispose();
    }
}
