using System;
using System.IO;
using System.Linq;

namespace BeastTuner
{
    // The GPU shader caches the PC check measures and clears (folders and delete in MemTools).
    public static class ShaderCache
    {
        public static long SizeBytes()
        {
            long bytes = 0;
            foreach (string folder in MemTools.ShaderCacheFolders())
            {
                // A missing or unreadable folder counts as empty.
                try { if (Directory.Exists(folder)) bytes += new DirectoryInfo(folder).GetFiles("*", SearchOption.AllDirectories).Sum(f => f.Length); }
                catch { }
            }
            return bytes;
        }

        public static string SizeText()
        {
            long bytes = SizeBytes();
            return bytes >= 1024L * 1024 * 1024 ? string.Format("{0:0.0} GB", bytes / (1024.0 * 1024 * 1024)) : string.Format("{0:0} MB", bytes / (1024.0 * 1024));
        }

        // Returns the bytes freed: files in use stay, so it is measured rather than summed.
        public static long Clear(Action<string> log)
        {
            long before = SizeBytes();
            log(MemTools.ClearShaderCache());
            return Math.Max(0, before - SizeBytes());
        }
    }
}
