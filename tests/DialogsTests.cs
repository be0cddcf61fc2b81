/*
 * Exercises dialog and add-on code, mostly inside a temporary Store.Dir. Session reports written
 * from SessionStats are loaded and compared through reflection, and the history form's row layout
 * is checked. SelfTest runs over two profiles, and a paused RGB helper comes back at the next
 * start. VR frame-rate readings are read from a shared memory map, and the VR add-on's registry
 * value is followed through install, a game, the desktop and uninstall. Store.Dir is a
 * process-wide static, so every test that changes it puts it back and deletes its folder in a
 * finally block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using BeastTuner;
using Microsoft.Win32;
using Xunit;

public class DialogsTests
{
    // Runs body with Store.Dir in a fresh temp folder, then puts it back and removes the folder.
    static void InTempStore(Action<string> body)
    {
        string old = Store.Dir, dir = Path.Combine(Path.GetTempPath(), "everyrig-dialogs-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        Store.Dir = dir;
        try { body(dir); }
        finally { Store.Dir = old; Directory.Delete(dir, true); }
    }

    /// <summary>
    /// Builds a one-snapshot session with fixed frame figures and writes its text report as
    /// &lt;stage&gt;.txt, so the report reader is tested on the program's own output.
    /// </summary>
    static string WriteReport(string dir, string stage, DateTime start, double avg, double low1, int gpuMax)
    {
        // Start sets the session length; a start 30 minutes ago is expected to load back as
        // Minutes = 30.
        SessionStats stats = new SessionStats("Sample Game", stage) { Start = start };
        stats.Add(new Snapshot { Gpu = new GpuSample { Ok = true, TempC = gpuMax, UtilPct = 97, PowerW = 200, CoreMHz = 1900 } }, false);
        // The 0.1% low is set 20 below the 1% low; for example, low1 = 80 gives 60.
        stats.Frames = new FrameSummary { Frames = 6000, AvgFps = avg, Low1Fps = low1, Low01Fps = low1 - 20, Hitches = 10, Minutes = 10 };
        string path = Path.Combine(dir, stage + ".txt");
        File.WriteAllText(path, stats.Report(false, 83));
        return path;
    }

    [Fact]
    public void SessionHistoryReadsSessionReportsAndComparesTwo()
    {
        InTempStore(dir =>
        {
            // SessionReport is looked up by its full type name, and its Load and public fields are
            // used through reflection.
            Type report = typeof(SessionHistoryForm).Assembly.GetType("BeastTuner.Reports.SessionReport");
            MethodInfo load = report.GetMethod("Load");
            object before = load.Invoke(null, new object[] { WriteReport(dir, "stock", DateTime.Now.AddMinutes(-30), 100, 80, 75) });
            object after = load.Invoke(null, new object[] { WriteReport(dir, "strong", DateTime.Now.AddMinutes(-12), 106, 90, 72) });
            Assert.Equal("Sample Game", report.GetField("Game").GetValue(before));
            Assert.StartsWith("stock", (string)report.GetField("Stage").GetValue(before));
            // The expected 30 comes from the 30-minute-old Start, not from FrameSummary.Minutes of
            // 10.
            Assert.Equal(30, report.GetField("Minutes").GetValue(before));
            Assert.Equal(100.0, report.GetField("AvgFps").GetValue(before));
            // Compared to one decimal place against the gpuMax passed for the stock run.
            Assert.Equal(75.0, (double)report.GetField("GpuMaxTemp").GetValue(before), 1);

            MethodInfo build = typeof(SessionHistoryForm).GetMethod("BuildComparison", BindingFlags.Static | BindingFlags.NonPublic);
            string cmp = (string)build.Invoke(null, new[] { before, after });
            // Deltas are after minus before: 106 - 100 = +6.0fps and 90 - 80 = +10.0fps. A 6%
            // average gain is what the text must call at least 3%.
            Assert.Contains("Average FPS: 100.0fps -> 106.0fps (+6.0fps)", cmp);
            Assert.Contains("1% low: 80.0fps -> 90.0fps (+10.0fps)", cmp);
            Assert.Contains("improved by at least 3%", cmp);
        });
    }

    // Tune history from the top: the note, the list of sessions, the compare button, and the report box below them.
    [Fact]
    public void SessionHistoryStacksItsRowsInTheOrderAdded()
    {
        InTempStore(dir =>
        {
            using (SessionHistoryForm form = new SessionHistoryForm())
            {
                // Show followed by DoEvents lets the form lay out its controls, so Top and Bottom
                // hold their final values.
                form.Show();
                Application.DoEvents();
                Func<string, Control> field = name => (Control)typeof(SessionHistoryForm).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form);
                // Private fields, listed in the order they should stack from the top.
                Control[] rows = { field("_scope"), field("_list"), field("_compareButton"), field("_report") };
                Assert.Equal(0, rows[0].Top);
                // Each row must start exactly where the one above ends, with no gap or overlap.
                for (int i = 1; i < rows.Length; i++) Assert.Equal(rows[i - 1].Bottom, rows[i].Top);
                form.Close();
            }
        });
    }

    [Fact]
    public async Task SelfTestAppliesEveryProfileAndReportsEach()
    {
        string old = Store.Dir;
        var records = new OutsideRecords();
        // A new empty folder means LoadConfig and LoadState below start without any of the user's
        // files.
        Store.Dir = Path.Combine(Path.GetTempPath(), "everyrig-dialogs-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Store.Dir);
        try
        {
            Engine engine = new Engine();
            string err;
            engine.Cfg = Store.LoadConfig(out err);
            engine.State = Store.LoadState();
            // Starting on the Desktop profile lets the last assertion check that the self-test
            // returns to it.
            engine.Active = engine.Cfg.Desktop;
            engine.Cfg.Profiles.Add(new Profile { Name = "Alpha Game", Exes = { "alphagame" } });
            engine.Cfg.Profiles.Add(new Profile { Name = "Beta Sim", Exes = { "betasim" } });
            List<string> shown = new List<string>();

            // The progress callback gets the count done, the total and the profile name; each call
            // is recorded as done/total name.
            string path = await SelfTest.Run(engine, (done, total, name) => shown.Add(done + "/" + total + " " + name));

            // A total of 2 means only the two profiles added here are run, in the order they were
            // added.
            Assert.Equal(new[] { "1/2 Alpha Game", "2/2 Beta Sim" }, shown);
            Assert.StartsWith(Path.Combine(Store.LogDir, "selftest-"), path);
            string text = File.ReadAllText(path);
            Assert.Contains("Alpha Game", text);
            Assert.Contains("Beta Sim", text);
            // Afterwards test mode is off, and the active profile is the very same Desktop object
            // again.
            Assert.False(engine.Testing);
            Assert.Same(engine.Cfg.Desktop, engine.Active);
        }
        finally
        {
            Directory.Delete(Store.Dir, true);
            Store.Dir = old;
            records.Dispose();
        }
    }

    [Fact]
    public void RgbLeftPausedWhileWindowsEndsComesBackAtTheNextStart()
    {
        InTempStore(dir =>
        {
            // The pause file holds the path of the helper that was paused.
            File.WriteAllText(Path.Combine(dir, "rgb-paused.txt"), Path.Combine(dir, "RazerAppEngine.exe"));
            List<string> log = new List<string>();
            Action<string> add = m => { lock (log) log.Add(m); };
            // With Ending set, as while the system shuts down, ResumeAsync is expected to leave
            // the helper paused.
            RgbPause.Ending = true;
            try
            {
                RgbPause.ResumeAsync(add);
                // WaitIdle waits up to 20000 ms for the background work and reports whether it
                // finished in time.
                Assert.True(RgbPause.WaitIdle(20000));
                Assert.True(RgbPause.IsPaused);
            }
            finally { RgbPause.Ending = false; }

            // At the next start, OnStartup resumes the helper, clears IsPaused and logs the
            // helper's name.
            RgbPause.OnStartup(add);
            Assert.True(RgbPause.WaitIdle(20000));
            Assert.False(RgbPause.IsPaused);
            // Log lines are added from background work, so reads take the same lock as writes.
            lock (log) Assert.Contains(log, m => m.Contains("RazerAppEngine"));
        });
    }

    [Fact]
    public void VrFpsReadingsCountOnlyWhileFresh()
    {
        double fps, hz;
        // Creates the named 24-byte map the layer reads: fps as a double at offset 0, the refresh
        // rate at 8, and a UTC file time at 16.
        using (MemoryMappedFile map = MemoryMappedFile.CreateNew("EveryRigVrFps", 24))
        using (MemoryMappedViewAccessor view = map.CreateViewAccessor())
        {
            view.Write(0, 45.0);
            view.Write(8, 90.0);
            view.Write(16, DateTime.UtcNow.ToFileTimeUtc());
            // A timestamp of now counts as fresh, so both values come back.
            Assert.True(XrLayer.Read(out fps, out hz));
            Assert.Equal(45.0, fps);
            Assert.Equal(90.0, hz);
            // A timestamp ten seconds old is stale, so Read fails even though the values are still
            // in the map.
            view.Write(16, DateTime.UtcNow.AddSeconds(-10).ToFileTimeUtc());
            Assert.False(XrLayer.Read(out fps, out hz));
        }
        // With the map disposed and the reader closed, Read must report false.
        XrLayer.Close();
        Assert.False(XrLayer.Read(out fps, out hz));
    }

    // Settings > VR frame-rate add-on on + Save, with the files the build ships: registered switched off, on while
    // a game runs, off again at the desktop, removed when switched off.
    [Fact]
    public void VrFpsAddOnIsOnOnlyWhileAGameRunsAndUninstalls()
    {
        const string layers = @"SOFTWARE\Khronos\OpenXR\1\ApiLayers\Implicit";
        // Read from Store.Dir before the Rig exists. The files found there are copied into folder,
        // which is computed from Store.Dir inside the rig.
        string shipped = Path.Combine(Store.Dir, "vrfps");
        using (var rig = new Rig())
        {
            Engine engine = rig.Engine;
            string folder = Path.Combine(Store.Dir, "vrfps"), manifest = Path.Combine(folder, "XR_APILAYER_everyrig_vrfps.json");
            // Reads the value named by the manifest path under the machine-wide OpenXR
            // implicit-layer key, or null when the key is missing. In that registry format 0
            // enables a layer and any other value disables it.
            Func<object> entry = () => { using (RegistryKey k = Registry.LocalMachine.OpenSubKey(layers)) return k == null ? null : k.GetValue(manifest); };
            engine.Cfg.Settings.VrFpsLayer = true;
            string note;
            // With no layer files in folder, the install is refused and nothing is registered.
            Assert.False(XrLayer.Install(engine, out note));
            Assert.False(XrLayer.Installed);

            Directory.CreateDirectory(folder);
            foreach (string f in Directory.GetFiles(shipped)) File.Copy(f, Path.Combine(folder, Path.GetFileName(f)));
            try
            {
                Assert.True(XrLayer.Install(engine, out note), note);
                Assert.Equal(1, entry());
                // Applying a game profile must enable the layer; going back to the desktop must
                // disable it again.
                engine.Apply(new Profile { Name = "i18 VR game", Exes = { "i18vrgame" } }, true);
                Assert.Equal(0, entry());
                engine.UserBackToDesktop();
                Assert.Equal(1, entry());
                XrLayer.Uninstall(engine);
                Assert.False(XrLayer.Installed);
            }
            finally
            {
                // Uninstall runs again here so a failed assertion never leaves the layer
                // registered.
                XrLayer.Uninstall(engine);
                // Only the keys this test left empty go again.
                foreach (string key in new[] { layers, @"SOFTWARE\Khronos\OpenXR\1\ApiLayers", @"SOFTWARE\Khronos\OpenXR\1", @"SOFTWARE\Khronos\OpenXR", @"SOFTWARE\Khronos" })
                {
                    // Checked deepest first, since a parent can only be empty once its child is
                    // gone. The first missing or non-empty key ends the walk and keeps everything
                    // above it.
                    using (RegistryKey k = Registry.LocalMachine.OpenSubKey(key))
                        if (k == null || k.SubKeyCount > 0 || k.ValueCount > 0) break;
                    // Passing false makes a key that is already gone no error.
                    Registry.LocalMachine.DeleteSubKey(key, false);
                }
            }
        }
    }
}
