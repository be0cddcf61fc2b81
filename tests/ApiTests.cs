/*
 * Integration tests that run the program's service code against a real local HTTP service process.
 * ApiService is an xUnit class fixture: it finds the service executable and starts it under mono
 * on a free loopback port with a fresh data folder. It waits for the service's first output line,
 * then repoints EVERYRIG_API and EVERYRIG_DOWNLOADS at it. ApiTests drives License, Updater,
 * GameDb, BaseTune and Api against that one server, often reaching private statics by reflection.
 * Every test puts shared static state and files back in finally blocks, since all tests in the
 * class share the fixture.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using BeastTuner;
using Xunit;

// Starts the web service stand-in (stubs/WebService) on a free 127.0.0.1 port with a temp data folder and points
// EVERYRIG_API and EVERYRIG_DOWNLOADS (its HTTPS port) at it; stops it and removes the folder after the tests.
public class ApiService : IDisposable
{
    /// <summary>
    /// Unique per run, so runs never share a data folder; the update test writes the files the
    /// service publishes straight into it.
    /// </summary>
    public readonly string Data = Path.Combine(Path.GetTempPath(), "everyrig-api-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Captured at construction so Dispose can put back whatever was set before, including null,
    /// which removes the variable.
    /// </summary>
    readonly string before = Environment.GetEnvironmentVariable("EVERYRIG_API"), downloads = Environment.GetEnvironmentVariable("EVERYRIG_DOWNLOADS");
    readonly Process server;

    public ApiService()
    {
        string dir = AppDomain.CurrentDomain.BaseDirectory;
        while (!Directory.Exists(Path.Combine(dir, "stubs", "WebService"))) dir = Path.GetDirectoryName(dir.TrimEnd('/'));
        // Takes the first WebService.exe found anywhere under bin, whatever build configuration
        // produced it.
        string exe = Directory.GetFiles(Path.Combine(dir, "stubs", "WebService", "bin"), "WebService.exe", SearchOption.AllDirectories)[0];
        // Binding to port 0 lets the OS choose an unused port, which is read back and released for
        // the service to take.
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        int port = ((IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        // The port and the data folder are passed as command-line arguments, each path quoted;
        // standard output is redirected so the read below can wait on it.
        server = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" " + port + " \"" + Data + "\"") { UseShellExecute = false, RedirectStandardOutput = true });
        // Its first line comes once it listens.
        server.StandardOutput.ReadLine();
        Environment.SetEnvironmentVariable("EVERYRIG_API", "http://127.0.0.1:" + port + "/");
        // The downloads base is HTTPS on the port 1000 above the API port. For example, API port
        // 40123 gives downloads on 41123.
        Environment.SetEnvironmentVariable("EVERYRIG_DOWNLOADS", "https://127.0.0.1:" + (port + 1000) + "/");
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("EVERYRIG_API", before);
        Environment.SetEnvironmentVariable("EVERYRIG_DOWNLOADS", downloads);
        // Killing and then waiting for exit means the process no longer holds the data folder when
        // it is deleted.
        server.Kill();
        server.WaitForExit();
        Directory.Delete(Data, true);
    }
}

/// <summary>
/// IClassFixture makes xUnit build one ApiService before the first test here and dispose it after
/// the last, handing it to every test instance's constructor.
/// </summary>
public class ApiTests : IClassFixture<ApiService>
{
    readonly ApiService service;
    /// <summary>
    /// Computed from Store.Dir for each test instance; tests that may create this file delete it
    /// afterwards only if it wasn't there before.
    /// </summary>
    readonly string tunes = Path.Combine(Store.Dir, "tunes.dat");

    public ApiTests(ApiService s)
    {
        service = s;
    }

    [Fact]
    public void TheServersTrialStartOnlyMovesTheLocalStartEarlier()
    {
        // trialStart and RenewOnce are private statics of License; reflection lets the test seed
        // the local trial start and run one renewal against the service.
        var start = typeof(License).GetProperty("trialStart", BindingFlags.NonPublic | BindingFlags.Static);
        var renew = typeof(License).GetMethod("RenewOnce", BindingFlags.NonPublic | BindingFlags.Static);
        object was = start.GetValue(null);
        // Disposed in finally, after the original trial start has been put back.
        var records = new OutsideRecords(true);
        try
        {
            DateTime server;
            Assert.True(Api.TrialStart(out server));
            // A local start three days after the server's must be replaced by the server's value
            // exactly.
            start.SetValue(null, server.AddDays(3));
            // RenewOnce takes a logging callback; the empty lambda discards its messages.
            renew.Invoke(null, new object[] { new Action<string>(s => { }) });
            Assert.Equal(server, start.GetValue(null));
            // A local start three days before the server's is already earlier and must stay as it
            // is, so renewal only ever moves the start back.
            start.SetValue(null, server.AddDays(-3));
            renew.Invoke(null, new object[] { new Action<string>(s => { }) });
            Assert.Equal(server.AddDays(-3), start.GetValue(null));
        }
        finally
        {
            start.SetValue(null, was);
            records.Dispose();
        }
    }

    [Fact]
    public void AKeyIsRefusedWithTheServicesError()
    {
        // The service's own error text must come back unchanged from Enter. The refused key leaves
        // the program unlicensed, and the connection is still reported as reachable.
        Assert.Equal("unknown key", License.Enter("EVRG-TEST-0000-0000-0001"));
        Assert.False(License.Licensed);
        Assert.StartsWith("Server: reachable", Api.ConnectionStatus);
    }

    [Fact]
    public void UpdaterSeesANewerVersionAndKeepsItsDownloadOnlyWhenTheHashMatches()
    {
        // A GUID in the content gives each run different bytes, and so a different hash.
        byte[] setup = Encoding.ASCII.GetBytes("setup " + Guid.NewGuid());
        // The service publishes what lies in its data folder: a setup with the version in its
        // name, and a .txt beside it that the test expects back as the notes.
        File.WriteAllBytes(Path.Combine(service.Data, "EveryRig-Setup-99.1.0.exe"), setup);
        File.WriteAllText(Path.Combine(service.Data, "EveryRig-Setup-99.1.0.txt"), "Faster scans.");
        string sha, downloads = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
        // The installer is expected in the user's Downloads folder, or in the temp folder when
        // there is none; the same path is checked and deleted later.
        string dest = Path.Combine(Directory.Exists(downloads) ? downloads : Path.GetTempPath(), "EveryRig-Setup-99.1.0.exe");
        // Lower-case hex SHA-256 with no dashes, the form Updater.Sha is compared with.
        using (var h = SHA256.Create()) sha = BitConverter.ToString(h.ComputeHash(setup)).Replace("-", string.Empty).ToLowerInvariant();
        bool hadTunes = File.Exists(tunes), exited = false;
        // The update's question is answered Yes, any other window (also one an earlier test's timers open) No; the texts
        // of the message boxes are taken down (Mono's MessageBoxForm keeps its text in msgbox_text).
        var shown = new List<string>();
        // A Windows Forms timer ticks on the UI thread, so it keeps running while the modal boxes
        // Install shows are pumping messages, and it closes them by setting DialogResult.
        var answer = new System.Windows.Forms.Timer { Interval = 100 };
        answer.Tick += delegate
        {
            // ToList copies the open forms first, because setting DialogResult on a modal form
            // closes it and would change Application.OpenForms during the loop.
            foreach (Form f in Application.OpenForms.Cast<Form>().Where(f => f.Modal).ToList())
            {
                // The ?. turns a form without that field into null, which Convert.ToString makes
                // an empty string, so that form is still recorded and answered No.
                shown.Add(Convert.ToString(f.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(f)));
                f.DialogResult = shown.Last().Contains("Download and install it now?") ? DialogResult.Yes : DialogResult.No;
            }
        };
        answer.Start();
        try
        {
            // pollOnce is private; invoking it runs one update check against the service right
            // now.
            typeof(Updater).GetMethod("pollOnce", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { new Action<string>(s => { }) });
            Assert.True(Updater.Available);
            Assert.Equal("99.1.0", Updater.NewVersion);
            Assert.Equal(sha, Updater.Sha);
            Assert.Equal("Faster scans.", Updater.Notes);
            // Under Mono the downloaded file (no program) doesn't start, which the program says with the file kept.
            Updater.Install(null, () => exited = true);
            // Passes if either the exit callback ran or a box said the file was downloaded and
            // checked; on failure every box text seen is listed.
            Assert.True(exited || shown.Any(s => s.Contains("was downloaded and checked")), string.Join("\n", shown));
            // Either way, the saved file must be byte for byte the published setup.
            Assert.Equal(setup, File.ReadAllBytes(dest));
            // Another file behind the published hash
            File.WriteAllText(Path.Combine(service.Data, "EveryRig-Setup-99.1.0.exe"), "another file");
            Updater.Install(null, () => exited = true);
            Assert.Contains(shown, s => s.Contains("didn't match the published file"));
            // A download that fails the hash check must not be left on disk.
            Assert.False(File.Exists(dest));
        }
        finally
        {
            answer.Dispose();
            // The static updater fields go back to empty strings so no other test sees this
            // version, hash or URL.
            Updater.NewVersion = Updater.Notes = Updater.Url = Updater.Sha = string.Empty;
            File.Delete(dest);
            if (!hadTunes) File.Delete(tunes);
        }
    }

    [Fact]
    public void AnInstalledNewerGameListIsTheOneLoaded()
    {
        // GameDb keeps its local list under Store.Dir, so a fresh folder keeps this install apart
        // from the user's data.
        string old = Store.Dir, dir = Path.Combine(Path.GetTempPath(), "everyrig-gamedb-" + Guid.NewGuid().ToString("N"));
        // The private static loaded is set back to null in finally so nothing loaded from the temp
        // folder carries over to later tests.
        FieldInfo loaded = typeof(GameDb).GetField("loaded", BindingFlags.NonPublic | BindingFlags.Static);
        bool changed = GameDb.Changed;
        Directory.CreateDirectory(dir);
        Store.Dir = dir;
        try
        {
            string msg;
            // The version is one above the built-in GameDb.Version, so the installed list counts
            // as newer and must be the one Find searches.
            byte[] data = Encoding.UTF8.GetBytes("{\"version\":" + (GameDb.Version + 1) + ",\"date\":\"2026-12-01\",\"titles\":[{\"name\":\"i26 Game\",\"exes\":[\"i26game.exe\"]}]}");
            // msg doubles as the assertion message, so a refused install shows its reason.
            Assert.True(GameDb.Install(data, null, out msg), msg);
            DbTitle t = GameDb.Find(new[] { "i26game.exe" });
            Assert.NotNull(t);
            Assert.Equal("i26 Game", t.name);
            Assert.True(File.Exists(GameDb.LocalFile));
        }
        finally
        {
            Store.Dir = old;
            loaded.SetValue(null, null);
            GameDb.Changed = changed;
            Directory.Delete(dir, true);
        }
    }

    [Fact]
    public void BaseTuneStoresTheTuneTheServiceReturns()
    {
        // An empty profile list is enough, because Fetch is handed the profile directly.
        var eng = new Engine { Cfg = new AppConfig { Profiles = new List<Profile>() } };
        var p = new Profile { Name = "DCS World " + Guid.NewGuid().ToString("N") };
        p.Exes.Add("DCS.exe");
        bool hadTunes = File.Exists(tunes);
        try
        {
            // Fetch returns before the tune arrives, so the loop polls up to 100 times at 100 ms,
            // about 10 s, pumping results into the engine until Cached has an entry.
            typeof(BaseTune).GetMethod("Fetch", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { eng, p });
            for (int i = 0; i < 100 && BaseTune.Cached(p) == null; i++)
            {
                Thread.Sleep(100);
                BaseTune.Pump(eng);
            }
            TuneEntry e = BaseTune.Cached(p);
            // When nothing arrived in time, the engine's log becomes the failure message.
            Assert.True(e != null, string.Join("\n", eng.LogLines));
            // found, stage and cpu must hold the tune the service returned for this profile's exe.
            Assert.True(e.found);
            Assert.Equal("strong", e.stage);
            Assert.Equal("sim", e.cpu);
        }
        finally
        {
            if (!hadTunes) File.Delete(tunes);
        }
    }

    [Fact]
    public void AProblemReportGetsAnIdFromTheService()
    {
        // Report returns the id the service assigns, or null with error explaining why.
        string error, id = Api.Report("The dashboard froze after a scan.", string.Empty, Convert.ToBase64String(new byte[] { 80, 75, 5, 6 }), string.Empty, out error);
        Assert.True(id != null, error);
        // The id comes back as text and must parse as a positive integer.
        Assert.True(int.Parse(id) > 0);
    }
}
