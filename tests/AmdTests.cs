using System;
using System.Reflection;
using BeastTuner;
using Xunit;

public class AmdTests
{
    // A game's tune as Engine applies it (power, core and memory offsets, fans 100%), read back from the card,
    // then reverted as Engine does on the way back to the desktop.
    [Fact]
    public void ATuneIsAppliedReadBackAndReverted()
    {
        var g = new AmdGpu();
        Assert.True(g.Init(), g.LastError);
        try
        {
            Assert.True(g.SetPowerLimitW(g.DefaultPowerW * 1.1), g.LastError);
            Assert.True(g.SetOffset(false, 100), g.LastError);
            Assert.True(g.SetOffset(true, 50), g.LastError);
            Assert.True(g.SetFanPct(100), g.LastError);
            var s = g.Sample();
            Assert.True(s.Ok);
            Assert.Equal(g.DefaultPowerW * 1.1, s.PowerLimitW, 3);
            Assert.Equal(100, s.FanPct);
            Assert.Equal(100, g.GetOffset(false));
            Assert.Equal(50, g.GetOffset(true));

            Assert.True(g.FanAuto(), g.LastError);
            g.ResetToStock();
            s = g.Sample();
            Assert.Equal(g.DefaultPowerW, s.PowerLimitW, 3);
            Assert.True(s.FanPct < 100);
            Assert.Equal(0, g.GetOffset(false));
            Assert.Equal(0, g.GetOffset(true));
        }
        finally { g.FanAuto(); g.ResetToStock(); g.Shutdown(); }
    }

    // The first cap saves the card's own settings and a second cap keeps them; clearing with the saved text on a
    // new AmdGpu (as after a restart, from State.AmdCapSaved) puts them all back.
    [Fact]
    public void AFrameCapIsTakenBackToTheCardsOwnSettings()
    {
        var g = new AmdGpu();
        var after = new AmdGpu();
        Assert.True(g.Init(), g.LastError);
        try
        {
            string before = g.GameSettingsText(), how;
            Assert.True(g.SetFrameCap(60, out how), how);
            Assert.True(g.SetFrameCap(90, out how), how);
            Assert.Contains("Radeon Chill on (90-90 fps)", g.GameSettingsText());
            Assert.True(after.Init(), after.LastError);
            Assert.True(after.ClearFrameCap(g.FrameCapSaved));
            Assert.Equal(before, after.GameSettingsText());
        }
        finally { g.ClearFrameCap(string.Empty); g.Shutdown(); after.Shutdown(); }
    }

    // After five failed reads the card is restarted; while the driver is still away (the stand-in refuses
    // ADLXInitialize for EVERYRIG_STUB_GPU=nvidia) that restart fails, and the next one, 60 s on, brings it back.
    [Fact]
    public void SamplingComesBackAfterARestartThatFoundNoDriver()
    {
        var g = new AmdGpu();
        Assert.True(g.Init(), g.LastError);
        FieldInfo fails = typeof(AmdGpu).GetField("_sampleFails", BindingFlags.NonPublic | BindingFlags.Instance);
        FieldInfo last = typeof(AmdGpu).GetField("_lastReinit", BindingFlags.NonPublic | BindingFlags.Instance);
        string stub = Environment.GetEnvironmentVariable("EVERYRIG_STUB_GPU");
        try
        {
            fails.SetValue(g, 5);
            Environment.SetEnvironmentVariable("EVERYRIG_STUB_GPU", "nvidia");
            Assert.False(g.Sample().Ok);
            Environment.SetEnvironmentVariable("EVERYRIG_STUB_GPU", stub);
            last.SetValue(g, DateTime.MinValue);
            Assert.True(g.Sample().Ok, g.LastError);
            Assert.True(g.TakeReconnected());
        }
        finally { Environment.SetEnvironmentVariable("EVERYRIG_STUB_GPU", stub); g.Shutdown(); }
    }
}
