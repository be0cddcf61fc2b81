using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using Microsoft.Win32;

namespace BeastTuner
{
    /// <summary>
    /// The two kinds of memory Hub deals with, kept apart on purpose. They are NOT
    /// the same thing:
    ///
    ///   1. GPU memory (VRAM). Graphics cards have their OWN memory, so what a game takes
    ///      there doesn't touch system RAM at all, and the reverse is also true. Nothing
    ///      here can free it; it is only listed.
    ///   2. System RAM. This is the one the Windows "clear memory now" buttons actually act on.
    /// </summary>
    public static class MemTools
    {
        // ---------------------------------------------------------------- free RAM

        private const int SystemMemoryListInformation     = 80;
        private const int MemoryPurgeStandbyList          = 4;

        private struct MemoryStatusEx
        {
            public uint dwLength;
            public uint dwMemoryLoad;
            public ulong ullTotalPhys;
            public ulong ullAvailPhys;
            public ulong ullTotalPageFile;
            public ulong ullAvailPageFile;
            public ulong ullTotalVirtual;
            public ulong ullAvailVirtual;
            public ulong ullAvailExtendedVirtual;
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GlobalMemoryStatusEx(ref MemoryStatusEx lpBuffer);

        [DllImport("ntdll.dll")]
        private static extern int NtSetSystemInformation(int InfoClass, ref int Info, int Length);

        public static double FreeRamGB()
        {
            try
            {
                MemoryStatusEx m = new MemoryStatusEx();
                // dwLength has to hold the struct's own size (64 bytes) before the call, or
                // GlobalMemoryStatusEx rejects the buffer.
                m.dwLength = (uint)Marshal.SizeOf(typeof(MemoryStatusEx));
                if (!GlobalMemoryStatusEx(ref m)) return -1;
                // For example, 8,589,934,592 available bytes gives 8.0. A return of -1 means the
                // figure could not be read, so callers must treat a negative value as unknown.
                return m.ullAvailPhys / (1024.0 * 1024 * 1024);
            }
            catch { return -1; }
        }

        private const uint TokenAdjustPrivileges = 0x20, TokenQuery = 0x8;
        private const uint SePrivilegeEnabled = 0x2;

        /// <summary>
        /// Pack = 1 keeps the layout at 4 + 8 + 4 = 16 bytes with no gap before Luid, so the single
        /// LUID-and-attributes entry sits directly after the count.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct TokenPrivileges
        {
            public int PrivilegeCount;
            public long Luid;
            public uint Attributes;
        }

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool OpenProcessToken(IntPtr proc, int access, out IntPtr token);
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool LookupPrivilegeValue(string sys, string name, out long luid);
        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool AdjustTokenPrivileges(IntPtr token, bool disable,
            ref TokenPrivileges newState, int len, IntPtr prev, IntPtr prevLen);
        [DllImport("kernel32.dll")]
        private static extern bool CloseHandle(IntPtr h);

        private static readonly object PurgeLock = new object();

        /// When Hub last emptied the RAM cache. The game watcher uses this to stop
        /// emptying it again seconds later because a game is STILL warming up — each
        /// purge throws away what the last one had cached, so repeating it every few
        /// seconds cost load time instead of saving it.
        public static DateTime LastPurgeUtc = DateTime.MinValue;

        /// <summary>
        /// Returns false if the token can't be opened, the name is unknown, or the privilege isn't
        /// actually granted. The token handle is always closed.
        /// </summary>
        private static bool EnablePrivilege(string name)
        {
            IntPtr token;
            if (!OpenProcessToken(Process.GetCurrentProcess().Handle,
                                  (int)(TokenAdjustPrivileges | TokenQuery), out token)) return false;
            try
            {
                TokenPrivileges tp = new TokenPrivileges();
                tp.PrivilegeCount = 1;
                tp.Attributes = SePrivilegeEnabled;
                if (!LookupPrivilegeValue(null, name, out tp.Luid)) return false;
                // AdjustTokenPrivileges returns TRUE even when the privilege wasn't
                // actually granted — GetLastError is the only way to tell.
                return AdjustTokenPrivileges(token, false, ref tp, 0, IntPtr.Zero, IntPtr.Zero)
                    && Marshal.GetLastWin32Error() == 0;
            }
            finally { CloseHandle(token); }
        }

        /// Empties Windows' standby/cache memory — the part that fills during gaming.
        public static string FreeRam(string why)
        {
            // Serialized: the game watcher can trigger this while the button does too.
            lock (PurgeLock)
            {
                double before = FreeRamGB();
                // Without this privilege the purge call is refused, so stop before touching memory
                // and say why.
                if (!EnablePrivilege("SeProfileSingleProcessPrivilege"))
                    return "Free RAM failed: Windows refused the memory-management privilege.";
                int command = MemoryPurgeStandbyList;
                // The purge takes the command as a 4-byte int passed by reference, and it only
                // works once the privilege above is enabled on this process's token; a nonzero
                // NTSTATUS means nothing is reported as freed.
                int st = NtSetSystemInformation(SystemMemoryListInformation, ref command, 4);
                // This is stamped before the status is checked, so the game watcher backs off even
                // after a failed call.
                LastPurgeUtc = DateTime.UtcNow;   // even a partial purge moved pages
                double after = FreeRamGB();
                if (st != 0)
                    return "Free RAM failed (NTSTATUS 0x" + st.ToString("X8") + ").";
                return string.Format("Free RAM ({0}): {1:0.0} GB -> {2:0.0} GB free (+{3:0.0} GB, standby cache emptied).",
                    why, before, after, Math.Max(0, after - before));
            }
        }

        // ---------------------------------------------------------------- GPU memory (VRAM)

        /// One process's GPU memory and what it is.
        public class VramUser
        {
            public int Pid;
            public string Name;
            public double MB;
        }

        /// Every process currently holding GPU memory, from Windows' own "GPU Process
        /// Memory" counters — the same per-process numbers Task Manager's GPU tab reads.
        /// This only reports; it closes nothing.
        public static List<VramUser> VramUsers(out string error)
        {
            error = null;
            var byPid = new Dictionary<int, double>();
            try
            {
                var cat = new PerformanceCounterCategory("GPU Process Memory");
                InstanceDataCollectionCollection all = cat.ReadCategory();
                InstanceDataCollection dedicated = all["dedicated usage"];
                if (dedicated == null)
                {
                    error = "Windows has no 'Dedicated Usage' counter on this PC.";
                    return new List<VramUser>();
                }
                foreach (InstanceData d in dedicated.Values)
                {
                    // instance names are "pid_123_luid_0x…" with one row PER ENGINE — a
                    // game's 3D and copy engines are separate rows, so add them up.
                    string[] parts = d.InstanceName.Split('_');
                    int pid;
                    // Rows that don't start with "pid" and a number are skipped rather than
                    // failing the whole list.
                    if (parts.Length < 2 || parts[0] != "pid" || !int.TryParse(parts[1], out pid)) continue;
                    // RawValue is in bytes, so 3,221,225,472 bytes becomes 3072.0 MB here and the
                    // per-engine rows for the same pid are then summed.
                    double mb = d.RawValue / (1024.0 * 1024);
                    double prev; byPid.TryGetValue(pid, out prev);
                    byPid[pid] = prev + mb;
                }
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return new List<VramUser>();
            }

            var list = new List<VramUser>();
            foreach (KeyValuePair<int, double> kv in byPid)
            {
                // Totals under 1 MB are dropped, so a process that only opened the device doesn't
                // clutter the list.
                if (kv.Value < 1) continue;   // under 1 MB is just something opening the device
                string name;
                try { using (Process p = Process.GetProcessById(kv.Key)) name = p.ProcessName; }
                catch { name = kv.Key == 0 ? "System" : "(ended)"; }
                list.Add(new VramUser { Pid = kv.Key, Name = name, MB = kv.Value });
            }
            // Largest users come first. On any failure above, the caller gets an empty list and a
            // message in error, never null.
            return list.OrderByDescending(u => u.MB).ToList();
        }

        // ---------------------------------------------------------------- game shader cache

        /// Where the drivers keep compiled shaders. Deleting these is safe: each game
        /// just rebuilds what it needs, slowly, the next time it uses that shader.
        /// A folder that doesn't exist is skipped by the caller.
        public static IEnumerable<string> ShaderCacheFolders()
        {
            string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string common = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            yield return Path.Combine(local, @"NVIDIA\DXCache");
            yield return Path.Combine(local, @"NVIDIA\GLCache");
            yield return Path.Combine(local, @"NVIDIA Corporation\NV_Cache");
            yield return Path.Combine(common, @"NVIDIA Corporation\NV_Cache");
            yield return Path.Combine(local, @"D3DSCache");
        }

        public static string ClearShaderCache()
        {
            long bytes = 0;
            int files = 0, skipped = 0;
            foreach (string folder in ShaderCacheFolders())
            {
                // A driver that isn't installed has no folder, and that is not an error.
                if (!Directory.Exists(folder)) continue;
                string[] all;
                // If the folder can't be listed, for example because access is denied, skip it and
                // go on to the other folders.
                try { all = Directory.GetFiles(folder, "*", SearchOption.AllDirectories); }
                catch { continue; }
                foreach (string f in all)
                {
                    try
                    {
                        // The length is read before deleting, and bytes and files are only counted
                        // once the delete succeeds, so the total reflects what was actually
                        // removed.
                        long len = new FileInfo(f).Length;
                        File.Delete(f);
                        bytes += len; files++;
                    }
                    catch { skipped++; }   // in use right now — leave it for the driver
                }
                // drop the subdirectories left empty, deepest first (they nest);
                // the cache folder itself stays
                try
                {
                    string[] dirs = Directory.GetDirectories(folder, "*", SearchOption.AllDirectories);
                    // Sorting by path length puts children ahead of their parents, so a parent
                    // that empties once its children are gone is removed in the same pass.
                    foreach (string d in dirs.OrderByDescending(p => p.Length))
                        try { if (Directory.GetFileSystemEntries(d).Length == 0) Directory.Delete(d); }
                        catch { /* the driver or a game has it open — leave it */ }
                }
                catch { /* the root itself vanished under us — nothing to tidy */ }
            }
            return string.Format("Shader cache cleared: {0} file(s), {1:0} MB{2}. Each game's next launch loads slower while it rebuilds its shaders.",
                files, bytes / (1024.0 * 1024), skipped > 0 ? " (" + skipped + " in use, skipped)" : "");
        }
    }
}
