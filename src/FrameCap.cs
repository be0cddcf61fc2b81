using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace BeastTuner
{
    public static class FrameCap
    {
        [DllImport("nvapi64.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr nvapi_QueryInterface(uint id);

        private static T Fn<T>(uint id) where T : class
        {
            IntPtr p = nvapi_QueryInterface(id);
            if (p == IntPtr.Zero) throw new Exception("NVAPI function missing");
            return Marshal.GetDelegateForFunctionPointer(p, typeof(T)) as T;
        }

        public static string Set(IEnumerable<string> exes, int fps, string gameName)
        {
            IntPtr s = IntPtr.Zero;
            try
            {
                if (Fn<NvInit>(0x0150E828)() != 0) return "Frame cap: NVIDIA driver not available.";
                if (Fn<NvCreate>(0x0694D52E)(out s) != 0) return "Frame cap: could not open the NVIDIA driver settings.";
                if (Fn<NvLoad>(0x375DBD6B)(s) != 0) return "Frame cap: could not read the NVIDIA driver settings.";

                var done = new List<string>();
                foreach (string e in exes)
                {
                    string e2 = e.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? e : e + ".exe";
                    IntPtr profile = FindOrCreateProfile(s, e2, gameName, fps > 0);
                    if (profile == IntPtr.Zero) continue;
                    if (fps > 0)
                    {
                        IntPtr st = Marshal.AllocHGlobal(12320);
                        try { Zero(st, 12320); Marshal.WriteInt32(st, 0, 77856); Marshal.WriteInt32(st, 4100, unchecked((int)SETTING_MAX_FRAME_RATE)); Marshal.WriteInt32(st, 4104, 0); Marshal.WriteInt32(st, 8220, fps);
                            if (Fn<NvSetSetting>(0x577DD202)(s, profile, st) == 0) done.Add(e2); }
                        finally { Marshal.FreeHGlobal(st); }
                    }
                    else if (Fn<NvDeleteSetting>(0xE4A26362)(s, profile, SETTING_MAX_FRAME_RATE) == 0) done.Add(e2);
                }
                if (done.Count == 0) return "Frame cap for " + gameName + ": nothing changed (no NVIDIA profile for its exe).";
                if (Fn<NvSave>(0xFCBC7E14)(s) != 0) return "Frame cap: the NVIDIA driver did not save the change.";
                return fps > 0 ? "Frame cap for " + gameName + " set to " + fps + " fps in the NVIDIA driver (" + string.Join(", ", done.ToArray()) + ") - takes effect the next time the game starts." : "Frame cap for " + gameName + " removed from the NVIDIA driver.";
            }
            catch (DllNotFoundException) { return "Frame cap: needs an NVIDIA graphics driver (AMD: use Radeon Chill / Frame Rate Target Control in AMD Software per game)."; }
            catch (Exception ex) { return "Frame cap: " + ex.Message; }
            finally { try { if (s != IntPtr.Zero) Fn<NvDestroy>(0xDAD9CFF8)(s); } catch { } }
        }

        public static int Get(string exe, out string info)
        {
            info = "";
            IntPtr s = IntPtr.Zero;
            try
            {
                if (Fn<NvInit>(0x0150E828)() != 0) { info = "NVAPI init failed"; return -1; }
                if (Fn<NvCreate>(0x0694D52E)(out s) != 0 || Fn<NvLoad>(0x375DBD6B)(s) != 0) { info = "session failed"; return -1; }
                IntPtr profile = FindOrCreateProfile(s, exe, "", false);
                if (profile == IntPtr.Zero) { info = "no profile"; return -1; }
                IntPtr st = Marshal.AllocHGlobal(12320);
                try
                {
                    Zero(st, 12320); Marshal.WriteInt32(st, 0, 77856);
                    int r = Fn<NvGetSetting>(0x73BF8338)(s, profile, SETTING_MAX_FRAME_RATE, st);
                    if (r != 0) { info = "GetSetting returned " + r + " (not set)"; return 0; }
                    info = "location " + Marshal.ReadInt32(st, 4108);
                    return Marshal.ReadInt32(st, 8220);
                }
                finally { Marshal.FreeHGlobal(st); }
            }
            catch (Exception ex) { info = ex.GetType().Name + ": " + ex.Message; return -1; }
            finally { try { if (s != IntPtr.Zero) Fn<NvDestroy>(0xDAD9CFF8)(s); } catch { } }
        }

        const uint SETTING_MAX_FRAME_RATE = 0x10835002U;

        public static string DeleteProfileOf(string exe)
        {
            IntPtr s = IntPtr.Zero;
            try
            {
                if (Fn<NvInit>(0x0150E828)() != 0 || Fn<NvCreate>(0x0694D52E)(out s) != 0 || Fn<NvLoad>(0x375DBD6B)(s) != 0) return "NVAPI not available";
                IntPtr profile = FindOrCreateProfile(s, exe, "", false);
                if (profile == IntPtr.Zero) return "no profile to delete";
                int r = Fn<NvDeleteProfile>(0x17093206)(s, profile);
                if (r != 0) return "DeleteProfile returned " + r;
                return Fn<NvSave>(0xFCBC7E14)(s) != 0 ? "delete not saved" : "deleted";
            }
            catch (Exception ex) { return ex.GetType().Name + ": " + ex.Message; }
            finally { try { if (s != IntPtr.Zero) Fn<NvDestroy>(0xDAD9CFF8)(s); } catch { } }
        }

        public static string ReadSettings(string exe, uint[] ids, string[] names)
        {
            IntPtr s = IntPtr.Zero;
            try
            {
                if (Fn<NvInit>(0x0150E828)() != 0) return "NVIDIA driver not available";
                if (Fn<NvCreate>(0x0694D52E)(out s) != 0 || Fn<NvLoad>(0x375DBD6B)(s) != 0) return "could not read the NVIDIA driver settings";
                string e = exe.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? exe : exe + ".exe";
                IntPtr profile = FindOrCreateProfile(s, e, "", false);
                if (profile == IntPtr.Zero) return "no NVIDIA driver profile for " + e + " (driver defaults apply)";
                var sb = new StringBuilder();
                IntPtr st = Marshal.AllocHGlobal(12320);
                try
                {
                    for (int i = 0; i < ids.Length; i++)
                    {
                        Zero(st, 12320); Marshal.WriteInt32(st, 0, 77856);
                        int r = Fn<NvGetSetting>(0x73BF8338)(s, profile, ids[i], st);
                        if (sb.Length > 0) sb.Append("; ");
                        if (r != 0) { sb.Append(names[i] + ": not set (default)"); continue; }
                        int type = Marshal.ReadInt32(st, 4104), loc = Marshal.ReadInt32(st, 4108);
                        string src = loc == 0 ? "game profile" : loc == 1 ? "global" : loc == 2 ? "base" : "driver default";
                        sb.Append(names[i] + " = " + (type != 0 ? "(non-number setting)" : ("0x" + Marshal.ReadInt32(st, 8220).ToString("X8") + " (" + Marshal.ReadInt32(st, 8220) + ")")) + " [" + src + "]");
                    }
                }
                finally { Marshal.FreeHGlobal(st); }
                return sb.ToString();
            }
            catch (DllNotFoundException) { return "no NVIDIA driver"; }
            catch (Exception ex) { return ex.GetType().Name + ": " + ex.Message; }
            finally { try { if (s != IntPtr.Zero) Fn<NvDestroy>(0xDAD9CFF8)(s); } catch { } }
        }

        private static IntPtr FindOrCreateProfile(IntPtr s, string exe, string gameName, bool create)
        {
            IntPtr appInfo = Marshal.AllocHGlobal(12296), name = Marshal.AllocHGlobal(4096);
            try
            {
                Zero(appInfo, 12296); Marshal.WriteInt32(appInfo, 0, 77832);
                Zero(name, 4096); WriteStr(name, 0, exe, 2048);
                IntPtr profile; int r = Fn<NvFindApp>(0xEEE566B2U)(s, name, out profile, appInfo);
                if (r == 0 && profile != IntPtr.Zero) return profile;
                if (!create) return IntPtr.Zero;

                IntPtr prof = Marshal.AllocHGlobal(4116);
                try
                {
                    Zero(prof, 4116);
                    Marshal.WriteInt32(prof, 0, 69652); // NVDRS_PROFILE_VER_V1
                    WriteStr(prof, 4, "TellaVan™ - " + gameName, 2048);
                    Marshal.WriteInt32(prof, 4100, 1);
                    // A game's later exes find the profile its first exe made under the same name.
                    if (Fn<NvCreateProfile>(0xCC176068)(s, prof, out profile) != 0 && Fn<NvFindProfile>(0x7E4A9A0B)(s, IntPtr.Add(prof, 4), out profile) != 0 || profile == IntPtr.Zero) return IntPtr.Zero;
                }
                finally { Marshal.FreeHGlobal(prof); }

                Zero(appInfo, 12296); Marshal.WriteInt32(appInfo, 0, 77832);
                WriteStr(appInfo, 8, exe, 2048);
                WriteStr(appInfo, 4104, gameName, 2048);
                if (Fn<NvCreateApp>(0x4347A9DE)(s, profile, appInfo) != 0) return IntPtr.Zero;
                return profile;
            }
            finally { Marshal.FreeHGlobal(appInfo); Marshal.FreeHGlobal(name); }
        }

        private static void Zero(IntPtr p, int n)
        {
            for (int i = 0; i < n; i += 4) Marshal.WriteInt32(p, i, 0);
        }

        private static void WriteStr(IntPtr p, int off, string s, int maxChars)
        {
            byte[] b = Encoding.Unicode.GetBytes(s.Length < maxChars ? s : s.Substring(0, maxChars - 1));
            Marshal.Copy(b, 0, IntPtr.Add(p, off), b.Length);
        }

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int NvInit();
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int NvCreate(out IntPtr session);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int NvLoad(IntPtr session);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int NvSave(IntPtr session);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int NvDestroy(IntPtr session);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int NvFindApp(IntPtr s, IntPtr exeOrName, out IntPtr profile, IntPtr appInfo);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int NvGetSetting(IntPtr s, IntPtr profile, uint id, IntPtr st);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int NvSetSetting(IntPtr s, IntPtr profile, IntPtr st);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int NvDeleteSetting(IntPtr s, IntPtr profile, uint id);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int NvCreateProfile(IntPtr s, IntPtr profInfo, out IntPtr profile);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int NvFindProfile(IntPtr s, IntPtr profileName, out IntPtr profile);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int NvCreateApp(IntPtr s, IntPtr profile, IntPtr exeInfo);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int NvDeleteProfile(IntPtr s, IntPtr profile);
    }
}
