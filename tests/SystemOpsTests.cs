/*
 * Tests the system helpers: Norm cuts a path down to a bare process name, SafeCloseList filters
 * what may be closed, and CompareDriver orders version strings. CloseApps and ReopenApps stop and
 * restart a real process, and the engine's profile apply and return to the desktop switch power
 * plans.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using BeastTuner;
using Xunit;

public class SystemOpsTests
{
    [Fact]
    public void NormStripsFolderAndExeOnly()
    {
        // Only the folder and a trailing .exe go, in any case; a wildcard and an inner ".exe"
        // stay, and null gives an empty string.
        Assert.Equal("DCS", SystemOps.Norm(@"D:\Games\DCS World\bin\DCS.exe"));
        Assert.Equal("VirtualDesktop.Streamer", SystemOps.Norm("C:/Tools/VirtualDesktop.Streamer.EXE"));
        Assert.Equal("FortniteClient-Win64-Shipping*", SystemOps.Norm("FortniteClient-Win64-Shipping*"));
        Assert.Equal("setup.exe.old", SystemOps.Norm("setup.exe.old"));
        Assert.Equal("", SystemOps.Norm(null));
    }

    [Fact]
    public void SafeCloseListNeverClosesWindowsOrTheGame()
    {
        // Only OneDrive and Discord remain: svchost, anything under Windows, Defender, the game's
        // name Sim (matched from another folder) and the second Discord differing only in case are
        // dropped.
        List<string> names = SystemOps.SafeCloseList(new[] { "OneDrive.exe", "svchost", @"C:\Windows\System32\notepad.exe",
            @"C:\Program Files\Windows Defender\MSASCuiL.exe", @"E:\Games\Sim\Sim.exe", "Discord", "discord" }, new List<string> { @"D:\Sim.exe" });
        Assert.Equal(new[] { "OneDrive", "Discord" }, names);
        // With a null game list nothing is excluded as the game.
        Assert.Equal(new[] { "Sim" }, SystemOps.SafeCloseList(new[] { "Sim" }, null));
    }

    [Fact]
    public void CompareDriverGoesNumberByNumber()
    {
        // Parts compare as numbers: 24.3.1 is below 24.12.1 since 3 < 12, "560" equals "560.0",
        // and an empty string sorts below any version.
        Assert.True(SystemOps.CompareDriver("566.36", "566.14") > 0);
        Assert.True(SystemOps.CompareDriver("24.3.1", "24.12.1") < 0);
        Assert.Equal(0, SystemOps.CompareDriver("560", "560.0"));
        Assert.True(SystemOps.CompareDriver("", "551.86") < 0);
    }

    [Fact]
    public void ClosedAppComesBackFromItsProgram()
    {
        string dir = Path.Combine(Path.GetTempPath(), "er" + Guid.NewGuid().ToString("N"));
        // A random name so the test touches only its own process.
        string name = "ersleep" + Guid.NewGuid().ToString("N").Substring(0, 6), exe = Path.Combine(dir, name);
        Directory.CreateDirectory(dir);
        try
        {
            // A copy under a name of its own, so no other sleep on the machine is touched.
            File.Copy("/bin/sleep", exe);
            Process child = Process.Start(exe, "60");
            var log = new List<string>();
            // The name goes in with .exe and comes back without it in the closed entry.
            List<ClosedApp> closed = SystemOps.CloseApps(new[] { name + ".exe" }, log.Add);
            Assert.True(child.WaitForExit(5000));
            Assert.Equal(name, Assert.Single(closed).Name);
            Assert.Equal(exe, closed[0].Path);
            Assert.Contains("Closed " + name + " while playing.", log);

            // Mono has no WMI to read the command line from: the arguments Windows would have read.
            closed[0].Args = "5";
            // ReopenApps starts the saved path with Args "5", so the restarted copy ends by itself
            // after five seconds.
            SystemOps.ReopenApps(closed, log.Add);
            Assert.Contains("Reopened " + name + ".", log);
            Assert.Single(Process.GetProcessesByName(name));
        }
        finally
        {
            // Kills any copies still running, ignoring errors, before the folder is deleted.
            foreach (Process p in Process.GetProcessesByName(name)) { try { p.Kill(); p.WaitForExit(2000); } catch { } }
            Directory.Delete(dir, true);
        }
    }

    // A game's plan while it runs (Windows' hidden Ultimate Performance copied into view first), the one before after.
    [Fact]
    public void GamePlanIsSetWhileItRunsAndThePlanBeforeComesBack()
    {
        using (var rig = new Rig())
        {
            string before, now;
            // PowerPlans returns plans by name and gives the active one through its out argument.
            SystemOps.PowerPlans(out before);
            rig.Engine.Apply(new Profile { Name = "Plan game", Exes = { "plangame" }, PowerPlan = "Ultimate Performance" }, true);
            // While the game's profile is applied, the active plan must be the one listed as
            // Ultimate Performance.
            Assert.Equal(SystemOps.PowerPlans(out now)["Ultimate Performance"], now);
            // Going back to the desktop must bring back the plan read before.
            rig.Engine.UserBackToDesktop();
            SystemOps.PowerPlans(out now);
            Assert.Equal(before, now);
        }
    }
}
