/*
 * Collects a snapshot of the machine into an HwInfo: CPU, GPU, board, BIOS, Windows build, RAM
 * layout, drives, active network link, Windows gaming settings, VR runtimes and helper tools. Scan
 * is the main path and fills the snapshot from WMI, the registry and folder checks. Every query
 * goes through Wmi, Prop and PropL, which swallow errors, so a failed query leaves that field at
 * its HwInfo default instead of aborting the scan. ParseCpu turns the CPU name into Intel tier,
 * generation and unlock flags, and both Scan and SupportsXtu7Cpu use it. The app must set
 * GameFolders before Scan for the games-on-HDD check to run.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Drawing;
using System.Windows.Forms;
using System.IO;
using System.IO.Ports;
using System.Management;
using System.Text.RegularExpressions;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.ServiceProcess;
using System.Web.Script.Serialization;
using System.IO.Compression;
namespace BeastTuner
{
    /// <summary>Detects the machine's hardware via WMI, the registry and the file system.</summary>
    public static class HardwareScan
    {
        // Installed games as (name, folder) pairs, supplied by the app; null = unknown
        public static Func<List<KeyValuePair<string, string>>> GameFolders;
        /// <summary>
        /// True only on an AMD CPU while RyzenTune.On is false. The vendor result is cached, but
        /// RyzenTune.On is read on every call, so toggling it takes effect without a rescan.
        /// </summary>
        public static bool CpuPresetsHidden()
        {
            // On AMD the CPU presets stay hidden unless the Ryzen path is switched on.
            return IsAmdCpu() && !RyzenTune.On;
        }
        // CPU vendor check: PROCESSOR_IDENTIFIER first, RyzenCheck as the fallback; cached.
        static int isAmdCached = -1; // -1 unknown, 0 non-AMD, 1 AMD
        public static bool IsAmdCpu()
        {
            // Only the first call detects the vendor. Later calls return the cached answer for the
            // rest of the process, even if that answer was wrong.
            if (isAmdCached < 0)
            {
                bool amd = false;
                // A missing variable becomes "" and does not match. An exception leaves amd false,
                // so the RyzenCheck fallback still runs.
                try { amd = (Environment.GetEnvironmentVariable("PROCESSOR_IDENTIFIER") ?? "").IndexOf("AuthenticAMD", StringComparison.OrdinalIgnoreCase) >= 0; }
                catch { }
                // RyzenCheck.IsAmd is consulted only when the environment variable did not already
                // show AMD.
                if (!amd) amd = RyzenCheck.IsAmd;
                isAmdCached = amd ? 1 : 0;
            }
            return isAmdCached == 1;
        }
        // WMI query helper: query + optional \\root\... scope, returns results; never throws.
        internal static IEnumerable<ManagementObject> Wmi(string cls, string scope = null)
        {
            // Objects are added inside the try, so a failure partway through returns the objects
            // already found rather than an empty list.
            var list = new List<ManagementObject>();
            // With no scope the searcher uses the default WMI namespace (root\cimv2). Storage
            // classes such as MSFT_PhysicalDisk need the explicit scope passed by the caller.
            try { using (var s = scope != null ? new ManagementObjectSearcher(scope, cls) : new ManagementObjectSearcher(cls)) using (var found = s.Get()) foreach (ManagementObject mo in found) list.Add(mo); } catch { }
            return list;
        }
        /// <summary>
        /// A null, missing or unreadable property comes back as "", so callers can use string
        /// members without null checks.
        /// </summary>
        internal static string Prop(ManagementObject o, string k)
        { try { return (Convert.ToString(o[k]) ?? "").Trim(); } catch { return ""; } }
        /// <summary>
        /// A null property converts to 0, and a non-numeric or out-of-range value throws and also
        /// returns 0, so 0 can mean either absent or zero.
        /// </summary>
        internal static long PropL(ManagementObject o, string k)
        { try { return Convert.ToInt64(o[k]); } catch { return 0; } }
        // Memory channel letter encoded in a DIMM's WMI locator, e.g. DeviceLocator 'P0 CHANNEL A DIMM 1'.
        static string ChanOf(string deviceLocator, string bankLabel)
        {
            // Both labels are joined and upper-cased so a channel letter in either one is found.
            string s = ((deviceLocator ?? "") + " " + (bankLabel ?? "")).ToUpperInvariant();
            // For example, 'P0 CHANNEL A DIMM 1' yields "A". The \b stops a letter that runs
            // straight into more word characters from matching.
            var m = Regex.Match(s, @"CHANNEL\s*([A-D])\b");
            if (m.Success) return m.Groups[1].Value;
            // The fallback reads forms like "DIMM_B1" or "DIMMA2" as channel B or A. Only letters
            // A to D are recognised, so at most four channels are ever counted.
            m = Regex.Match(s, @"\bDIMM[_ ]?([A-D])\d");
            if (m.Success) return m.Groups[1].Value;
            return ""; // unknown
        }
        public static HwInfo Scan(Gpu gpu)
        {
            // Later steps use GpuName, NetLink, HddGames, HddLetters and Drives without null
            // checks, so HwInfo has to start them non-null.
            var h = new HwInfo();
            // CPU
            foreach (ManagementObject o in Wmi("SELECT Name, Manufacturer, NumberOfCores, NumberOfLogicalProcessors FROM Win32_Processor"))
            {
                // Runs of whitespace are collapsed to one space, since WMI processor names can be
                // padded.
                h.CpuName = Regex.Replace(Prop(o, "Name"), @"\s+", " ");
                string man = Prop(o, "Manufacturer");
                // The vendor is normalised to exactly "Intel" or "AMD", or left as the raw
                // manufacturer string. ParseCpu's X3D check and SupportsXtu7Cpu compare against
                // these exact values.
                h.CpuVendor = man.IndexOf("Intel", StringComparison.OrdinalIgnoreCase) >= 0 ? "Intel" : (man.IndexOf("AMD", StringComparison.OrdinalIgnoreCase) >= 0 ? "AMD" : man);
                h.Cores = (int)PropL(o, "NumberOfCores");
                h.Threads = (int)PropL(o, "NumberOfLogicalProcessors");
                // Only the first processor is read, so on a multi-socket machine cores and threads
                // describe one socket.
                break;
            }
            // ParseCpu must run after CpuName and CpuVendor are set, because it reads both.
            ParseCpu(h);
            // GPU
            if (gpu != null)
            {
                // The vendor becomes "none" when the tuner is unusable. The name check below then
                // replaces it if the name identifies a brand.
                h.GpuTuning = gpu.Ok;
                h.GpuVendor = gpu.Ok ? gpu.Vendor : "none";
                h.GpuName = gpu.Name ?? "";
                h.GpuMaxBoostMHz = gpu.MaxBoostMHz;
                h.GpuDefaultW = gpu.DefaultPowerW; h.GpuMaxW = gpu.MaxPowerW; h.GpuMinW = gpu.MinPowerW; h.GpuVramGB = gpu.VramGB;
                h.GpuCanVolt = gpu.CanVolt; h.GpuCanLock = gpu.CanLockClocks;
                // The tuner's "?" placeholder is stored as an empty driver string.
                h.GpuDriver = (gpu.Driver == "?") ? "" : gpu.Driver;
                h.PcieWidth = gpu.PcieWidth; h.PcieMaxWidth = gpu.PcieMaxWidth; h.PcieGen = gpu.PcieGen; h.PcieMaxGen = gpu.PcieMaxGen;
                h.ReBar = gpu.ReBar;
            }
            // The Windows adapter name is used when there is no tuner object or the tuner returned
            // no usable name.
            if (h.GpuName.Length == 0 || h.GpuName == "?") h.GpuName = Gpu.WindowsGpuName();
            // If no brand word matches, the vendor keeps the value set above, for example "none".
            if (h.GpuTuning == false) // not tunable -> use the Windows name to ID the brand
            {
                if (h.GpuName.IndexOf("NVIDIA", StringComparison.OrdinalIgnoreCase) >= 0) h.GpuVendor = "NVIDIA";
                else if (h.GpuName.IndexOf("Radeon", StringComparison.OrdinalIgnoreCase) >= 0 || h.GpuName.StartsWith("AMD")) h.GpuVendor = "AMD";
                else if (h.GpuName.IndexOf("Intel", StringComparison.OrdinalIgnoreCase) >= 0) h.GpuVendor = "Intel";
            }
            // No VRAM figure from the tuner -> take the largest display adapter's size from the registry.
            if (h.GpuVramGB <= 0) h.GpuVramGB = VramFromRegistry();
            // The family comes from the final name and is written back onto the tuner object so
            // both agree.
            h.GpuFamily = GpuFamily(h.GpuName);
            if (gpu != null) gpu.Family = h.GpuFamily;
            // Motherboard, BIOS, Windows
            foreach (ManagementObject o in Wmi("SELECT Manufacturer, Product FROM Win32_BaseBoard"))
            {
                // Trim removes the stray space when either the manufacturer or the product is
                // empty.
                h.Board = (Prop(o, "Manufacturer") + " " + Prop(o, "Product")).Trim();
                break;
            }
            foreach (ManagementObject o in Wmi("SELECT SMBIOSBIOSVersion FROM Win32_BIOS"))
            {
                h.Bios = Prop(o, "SMBIOSBIOSVersion");
                break;
            }
            foreach (ManagementObject o in Wmi("SELECT Caption, BuildNumber FROM Win32_OperatingSystem"))
            {
                // A caption of "Microsoft Windows 11 Pro" with build N becomes "Windows 11 Pro
                // (build N)".
                h.Os = Prop(o, "Caption").Replace("Microsoft ", "") + " (build " + Prop(o, "BuildNumber") + ")";
                // OsBuild stays at its default when the build string isn't numeric.
                int.TryParse(Prop(o, "BuildNumber"), out h.OsBuild);
                break;
            }
            // RAM
            var channels = new HashSet<string>();
            foreach (ManagementObject o in Wmi("SELECT Capacity, Speed, ConfiguredClockSpeed, DeviceLocator, BankLabel FROM Win32_PhysicalMemory"))
            {
                // Each WMI module adds one stick and its capacity, converted from bytes to GiB;
                // for example 17179869184 bytes adds 16.
                h.RamSticks++;
                h.RamGB += PropL(o, "Capacity") / (1024.0 * 1024 * 1024);
                int rated = (int)PropL(o, "Speed");
                int running = (int)PropL(o, "ConfiguredClockSpeed");
                // The rated speed keeps the highest value across sticks. The running speed keeps
                // the lowest nonzero value.
                if (rated > h.RamRatedMHz) h.RamRatedMHz = rated;
                if (running > 0 && (h.RamRunningMHz == 0 || running < h.RamRunningMHz)) h.RamRunningMHz = running;
                string ch = ChanOf(Prop(o, "DeviceLocator"), Prop(o, "BankLabel"));
                if (ch.Length > 0) channels.Add(ch);
            }
            // This is zero when no locator carried a recognisable channel letter.
            h.RamChannels = channels.Count;
            // Running speed reported as the clock (half the rated transfer rate) -> double it
            if (h.RamRatedMHz > 0 && h.RamRunningMHz > 0 && Math.Abs(h.RamRunningMHz * 2 - h.RamRatedMHz) <= h.RamRatedMHz * 0.03) h.RamRunningMHz *= 2;
            // Drives
            const string storageScope = @"\\.\root\Microsoft\Windows\Storage";
            // The map is keyed by disk number so it can be matched to MSFT_PhysicalDisk.DeviceId
            // in the same storage namespace.
            var lettersByDisk = DriveLettersByDisk(storageScope);
            foreach (ManagementObject o in Wmi("SELECT DeviceId, FriendlyName, MediaType, BusType, Size FROM MSFT_PhysicalDisk", storageScope))
            {
                long media = PropL(o, "MediaType"); // 3 = HDD, 4 = SSD
                long bus = PropL(o, "BusType");     // 7 = USB, 17 = NVMe
                long size = PropL(o, "Size");
                bool usb = bus == 7;
                // A disk is skipped only if it is USB, is neither HDD nor SSD, and is under 256
                // decimal GB. USB hard disks and SSDs of any size are kept.
                if (usb && media != 3 && media != 4 && size < 256e9) continue; // small USB sticks
                // HDD media wins over the NVMe bus, and NVMe wins over plain SSD. Bus 17 with
                // media 4 gives "NVMe SSD"; bus 7 with media 4 gives "SSD, USB".
                string kind = (media == 3 ? "HDD" : bus == 17 ? "NVMe SSD" : media == 4 ? "SSD" : "drive") + (usb ? ", USB" : "");
                string name = Prop(o, "FriendlyName");
                List<char> letters;
                int disk;
                // An unparsable DeviceId, or a disk with no lettered partitions, gets an empty
                // letter list.
                if (!int.TryParse(Prop(o, "DeviceId"), out disk) || !lettersByDisk.TryGetValue(disk, out letters)) letters = new List<char>();
                if (media == 3)
                {
                    h.AnyHdd = true;
                    // Each letter on a hard disk maps to that disk's name, which GamesOnHdd prints
                    // in its message.
                    foreach (char c in letters) h.HddLetters[c] = name;
                }
                // Size is shown in decimal GB, so 1000204886016 bytes prints "1000 GB". Letters
                // are appended as " - C:, D:".
                h.Drives.Add(string.Format("{0} {1:0} GB ({2})", name, size / 1e9, kind)
                    + (letters.Count > 0 ? " - " + string.Join(", ", letters.Select(l => l + ":").ToArray()) : ""));
            }
            // The game check runs only when some hard disk has a drive letter and the app has
            // supplied GameFolders.
            if (h.HddLetters.Count > 0 && GameFolders != null)
            {
                // If the delegate or GamesOnHdd throws, HddGames keeps its default. HasHdd means
                // games sit on an HDD, not just that an HDD exists; AnyHdd covers that.
                try { h.HddGames = GamesOnHdd(GameFolders(), h.HddLetters); } catch { }
                h.HasHdd = h.HddGames.Length > 0;
            }
            // Network: fastest connected physical adapter, wired preferred over Wi-Fi
            foreach (ManagementObject o in Wmi("SELECT Name, NetConnectionID, Speed, NetConnectionStatus, PhysicalAdapter FROM Win32_NetworkAdapter WHERE PhysicalAdapter = TRUE AND NetConnectionStatus = 2"))
            {
                // WMI reports Speed in bits per second.
                double gbps = PropL(o, "Speed") / 1e9;
                string nm = (Prop(o, "Name") + " " + Prop(o, "NetConnectionID")).ToLowerInvariant();
                bool wifi = nm.Contains("wi-fi") || nm.Contains("wireless") || nm.Contains("wlan") || nm.Contains("802.11");
                // Adapters whose name or connection ID contains any of these words are skipped and
                // never affect the choice.
                if (nm.Contains("virtual") || nm.Contains("vpn") || nm.Contains("bluetooth") || nm.Contains("tunnel") || nm.Contains("nordlynx") || nm.Contains("wireguard") || nm.Contains("openvpn") || nm.Contains("tap-windows") || nm.Contains("wintun") || nm.Contains("offload")) continue;
                // && binds tighter than ||. A faster adapter wins unless it is Wi-Fi replacing
                // Ethernet, and any wired adapter replaces a chosen Wi-Fi link even if slower.
                // Wi-Fi at 2.4 then Ethernet at 1 ends as "Ethernet 1 Gbps".
                if (gbps > h.NetGbps && !(wifi && h.NetLink.StartsWith("Ethernet")) || (!wifi && h.NetLink.StartsWith("Wi-Fi")))
                {
                    h.NetGbps = gbps;
                    // 2.5e9 bit/s gives "2.5 Gbps"; 0.3 Gbps gives "300 Mbps".
                    h.NetLink = (wifi ? "Wi-Fi " : "Ethernet ") + (gbps >= 1 ? gbps.ToString("0.#") + " Gbps" : (gbps * 1000).ToString("0") + " Mbps");
                }
            }
            // Windows gaming settings
            h.Hags = Convert.ToInt32(DeepScan.RegValue(RegistryHive.LocalMachine, @"SYSTEM\CurrentControlSet\Control\GraphicsDrivers", "HwSchMode") ?? 0) == 2;
            // Game Mode counts as on when the value is absent and is off only when it is
            // explicitly 0.
            object gameMode = DeepScan.RegValue(RegistryHive.CurrentUser, @"Software\Microsoft\GameBar", "AutoGameModeEnabled");
            h.GameMode = gameMode == null || Convert.ToInt32(gameMode) != 0;
            // VR runtimes
            string pf = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            // The 32-bit Program Files folder is checked only for one PICO location.
            string pf86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
            h.HasVirtualDesktop = Directory.Exists(Path.Combine(pf, "Virtual Desktop Streamer"));
            h.HasMetaLink = Directory.Exists(Path.Combine(pf, @"Meta Horizon\Support\oculus-runtime")) || Directory.Exists(Path.Combine(pf, @"Oculus\Support\oculus-runtime"));
            // A null OpenXR path becomes "", which File.Exists rejects. The openvrpaths file then
            // serves as the fallback sign of SteamVR.
            h.HasSteamVR = File.Exists(SystemOps.ResolveOpenXr("steamvr") ?? "") || OpenVrPathsExist();
            h.HasPimax = Directory.Exists(Path.Combine(pf, "Pimax")) || Directory.Exists(Path.Combine(pf, "PiTool")) || Directory.Exists(Path.Combine(pf, "PimaxXR"));
            h.HasVarjo = Directory.Exists(Path.Combine(pf, "Varjo"));
            h.HasPico = Directory.Exists(Path.Combine(pf, "PICO Connect")) || Directory.Exists(Path.Combine(pf, "Streaming Assistant")) || Directory.Exists(Path.Combine(pf86, "PICO Connect"));
            h.OpenXrActive = SystemOps.GetOpenXr();
            // Tools
            h.XtuInstalled = XtuBridge.Installed;
            h.PawnIoInstalled = Installer.PawnIoInstalled();
            // LibreHardwareMonitor counts as present when its library DLL exists in any candidate
            // folder.
            h.LhmPresent = MoboFans.CandidateFolders().Any(d => File.Exists(Path.Combine(d, "LibreHardwareMonitorLib.dll")));
            return h;
        }
        // Drive letters per physical disk number, sorted; never throws.
        static Dictionary<int, List<char>> DriveLettersByDisk(string scope)
        {
            var map = new Dictionary<int, List<char>>();
            try
            {
                foreach (ManagementObject o in Wmi("SELECT DiskNumber, DriveLetter FROM MSFT_Partition", scope))
                {
                    // '\0' marks "no letter" and fails the A to Z check below.
                    char letter = '\0';
                    try
                    {
                        // DriveLetter can arrive as a char or as a numeric code, such as 67 for
                        // 'C'. A failed conversion leaves '\0'.
                        object v = o["DriveLetter"];
                        if (v is char) letter = (char)v;
                        else if (v != null) letter = (char)Convert.ToInt32(v);
                    }
                    catch { }
                    letter = char.ToUpperInvariant(letter);
                    // Partitions without a letter, such as recovery or EFI partitions, are dropped
                    // here.
                    if (letter < 'A' || letter > 'Z') continue;
                    int disk = (int)PropL(o, "DiskNumber");
                    List<char> list;
                    if (!map.TryGetValue(disk, out list)) { list = new List<char>(); map[disk] = list; }
                    // A letter is added only once per disk, and the lists are sorted afterwards so
                    // output reads "C:, D:".
                    if (!list.Contains(letter)) list.Add(letter);
                }
                foreach (var l in map.Values) l.Sort();
            }
            catch { }
            return map;
        }
        // Names the games that sit on a hard disk, grouped by drive letter; "" when none.
        public static string GamesOnHdd(IEnumerable<KeyValuePair<string, string>> games, Dictionary<char, string> hddLetters)
        {
            // A null list, null map or empty map gives "", the same result as finding no games.
            if (games == null || hddLetters == null || hddLetters.Count == 0) return "";
            var byDrive = new SortedDictionary<char, List<string>>();
            foreach (var g in games)
            {
                string path = g.Value ?? "";
                // Only paths of the form "X:..." are considered; UNC and relative paths are
                // skipped.
                if (path.Length < 2 || path[1] != ':') continue;
                char letter = char.ToUpperInvariant(path[0]);
                if (!hddLetters.ContainsKey(letter)) continue;
                // The game name is used as the label, or the path if the name is empty. Labels are
                // de-duplicated case-insensitively per drive.
                string label = !string.IsNullOrEmpty(g.Key) ? g.Key : path;
                List<string> list;
                if (!byDrive.TryGetValue(letter, out list)) { list = new List<string>(); byDrive[letter] = list; }
                if (!list.Contains(label, StringComparer.OrdinalIgnoreCase)) list.Add(label);
            }
            if (byDrive.Count == 0) return "";
            // The SortedDictionary orders drives by letter, giving parts like "D: <disk name>:
            // Game A, Game B". Indexing hddLetters is safe because only its keys were added.
            string[] parts = byDrive.Select(p => p.Key + ": " + hddLetters[p.Key] + ": " + string.Join(", ", p.Value.ToArray())).ToArray();
            return "Game(s) on a hard disk (HDD) - " + string.Join("; ", parts) + ". Move them to an SSD to stop loading stutters.";
        }
        static bool OpenVrPathsExist()
        {
            try
            {
                string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                // The OpenVR paths file in local app data counts as evidence that SteamVR is
                // installed.
                return File.Exists(Path.Combine(local, @"openvr\openvrpaths.vrpath"));
            }
            catch { return false; }
        }
        static double VramFromRegistry()
        {
            try
            {
                // This is the display adapter device class key.
                using (var g = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}"))
                {
                    if (g == null) return 0;
                    double max = 0;
                    // A subkey that can't be opened or read is skipped by the inner catch without
                    // stopping the loop.
                    foreach (string sub in g.GetSubKeyNames()) // 0000, 0001, … one per display adapter
                    {
                        try
                        {
                            using (var sk = g.OpenSubKey(sub))
                            {
                                var v = sk != null ? sk.GetValue("HardwareInformation.qwMemorySize") : null;
                                // The size may be stored as a QWORD or as binary, whose first
                                // eight bytes are read as an Int64. The largest value in GiB is
                                // kept, so 8589934592 bytes gives 8.
                                if (v is long) max = Math.Max(max, ((long)v) / (1024.0 * 1024 * 1024));
                                else if (v is byte[]) { var b = (byte[])v; if (b.Length >= 8) max = Math.Max(max, BitConverter.ToInt64(b, 0) / (1024.0 * 1024 * 1024)); }
                            }
                        }
                        catch { }
                    }
                    // Returns 0 when no adapter had a readable size.
                    return max;
                }
            }
            catch { return 0; }
        }
        public static void ParseCpu(HwInfo h)
        {
            string n = h.CpuName ?? "";
            // Core i3/i5/i7/i9: '14700K', '13900KF', laptop '1165G7' -> tier + generation.
            var m = Regex.Match(n, @"\b(i[3579])-(\d{4,5})([A-Z]*)", RegexOptions.IgnoreCase);
            if (m.Success)
            {
                h.IntelTier = m.Groups[1].Value.ToLowerInvariant();
                string num = m.Groups[2].Value;
                // A five-digit model number, or a four-digit one starting with 1 (10th to 13th gen
                // laptops), takes its first two digits as the generation, e.g. 14700 gives 14 and
                // 1165 gives 11; any other four-digit one takes its first digit, e.g. 9900 gives 9.
                h.IntelGen = num.Length == 5 || num[0] == '1' ? int.Parse(num.Substring(0, 2)) : int.Parse(num.Substring(0, 1));
                // Any suffix containing K, such as "KF", marks the CPU unlocked.
                h.CpuUnlocked = m.Groups[3].Value.ToUpperInvariant().Contains("K");
            }
            // Core Ultra 5/7/9: 'Core Ultra 7 255H' -> tier 'u7'; 2xx models count as gen 15, others as gen 14.
            var m2 = Regex.Match(n, @"Core\(?T?M?\)?\s*Ultra\s*([579])\s*(\d{3})([A-Z]*)", RegexOptions.IgnoreCase);
            // This runs after the Core i match and overwrites its tier, generation and unlock flag
            // if both match.
            if (m2.Success)
            {
                h.IntelTier = "u" + m2.Groups[1].Value;
                // "Core Ultra 7 255H" gives u7 and generation 15; "Core Ultra 7 155H" gives
                // generation 14.
                h.IntelGen = (m2.Groups[2].Value.StartsWith("2") ? 15 : 14);
                h.CpuUnlocked = m2.Groups[3].Value.ToUpperInvariant().Contains("K");
            }
            // Ryzen X3D - affects tuning advice (V-Cache) on AMD
            if (h.CpuVendor == "AMD") h.AmdX3D = Regex.IsMatch(n, @"X3D", RegexOptions.IgnoreCase);
        }
        // Is the processor Intel? Decides whether the CPU tuner can do anything useful.
        public static bool IsIntelCpu()
        {
            // Only the first processor decides the answer. No processors or a failed query returns
            // false, and unlike IsAmdCpu the result is not cached.
            foreach (ManagementObject o in Wmi("SELECT Manufacturer FROM Win32_Processor"))
                return Prop(o, "Manufacturer").IndexOf("Intel", StringComparison.OrdinalIgnoreCase) >= 0;
            return false;
        }
        // Explicit gate: Intel XTU 7.x CPU tuning for 10th-14th gen Intel CPUs only; otherwise
        // reason explains why CPU tuning is unavailable.
        public static bool SupportsXtu7Cpu(out string reason)
        {
            // A throwaway HwInfo holding only name and vendor lets ParseCpu be reused here.
            var h = new HwInfo();
            foreach (ManagementObject o in Wmi("SELECT Name, Manufacturer FROM Win32_Processor"))
            {
                h.CpuName = Regex.Replace(Prop(o, "Name"), @"\s+", " ");
                string man = Prop(o, "Manufacturer");
                h.CpuVendor = man.IndexOf("Intel", StringComparison.OrdinalIgnoreCase) >= 0 ? "Intel" : (man.IndexOf("AMD", StringComparison.OrdinalIgnoreCase) >= 0 ? "AMD" : man);
                break;
            }
            ParseCpu(h);
            // "i7-14700K" gives generation 14 and returns true. "i9-9900K" gives generation 9 and
            // falls to the Intel message below.
            if (h.CpuVendor == "Intel" && h.IntelGen >= 10 && h.IntelGen <= 14)
            {
                reason = "Intel XTU 7.x CPU support confirmed for detected generation " + h.IntelGen + ".";
                return true;
            }
            // Generation 15 or higher is checked before vendor, so Core Ultra 2xx names land here.
            if (h.IntelGen >= 15)
            {
                reason = "Core Ultra 200S detected: Intel XTU 10 control support is not implemented or validated here; CPU tuning remains disabled.";
            }
            else if (h.CpuVendor == "AMD")
            {
                reason = "AMD CPU detected: Intel XTU controls are not used; the optional Ryzen path remains separate.";
            }
            else if (h.CpuVendor == "Intel")
            {
                // IntelGen of zero or less means the name matched neither Intel pattern.
                reason = "Intel CPU generation " + (h.IntelGen <= 0 ? "unknown" : h.IntelGen.ToString()) + " is outside this app's validated XTU 7.x range (10th-14th gen); CPU tuning remains disabled.";
            }
            else
            {
                reason = "CPU model could not be verified against the XTU 7.x support range; CPU tuning remains disabled.";
            }
            return false;
        }
        // Non-reversible build/rig fingerprint: short SHA-256 of CPU name + GPU name, nothing else.
        public static string Fingerprint(Gpu gpu)
        {
            string cpu = "";
            // Only the first processor is used, with whitespace collapsed as in Scan.
            foreach (ManagementObject o in Wmi("SELECT Name FROM Win32_Processor")) { cpu = Regex.Replace(Prop(o, "Name"), @"\s+", " ").Trim(); break; }
            string gpuName = Gpu.WindowsGpuName();
            if (string.IsNullOrEmpty(cpu) || string.IsNullOrEmpty(gpuName)) return ""; // never fingerprint a partial rig
            // Both names are upper-cased so casing differences don't change the hash. The "|"
            // keeps the two names apart.
            string key = cpu.ToUpperInvariant() + "|" + gpuName.Trim().ToUpperInvariant();
            using (var sha = SHA256.Create())
            {
                byte[] b = sha.ComputeHash(Encoding.UTF8.GetBytes(key));
                // Only the first 16 of the 32 hash bytes are kept, giving 32 uppercase hex
                // characters once the dashes are removed.
                return BitConverter.ToString(b, 0, 16).Replace("-", "");
            }
        }
        // GPU architecture family from the model name
        public static string GpuFamily(string name)
        {
            // The patterns are tried in order and the first match wins; "NVIDIA GeForce RTX 4070"
            // gives "Ada".
            string g = (name ?? "").ToUpperInvariant();
            if (Regex.IsMatch(g, @"RTX\s*50\d\d")) return "Blackwell";
            if (Regex.IsMatch(g, @"RTX\s*40\d\d")) return "Ada";
            if (Regex.IsMatch(g, @"RTX\s*30\d\d")) return "Ampere";
            // GTX 16xx cards are grouped with RTX 20xx as Turing.
            if (Regex.IsMatch(g, @"RTX\s*20\d\d|GTX\s*16\d\d")) return "Turing";
            if (Regex.IsMatch(g, @"GTX\s*10\d\d")) return "Pascal";
            // The Radeon patterns need four digits after "RX", so "RX 9070" gives RDNA4, while a
            // three-digit model falls through to "AMD other" when the name contains RADEON.
            if (Regex.IsMatch(g, @"RX\s*9\d{3}")) return "RDNA4";
            if (Regex.IsMatch(g, @"RX\s*7\d{3}")) return "RDNA3";
            if (Regex.IsMatch(g, @"RX\s*6\d{3}")) return "RDNA2";
            if (Regex.IsMatch(g, @"RX\s*5\d{3}")) return "RDNA1";
            if (g.Contains("NVIDIA")) return "NVIDIA other";
            if (g.Contains("RADEON")) return "AMD other";
            return "other";
        }
    }
}
