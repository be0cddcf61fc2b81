/*
 * Checks that GpuPref writes a per-exe entry under the current user's DirectX GPU preference key:
 * the first call reports a change, a repeat reports none, and the stored value stays.
 */
using System;
using BeastTuner;
using Microsoft.Win32;
using Xunit;

public class GpuPrefTests
{
    [Fact]
    public void HighPerformanceIsSetOnceForAGame()
    {
        string exe = "/games/" + Guid.NewGuid().ToString("N") + "/game.exe";
        using (new OutsideRecords())
        {
            Assert.True(GpuPref.SetHighPerformance(exe));
            Assert.False(GpuPref.SetHighPerformance(exe));
            using (var k = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\DirectX\UserGpuPreferences"))
                Assert.Equal("GpuPreference=2;", k.GetValue(exe));
        }
    }
}
