using System;
using System.Management;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace BeastTuner
{
    public static class GpuPref
    {
        private static int count = -1;

        public static int RealGpuCount
        {
            get
            {
                if (count >= 0) return count;
                int n = 0;
                try
                {
                    using (var s = new ManagementObjectSearcher("SELECT Name, AdapterCompatibility FROM Win32_VideoController"))
                    using (var found = s.Get())
                        foreach (ManagementObject o in found)
                        {
                            string nm = (o["Name"] as string ?? "") + " " + (o["AdapterCompatibility"] as string ?? "");
                            if (Regex.IsMatch(nm, "virtual|remote|basic display|parsec|meta|oculus|idd", RegexOptions.IgnoreCase)) continue;
                            if (Regex.IsMatch(nm, "nvidia|amd|radeon|advanced micro|intel", RegexOptions.IgnoreCase)) n++;
                        }
                }
                catch { }
                count = n;
                return n;
            }
        }

        public static bool Hybrid { get { return RealGpuCount > 1; } }

        public static bool SetHighPerformance(string exePath)
        {
            try
            {
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\DirectX\UserGpuPreferences"))
                {
                    string cur = k.GetValue(exePath) as string;
                    if (cur != null && cur.Contains("GpuPreference=2;")) return false;
                    // Only the GpuPreference entry is replaced; the program's other graphics settings in the value stay.
                    k.SetValue(exePath, Regex.Replace(cur ?? "", @"GpuPreference=\d*;", "") + "GpuPreference=2;");
                    return true;
                }
            }
            catch { return false; }
        }
    }
}
