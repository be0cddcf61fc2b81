/*
 * Tests GPU limit clamping, per-exe frame caps, and what an Engine does with the card and board
 * fans when a game profile is applied, runs hot or ends. Most tests use a Rig, which supplies the
 * Engine and whose Tick advances it by the given seconds. Each test leaves the card at stock,
 * either in finally or by going back to the desktop. BoardControls checks fan state through the
 * fans report the program writes, not through the board object.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BeastTuner;
using Xunit;

// One class, so nothing else drives the one stand-in card (stubs/native/nvml.c) at the same time.
[Collection("Store.Dir")]
public class GpuTests
{
    [Fact]
    public void RequestsPastTheCardsLimitsAreClamped()
    {
        // The finally puts the power limit and offsets back to default and shuts the card down, so
        // later tests start from stock.
        Gpu gpu = Gpu.Detect(null);
        try
        {
            // Set calls past the limit still report success; the card then reads back exactly its
            // maximum, so MaxPowerW + 100 reads as MaxPowerW.
            Assert.True(gpu.SetPowerLimitW(gpu.MaxPowerW + 100));
            Assert.True(gpu.SetOffset(false, gpu.CoreOffMax + 500));
            Assert.Equal(gpu.MaxPowerW, gpu.Sample().PowerLimitW);
            Assert.Equal(gpu.CoreOffMax, gpu.GetOffset(false));
        }
        finally { gpu.SetPowerLimitW(gpu.DefaultPowerW); gpu.ResetToStock(); gpu.Shutdown(); }
    }

    [Fact]
    public void FrameCapIsSetReadBackRemovedAndItsProfileDeleted()
    {
        // An eight-character random suffix keeps each run's exe, and so its profile, apart from
        // earlier runs.
        string exe = "capgame" + Guid.NewGuid().ToString("N").Substring(0, 8), info;
        // Set takes exe names without .exe, while Get and DeleteProfileOf take the file name with
        // it; setting 0 fps removes the cap.
        Assert.Contains("set to 90 fps", FrameCap.Set(new[] { exe }, 90, "Cap game"));
        Assert.Equal(90, FrameCap.Get(exe + ".exe", out info));
        Assert.Contains("removed", FrameCap.Set(new[] { exe }, 0, "Cap game"));
        Assert.Equal(0, FrameCap.Get(exe + ".exe", out info));
        Assert.Equal("deleted", FrameCap.DeleteProfileOf(exe + ".exe"));
        // -1 from Get means no profile exists for the exe any more, unlike 0, which is a profile
        // with no cap.
        Assert.Equal(-1, FrameCap.Get(exe + ".exe", out info));
    }

    [Fact]
    public void FrameCapIsSetForEveryExeOfAGame()
    {
        string exe = "capgame" + Guid.NewGuid().ToString("N").Substring(0, 8), info;
        // Both exes must get the cap; the test cleans up by deleting the profile through the first
        // exe.
        Assert.Contains("set to 90 fps", FrameCap.Set(new[] { exe, exe + "-dx12" }, 90, "Cap game " + exe));
        Assert.Equal(90, FrameCap.Get(exe + ".exe", out info));
        Assert.Equal(90, FrameCap.Get(exe + "-dx12.exe", out info));
        Assert.Equal("deleted", FrameCap.DeleteProfileOf(exe + ".exe"));
    }

    /// <summary>
    /// Fixed custom tune shared by several tests: +150 MHz core, +800 MHz memory and a 210 W power
    /// limit.
    /// </summary>
    static Profile Game() { return new Profile { Name = "Stand-in game", Exes = { "standingame" }, Stage = "custom", CoreOffsetMHz = 150, MemOffsetMHz = 800, PowerLimitW = 210 }; }

    [Fact]
    public void GameProfileTunesTheGpuAndBackToDesktopRestoresStock()
    {
        using (var rig = new Rig())
        {
            Engine e = rig.Engine;
            Assert.IsType<NvidiaGpu>(e.Gpu);
            // The card must then report exactly the profile's offsets and power limit; the desktop
            // brings back 0 offsets and the default limit.
            e.Apply(Game(), true);
            Assert.Equal(150, e.Gpu.GetOffset(false));
            Assert.Equal(800, e.Gpu.GetOffset(true));
            Assert.Equal(210, e.Gpu.Sample().PowerLimitW);
            e.UserBackToDesktop();
            Assert.Equal(0, e.Gpu.GetOffset(false));
            Assert.Equal(0, e.Gpu.GetOffset(true));
            Assert.Equal(e.Gpu.DefaultPowerW, e.Gpu.Sample().PowerLimitW);
        }
    }

    [Fact]
    public void AGameDetectedStraightAfterAnotherGetsASessionOfItsOwn()
    {
        using (var rig = new Rig())
        {
            Engine e = rig.Engine;
            e.Testing = false;   // sessions are kept outside test mode only
            e.Cfg.Settings.AutoFreeRam = false;
            e.Cfg.Settings.MeasureFps = false;
            // A second game applied without a trip to the desktop must start a session of its own,
            // named for the new game.
            e.Apply(Game(), false);
            Profile next = Game();
            next.Name = "Next stand-in game";
            e.Apply(next, false);   // as detection does when the first game closes while this one runs
            // _session is private; reflection reads which game the current session belongs to.
            var session = (SessionStats)typeof(Engine).GetField("_session", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(e);
            Assert.Equal("Next stand-in game", session.Game);
        }
    }

    [Fact]
    public void HeatGuardRaisesTheFansFirstThenBacksTheCoreOff()
    {
        using (var rig = new Rig())
        {
            Engine e = rig.Engine;
            e.Cfg.Settings.GpuTempLimitC = 20;   // the stand-in card never runs cooler than its room
            e.Apply(Game(), true);
            // After 5 hot seconds the fans are at 100% and the core offset is still untouched.
            rig.Tick(5);
            Assert.Equal(100, e.Gpu.Sample().FanPct);
            Assert.Equal(150, e.Gpu.GetOffset(false));
            rig.Tick(35);   // 30 s for the fans, then 5 more hot seconds
            // Fans at full for 30 s and still hot, so one step comes off. For example, a 15 MHz
            // step leaves 150 - 15 = 135.
            Assert.Equal(150 - e.Cfg.Settings.TempBackoffStepMHz, e.Gpu.GetOffset(false));
            rig.Tick(10);   // the fans stay at 100% between the steps...
            e.UserBackToDesktop();
            Assert.NotEqual(100, e.Gpu.Sample().FanPct);   // ...and go back to the card with the game
        }
    }

    // The board's fan controls as the program's own fans report shows them, after a fresh poll.
    static string[] BoardControls(Engine e)
    {
        int caseMax, pump;
        // ReadFans polls the board first, so the report saved next shows the current state; its
        // out values aren't used.
        e.Board.ReadFans(out caseMax, out pump);
        e.Board.SaveReport();
        // Keeps only the report lines that start with Control, one for each fan control.
        return File.ReadAllLines(Path.Combine(Store.LogDir, "fans.txt")).Where(l => l.TrimStart().StartsWith("Control")).ToArray();
    }

    [Fact]
    public void AllFansFullSetsTheBoardFansAndOffHandsThemBackToTheBios()
    {
        using (var rig = new Rig())
        {
            Engine e = rig.Engine;
            Assert.True(e.Board.Ok, e.Board.Status);
            // Full fans must put the card at 100% and every board control at 100 % in Software
            // mode; turning it off hands each control back to Default.
            e.SetFansMax(true);
            Assert.Equal(100, e.Gpu.Sample().FanPct);
            // Checked for emptiness first, because Assert.All passes on an empty list.
            Assert.NotEmpty(BoardControls(e));
            Assert.All(BoardControls(e), l => Assert.EndsWith("100 %  (controllable, mode Software)", l));
            e.SetFansMax(false);
            Assert.All(BoardControls(e), l => Assert.Contains("mode Default", l));
        }
    }

    [Fact]
    public void InAGameTheBoardFansFollowTheCpuCurveAndGoBackToTheBiosWhenItCools()
    {
        using (var rig = new Rig())
        {
            Engine e = rig.Engine;
            e.Cfg.Settings.CpuFanCurve = "25:60, 90:100";   // a CPU is never cooler than its room
            e.Apply(Game(), true);
            // Four seconds are enough for the curve to put the board fans in Software mode.
            rig.Tick(4);
            Assert.Contains(e.LogLines, l => l.Contains("motherboard fans sped up to"));
            Assert.Contains(BoardControls(e), l => l.Contains("mode Software"));
            e.Cfg.Settings.CpuFanCurve = "90:100";           // nor as hot as 83 C (90 - 7), below which the fans go back
            // Within 30 s the CPU is below 83 C on this curve, so control goes back to the BIOS
            // and every control reads Default.
            rig.Tick(30);
            Assert.Contains(e.LogLines, l => l.Contains("motherboard fans back to the BIOS curve"));
            Assert.All(BoardControls(e), l => Assert.Contains("mode Default", l));
        }
    }
}
