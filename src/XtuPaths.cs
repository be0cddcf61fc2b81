using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace BeastTuner
{
    // Where Intel XTU is installed; its SDK assemblies are loaded from that folder.
    public static class XtuPaths
    {
        const string SdkFile = "IntelOverclockingSDK.dll";
        static bool s_hooked;

        static IEnumerable<string> CandidateFolders()
        {
            foreach (var pf in new[] { Environment.SpecialFolder.ProgramFilesX86, Environment.SpecialFolder.ProgramFiles })
            {
                string root = Environment.GetFolderPath(pf);
                if (string.IsNullOrEmpty(root)) continue;
                yield return Path.Combine(root, "Intel", "Intel(R) Extreme Tuning Utility", "Client");
                yield return Path.Combine(root, "Intel", "Intel(R) Extreme Tuning Utility");
            }
        }

        // The XTU folder that holds the SDK, or null when XTU is not installed.
        public static string Root
        {
            get
            {
                foreach (string d in CandidateFolders())
                    if (File.Exists(Path.Combine(d, SdkFile))) return d;
                return null;
            }
        }

        // Call once, first thing: the SDK assemblies are then found in the XTU folder.
        public static void HookResolver()
        {
            if (s_hooked) return;
            s_hooked = true;
            AppDomain.CurrentDomain.AssemblyResolve += Resolve;
        }

        static Assembly Resolve(object sender, ResolveEventArgs args)
        {
            try
            {
                string dir = Root;
                if (dir == null) return null;
                string p = Path.Combine(dir, new AssemblyName(args.Name).Name + ".dll");
                return File.Exists(p) ? Assembly.UnsafeLoadFrom(p) : null;
            }
            catch { return null; }
        }
    }

    // One XTU control as XtuBridge.Refresh reads it.
    public class XtuControl
    {
        public uint Id;
        public string Name, Category, Units, Type;
        public decimal Default, Active, Min, Max;
        public bool ReadOnly, Enabled, Reboot, RealTime;
        public List<decimal> Values;
        public int ValueCount;
    }
}
