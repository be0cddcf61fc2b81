/*
 * Loads the graphics driver's ADLX control library, picks one GPU and wraps its monitoring, tuning
 * and game-settings interfaces behind the Gpu base class. Init resolves the exported entry points,
 * initialises the system object, chooses the GPU, reads its name, driver version, reference power
 * and fan RPM ceiling, then Tuning caches the manual-tuning interfaces with their ranges and
 * defaults. The setters turn the caller's offsets, watt limits and fan percentages into the
 * absolute clocks, voltages or percentages the interfaces take, clamped to those cached ranges.
 * Sample reads live metrics and, once five metric fetches in a row have failed, tears everything
 * down and re-runs Init at most once a minute. Frame caps go through Chill or Frame Rate Target
 * Control, and the settings a cap replaced are kept as a pipe-separated string that ClearFrameCap
 * writes back.
 */
using System;
using System.Management;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace BeastTuner
{
    /// <summary>
    /// Talks to the driver's control library through raw COM-style vtables. Every driver call takes
    /// _lock, and every interface pointer taken from the library is released through ReleaseRef once it is
    /// no longer needed.
    /// </summary>
    public class AmdGpu : Gpu
    {
        /// <summary>
        /// Vtable indexes: the two metric slots index the performance-monitoring service,
        /// SlotFanSpeedRange the supported-metrics object and SlotVramUsed the current-metrics
        /// object.
        /// </summary>
        const int SlotCurrentGpuMetrics = 18, SlotFanSpeedRange = 19, SlotSupportedGpuMetrics = 21, SlotVramUsed = 12;
        /// <summary>
        /// Result code from the fan-curve setter that WriteCurve turns into ResetNeeded; it is the
        /// "reset needed" entry, the last one in Err's name table.
        /// </summary>
        const int ResultResetNeeded = 18;
        const int AntiLag = 3, Chill = 4, Boost = 5, Sharpening = 6, EnhancedSync = 7, VSync = 8, Frtc = 9, Rsr = 14;   // game-settings service slots

        /// <summary>
        /// Interface pointers kept between calls; Shutdown and the restart path in Sample release
        /// the ones taken from the library and set all of them except _dll back to zero.
        /// </summary>
        nint _dll, _sys, _gpu, _tuningSvc, _perfProfiling, _manualTuning, _vramTuning, _powerTuning, _fanTuning, _gameSettingsSvc;
        /// <summary>
        /// Highest fan RPM from the supported-metrics object; it stays 0 when unknown, and Sample
        /// then reports FanPct as -1.
        /// </summary>
        int _fanMax;
        dTerm _term;
        /// <summary>
        /// True when the GPU name matches the RX 9xxx pattern; for these the core and voltage
        /// values sent to the driver are the offsets themselves instead of default plus offset, and
        /// clock locking is off.
        /// </summary>
        bool _rx9000;
        /// <summary>
        /// Start-up defaults that offsets are measured from: core clock in MHz, VRAM clock in MHz
        /// and core voltage in mV.
        /// </summary>
        int _defCoreClock, _vramBase, _defCoreVolt;
        /// <summary>
        /// Ranges as the driver reports them; every setter clamps to them, and _powRange is a
        /// percentage relative to DefaultPowerW.
        /// </summary>
        Range _coreRange, _memRange, _voltRange, _powRange, _fanRange, _fanTempRange;
        /// <summary>
        /// Last requested settings; ApplyCore rebuilds the core target from both _coreOffset and
        /// _lockedMaxMHz, so whichever changes must be stored before it is called.
        /// </summary>
        int _coreOffset, _memOffset, _lockedMaxMHz, _voltOffsetMv;
        /// <summary>
        /// Fan curve read at start-up, one speed and one temperature per curve point; FanAuto
        /// writes these speeds back point by point.
        /// </summary>
        int[] _stockSpeeds, _stockTemps;
        byte _stockZeroRpm;
        bool _zeroRpmAvailable;
        /// <summary>
        /// Count of consecutive failures to fetch the current-metrics object; at 5 or more Sample
        /// tries a restart.
        /// </summary>
        int _sampleFails;
        /// <summary>
        /// Set after a successful restart in Sample and cleared by TakeReconnected, so each restart
        /// is reported once.
        /// </summary>
        volatile bool _reconnected;
        /// <summary>
        /// Set when the driver answers a fan-curve write with ResultResetNeeded; nothing in this
        /// class clears it.
        /// </summary>
        public bool ResetNeeded;
        readonly object _lock = new object();
        /// <summary>
        /// MinValue lets the first restart attempt run as soon as the failure count reaches 5.
        /// </summary>
        DateTime _lastReinit = DateTime.MinValue;
        string targetSaved = string.Empty;   // the chill/FRTC settings to put back: what they were when the cap first took one over

        [DllImport("kernel32.dll", EntryPoint = "LoadLibraryW", CharSet = CharSet.Unicode, SetLastError = true)] static extern nint LoadLibrary(string path);
        [DllImport("kernel32.dll", EntryPoint = "GetProcAddress", CharSet = CharSet.Ansi, SetLastError = true)] static extern nint GetProcAddress(nint module, string name);

        /// <summary>
        /// Filled by the native range getters through out parameters, so its field order and size
        /// must match what those calls write.
        /// </summary>
        struct Range { public int Min; public int Max; public int Step; }

        /// <summary>
        /// Exported library functions use cdecl; the vtable-method delegates from Release on use
        /// stdcall and take the interface pointer as their first argument.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate int dInit(ulong ver, out nint sys);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate int dQueryVer(out ulong v);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate int dTerm();
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int Release(nint obj);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int GetPtr(nint obj, out nint p);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int List_At(nint list, uint idx, out nint obj);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int Obj_Get(nint obj, [MarshalAs(UnmanagedType.LPWStr)] string iid, out nint outObj);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate uint List_Size(nint list);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int GetInt(nint obj, out int v);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int GetDouble(nint obj, out double v);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int GetByte(nint obj, out byte b);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int SetInt(nint obj, int v);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int SetByte(nint obj, byte b);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int GetRange(nint obj, out Range r);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int GetRanges(nint obj, out Range speed, out Range temp);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int GetMinMax(nint obj, out int min, out int max);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int Svc_IsSupported(nint svc, nint gpu, out byte b);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int Svc_Get(nint svc, nint gpu, out nint obj);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int Svc_ResetAll(nint svc, nint gpu);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int Fan_ValidateCurve(nint f, nint curve, out int fail);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int Fan_SetCurve(nint f, nint curve);

        public AmdGpu() { Vendor = "AMD"; MemOffsetDoubled = false; }

        /// <summary>
        /// Reads the vtable pointer stored at the start of obj, then the function pointer at slot
        /// times pointer size, and wraps it as delegate T; on 64-bit, slot 3 is read at vtable
        /// offset 24. obj must be a live interface pointer.
        /// </summary>
        static T D<T>(nint obj, int slot) where T : class
        {
            nint vtbl = Marshal.ReadIntPtr(obj);
            nint fn = Marshal.ReadIntPtr(vtbl, slot * IntPtr.Size);
            return (T)(object)Marshal.GetDelegateForFunctionPointer(fn, typeof(T));
        }
        /// <summary>
        /// Calls vtable slot 1 to drop one reference; exceptions are swallowed so a teardown that
        /// releases many pointers in a row reaches all of them.
        /// </summary>
        static void ReleaseRef(nint obj)
        {
            if (obj != IntPtr.Zero)
            {
                try { D<Release>(obj, 1)(obj); } catch { }
            }
        }
        /// <summary>
        /// Asks obj through slot 2 for the interface named iid and returns zero on a zero input or
        /// any nonzero result; the caller still owns obj and must release both.
        /// </summary>
        static nint Cast(nint obj, string iid)
        {
            if (obj == IntPtr.Zero) return IntPtr.Zero;
            nint r;
            return D<Obj_Get>(obj, 2)(obj, iid, out r) != 0 ? IntPtr.Zero : r;
        }
        /// <summary>
        /// Codes 0, 1 and 2 (OK, already enabled and already initialized in Err's table) count as
        /// success.
        /// </summary>
        static bool Succeeded(int r) { return r == 0 || r == 1 || r == 2; }
        /// <summary>
        /// Maps a result code to its name and number, e.g. 12 gives "not supported (12)"; codes
        /// outside the table give "error (n)".
        /// </summary>
        static string Err(int r) { string[] n = { "OK", "already enabled", "already initialized", "failed", "invalid arguments", "bad version", "unknown interface", "terminated", "ADL init error", "not found", "invalid object", "orphan objects", "not supported", "pending operation", "GPU inactive", "GPU in use", "timeout", "not active", "reset needed" }; return (r < 0 || r >= n.Length ? "error" : n[r]) + " (" + r + ")"; }

        /// <summary>
        /// Returns false with LastError set on any failed step, and Ok is set only at the end;
        /// Sample's restart path calls it again after the old pointers have been released and
        /// zeroed.
        /// </summary>
        public override bool Init()
        {
            try
            {
                _dll = LoadLibrary("amdadlx64.dll");
                if (_dll == IntPtr.Zero) { LastError = "amdadlx64.dll not found (no AMD Adrenalin driver)"; return false; }
                nint init = GetProcAddress(_dll, "ADLXInitialize");
                nint queryVer = GetProcAddress(_dll, "ADLXQueryFullVersion");
                nint term = GetProcAddress(_dll, "ADLXTerminate");
                if (init == IntPtr.Zero || term == IntPtr.Zero) { LastError = "ADLX entry points missing (driver too old?)"; return false; }
                _term = (dTerm)Marshal.GetDelegateForFunctionPointer(term, typeof(dTerm));
                // Fallback version passed to initialisation unless the library reports a nonzero
                // full version below.
                ulong ver = 562949953421437UL;
                ulong full;
                if (queryVer != IntPtr.Zero && ((dQueryVer)Marshal.GetDelegateForFunctionPointer(queryVer, typeof(dQueryVer)))(out full) == 0 && full != 0) ver = full;
                int hr = ((dInit)Marshal.GetDelegateForFunctionPointer(init, typeof(dInit)))(ver, out _sys);
                if (!Succeeded(hr) || _sys == IntPtr.Zero) { LastError = "ADLXInitialize: " + Err(hr); return false; }
                nint list;
                // Slot 1 of the system object yields the GPU list, which is released once a GPU
                // has been chosen.
                hr = D<GetPtr>(_sys, 1)(_sys, out list);
                if (!Succeeded(hr) || list == IntPtr.Zero) { LastError = "GetGPUs: " + Err(hr); return false; }
                uint count = D<List_Size>(list, 3)(list);
                nint best = IntPtr.Zero;
                bool bestDiscrete = false;
                // The first GPU is kept unless a later one is discrete (type 2) and the kept one
                // is not, so for integrated, discrete, discrete the one at index 1 wins; every
                // reference not kept is released here.
                for (uint i = 0; i < count; i++)
                {
                    nint g;
                    if (!Succeeded(D<List_At>(list, 11)(list, i, out g)) || g == IntPtr.Zero) continue;
                    int type;
                    D<GetInt>(g, 5)(g, out type);
                    bool discrete = type == 2;
                    if (best == IntPtr.Zero || discrete && !bestDiscrete)
                    {
                        if (best != IntPtr.Zero) ReleaseRef(best);
                        best = g;
                        bestDiscrete = discrete;
                    }
                    else ReleaseRef(g);
                }
                ReleaseRef(list);
                if (best == IntPtr.Zero) { LastError = "no AMD GPU found"; return false; }
                _gpu = best;
                nint name;
                // The name pointer is read as an ANSI string; on failure Name stays as it was.
                if (Succeeded(D<GetPtr>(_gpu, 7)(_gpu, out name)) && name != IntPtr.Zero) Name = Marshal.PtrToStringAnsi(name);
                Driver = DriverVersion();
                // "RX 9070 XT" matches the pattern, "RX 7900 XTX" does not.
                _rx9000 = Regex.IsMatch(Name ?? string.Empty, "RX\\s*9\\d{3}", RegexOptions.IgnoreCase);
                // The monitoring service is taken without checking the result; if it stays zero,
                // Sample returns empty samples.
                D<GetPtr>(_sys, 9)(_sys, out _perfProfiling);
                try
                {
                    nint support;
                    if (_perfProfiling != IntPtr.Zero && Succeeded(D<Svc_Get>(_perfProfiling, SlotSupportedGpuMetrics)(_perfProfiling, _gpu, out support)) && support != IntPtr.Zero)
                    {
                        byte fanOk;
                        int fanLo, fanHi;
                        // The RPM ceiling is kept only when the fan metric is flagged as supported
                        // and its maximum is above 300; otherwise _fanMax stays 0.
                        if (Succeeded(D<GetByte>(support, 10)(support, out fanOk)) && fanOk != 0 && Succeeded(D<GetMinMax>(support, SlotFanSpeedRange)(support, out fanLo, out fanHi)) && fanHi > 300) _fanMax = fanHi;
                        ReleaseRef(support);
                    }
                }
                catch { _fanMax = 0; }
                // A zero game-settings service makes the frame-cap methods and GameSettingsText do
                // nothing.
                try { D<GetPtr>(_sys, 7)(_sys, out _gameSettingsSvc); }
                catch { _gameSettingsSvc = IntPtr.Zero; }
                hr = D<GetPtr>(_sys, 8)(_sys, out _tuningSvc);
                // Missing tuning services do not fail Init: Ok is still set, but every offset
                // range stays 0 and the setters find no interface.
                if (Succeeded(hr) && _tuningSvc != IntPtr.Zero) Tuning();
                else LastError = "GPU tuning services: " + Err(hr);
                // Example: a reference of 304 W with a power range of -10 to +15 percent gives
                // limits of 273.6 W and 349.6 W; with no power interface all three equal the
                // reference.
                DefaultPowerW = ReferencePowerW(Name);
                MinPowerW = DefaultPowerW * (1 + _powRange.Min / 100.0);
                MaxPowerW = DefaultPowerW * (1 + _powRange.Max / 100.0);
                if (_powerTuning == IntPtr.Zero) MinPowerW = MaxPowerW = DefaultPowerW;
                Ok = true;
                return true;
            }
            catch (Exception e) { LastError = "ADLX: " + e.Message; return false; }
        }
        /// <summary>
        /// Checks each tuning feature through the service, takes its interface, casts it to the
        /// version this class calls, and caches ranges and defaults; whatever is unsupported leaves
        /// its pointer zero and its offset range 0 to 0.
        /// </summary>
        void Tuning()
        {
            byte b;
            // When the query at slot 4 answers zero, all tuning is reset to factory through slot 5
            // before any range or default is read.
            if (Succeeded(D<Svc_IsSupported>(_tuningSvc, 4)(_tuningSvc, _gpu, out b)) && b == 0) D<Svc_ResetAll>(_tuningSvc, 5)(_tuningSvc, _gpu);
            if (Succeeded(D<Svc_IsSupported>(_tuningSvc, 8)(_tuningSvc, _gpu, out b)) && b != 0)
            {
                nint p; D<Svc_Get>(_tuningSvc, 14)(_tuningSvc, _gpu, out p);
                // Cast takes its own reference, so the generic pointer from the service is
                // released either way.
                _manualTuning = Cast(p, "IADLXManualGraphicsTuning2"); ReleaseRef(p);
                if (_manualTuning != IntPtr.Zero)
                {
                    D<GetRange>(_manualTuning, 6)(_manualTuning, out _coreRange);
                    D<GetInt>(_manualTuning, 7)(_manualTuning, out _defCoreClock);
                    // Voltage control counts as present only when the range call succeeds and the
                    // range is not empty.
                    bool hasVolt = Succeeded(D<GetRange>(_manualTuning, 9)(_manualTuning, out _voltRange)) && _voltRange.Max > _voltRange.Min;
                    if (hasVolt) D<GetInt>(_manualTuning, 10)(_manualTuning, out _defCoreVolt);
                    // The newer interface's defaults, when readable, replace those just read from
                    // the older one.
                    nint t21 = Cast(_manualTuning, "IADLXManualGraphicsTuning2_1");
                    if (t21 != IntPtr.Zero)
                    {
                        int v;
                        if (Succeeded(D<GetInt>(t21, 13)(t21, out v))) _defCoreClock = v;
                        if (hasVolt && Succeeded(D<GetInt>(t21, 14)(t21, out v))) _defCoreVolt = v;
                        ReleaseRef(t21);
                    }
                    if (_rx9000)
                    {
                        CoreOffMin = _coreRange.Min;
                        CoreOffMax = _coreRange.Max;
                    }
                    else
                    {
                        // Example: a clock range of 500 to 3000 MHz and a default of 2400 MHz give
                        // an offset range of -1900 to +600.
                        CoreOffMin = _coreRange.Min - _defCoreClock;
                        CoreOffMax = _coreRange.Max - _defCoreClock;
                        MaxBoostMHz = _defCoreClock;
                    }
                    CanLockClocks = !_rx9000;
                    CanVolt = hasVolt;
                    if (hasVolt)
                    {
                        // Voltage offsets follow the same scheme: relative to the default voltage,
                        // except on RX 9xxx where the range is used as the offset range directly.
                        VoltOffMin = !_rx9000 ? _voltRange.Min - _defCoreVolt : _voltRange.Min;
                        VoltOffMax = !_rx9000 ? _voltRange.Max - _defCoreVolt : _voltRange.Max;
                    }
                }
                else CoreOffMin = CoreOffMax = 0;
            }
            else CoreOffMin = CoreOffMax = 0;
            if (Succeeded(D<Svc_IsSupported>(_tuningSvc, 9)(_tuningSvc, _gpu, out b)) && b != 0)
            {
                nint p; D<Svc_Get>(_tuningSvc, 15)(_tuningSvc, _gpu, out p);
                _vramTuning = Cast(p, "IADLXManualVRAMTuning2"); ReleaseRef(p);
                if (_vramTuning != IntPtr.Zero)
                {
                    D<GetRange>(_vramTuning, 7)(_vramTuning, out _memRange);
                    // The VRAM clock read now is the base offsets are measured from, e.g. a range
                    // of 2000 to 2300 MHz and a base of 2000 MHz allow offsets of 0 to 300.
                    D<GetInt>(_vramTuning, 8)(_vramTuning, out _vramBase);
                    MemOffMin = _memRange.Min - _vramBase;
                    MemOffMax = _memRange.Max - _vramBase;
                }
                else MemOffMin = MemOffMax = 0;
            }
            else MemOffMin = MemOffMax = 0;
            if (Succeeded(D<Svc_IsSupported>(_tuningSvc, 11)(_tuningSvc, _gpu, out b)) && b != 0)
            {
                nint p; D<Svc_Get>(_tuningSvc, 17)(_tuningSvc, _gpu, out p);
                _powerTuning = Cast(p, "IADLXManualPowerTuning"); ReleaseRef(p);
                if (_powerTuning != IntPtr.Zero) D<GetRange>(_powerTuning, 3)(_powerTuning, out _powRange);
            }
            if (Succeeded(D<Svc_IsSupported>(_tuningSvc, 10)(_tuningSvc, _gpu, out b)) && b != 0)
            {
                nint p; D<Svc_Get>(_tuningSvc, 16)(_tuningSvc, _gpu, out p);
                _fanTuning = Cast(p, "IADLXManualFanTuning");
                ReleaseRef(p);
                if (_fanTuning != IntPtr.Zero)
                {
                    // One speed range and one temperature range cover the whole curve; FanMin and
                    // FanMax are kept at or above 0 and 1 before being cast to unsigned.
                    D<GetRanges>(_fanTuning, 3)(_fanTuning, out _fanRange, out _fanTempRange);
                    FanCount = 1;
                    FanMin = (uint)Math.Max(0, _fanRange.Min);
                    FanMax = (uint)Math.Max(1, _fanRange.Max);
                    // The stock curve and zero-RPM state are read before any write, so FanAuto can
                    // restore them later.
                    ReadCurve(out _stockSpeeds, out _stockTemps);
                    byte on;
                    _zeroRpmAvailable = Succeeded(D<GetByte>(_fanTuning, 8)(_fanTuning, out on)) && on != 0;
                    if (_zeroRpmAvailable) D<GetByte>(_fanTuning, 9)(_fanTuning, out _stockZeroRpm);
                }
            }
        }
        /// <summary>
        /// Asks WMI for video controllers and returns the driver version of the first whose name
        /// contains the brand string; "?" when none matches or the query throws.
        /// </summary>
        static string DriverVersion()
        {
            try
            {
                using (var searcher = new ManagementObjectSearcher("SELECT Name, DriverVersion FROM Win32_VideoController"))
                using (var found = searcher.Get())
                {
                    foreach (ManagementObject mo in found)
                    {
                        if ((Convert.ToString(mo["Name"]) ?? string.Empty).IndexOf("Radeon", StringComparison.OrdinalIgnoreCase) >= 0) return Convert.ToString(mo["DriverVersion"]);
                    }
                }
            }
            catch { }
            return "?";
        }
        /// <summary>
        /// Strips the vendor words from the upper-cased name and returns the watts of the first
        /// pattern that matches, or 250 when none does. Order matters since patterns are
        /// unanchored: "9070\s*XT" sits before "9070" so "RX 9070 XT" gives 304 and not 220, and
        /// "7900\s*XTX" sits before "7900\s*XT".
        /// </summary>
        public static double ReferencePowerW(string name)
        {
            string n = (name ?? string.Empty).ToUpperInvariant().Replace("AMD", string.Empty).Replace("RADEON", string.Empty);
            object[][] table =
            {
                new object[] { "9070\\s*XT", 304 }, new object[] { "9070\\s*GRE", 220 }, new object[] { "9070", 220 },
                new object[] { "9060\\s*XT", 160 }, new object[] { "9060", 132 },
                new object[] { "7900\\s*XTX", 355 }, new object[] { "7900\\s*XT", 315 }, new object[] { "7900\\s*GRE", 260 },
                new object[] { "7800\\s*XT", 263 }, new object[] { "7700\\s*XT", 245 }, new object[] { "7700", 200 },
                new object[] { "7650\\s*GRE", 170 }, new object[] { "7600\\s*XT", 190 }, new object[] { "7600", 165 },
                new object[] { "6950\\s*XT", 335 }, new object[] { "6900\\s*XT", 300 }, new object[] { "6800\\s*XT", 300 }, new object[] { "6800", 250 },
                new object[] { "6750\\s*XT", 250 }, new object[] { "6750\\s*GRE", 230 }, new object[] { "6700\\s*XT", 230 }, new object[] { "6700", 175 },
                new object[] { "6650\\s*XT", 180 }, new object[] { "6600\\s*XT", 160 }, new object[] { "6600", 132 }, new object[] { "6500\\s*XT", 107 },
                new object[] { "5700\\s*XT", 225 }, new object[] { "5700", 180 }, new object[] { "5600\\s*XT", 150 }, new object[] { "5500\\s*XT", 130 }
            };
            foreach (object[] row in table)
            {
                if (Regex.IsMatch(n, (string)row[0])) return (int)row[1];
            }
            return 250;
        }
        /// <summary>
        /// After this, Ok is false and every pointer is zero, so each public method returns its
        /// unavailable result until Init runs again.
        /// </summary>
        public override void Shutdown()
        {
            lock (_lock)
            {
                ReleaseRef(_gpu); ReleaseRef(_tuningSvc); ReleaseRef(_perfProfiling); ReleaseRef(_manualTuning); ReleaseRef(_vramTuning); ReleaseRef(_powerTuning); ReleaseRef(_fanTuning); ReleaseRef(_gameSettingsSvc);
                try { if (_term != null) _term(); } catch { }
                _sys = _gpu = _tuningSvc = _perfProfiling = _manualTuning = _vramTuning = _powerTuning = _fanTuning = _gameSettingsSvc = IntPtr.Zero;
                Ok = false;
                _sampleFails = 0;
            }
        }
        /// <summary>
        /// Reads and clears the flag in one call; a second call returns false until another restart
        /// succeeds.
        /// </summary>
        public override bool TakeReconnected() { bool r = _reconnected; _reconnected = false; return r; }
        /// <summary>
        /// Always returns a sample; its Ok is true only when the current-metrics object was
        /// fetched, and metrics whose individual reads fail keep their default values.
        /// </summary>
        public override GpuSample Sample()
        {
            if (_sampleFails >= 5)
            {
                TimeSpan since = DateTime.UtcNow - _lastReinit;
                if (since.TotalSeconds > 60)
                {
                    // The timestamp is reset before the restart attempt, so a failed Init waits
                    // another 60 seconds before the next try. The failure counter is cleared only
                    // by a successful Init, so the tries go on while Ok is false.
                    _lastReinit = DateTime.UtcNow;
                    // The lock covers only the teardown; Init then runs outside it.
                    lock (_lock)
                    {
                        ReleaseRef(_gpu); ReleaseRef(_tuningSvc); ReleaseRef(_perfProfiling); ReleaseRef(_manualTuning); ReleaseRef(_vramTuning); ReleaseRef(_powerTuning); ReleaseRef(_fanTuning); ReleaseRef(_gameSettingsSvc);
                        try { if (_term != null) _term(); } catch { }
                        _sys = _gpu = _tuningSvc = _perfProfiling = _manualTuning = _vramTuning = _powerTuning = _fanTuning = _gameSettingsSvc = IntPtr.Zero;
                        Ok = false;
                    }
                    try { if (Init()) { _reconnected = true; _sampleFails = 0; } } catch { }
                }
            }
            var s = new GpuSample();
            if (!Ok || _perfProfiling == IntPtr.Zero) return s;
            lock (_lock)
            {
                nint cur = IntPtr.Zero;
                try
                {
                    // Only this fetch counts toward the restart threshold; failures of the single
                    // metric reads below do not.
                    if (!Succeeded(D<Svc_Get>(_perfProfiling, SlotCurrentGpuMetrics)(_perfProfiling, _gpu, out cur)) || cur == IntPtr.Zero)
                    {
                        _sampleFails++;
                        return s;
                    }
                    _sampleFails = 0;
                    double v;
                    if (Succeeded(D<GetDouble>(cur, 4)(cur, out v))) s.UtilPct = (int)Math.Round(v);
                    int clk;
                    if (Succeeded(D<GetInt>(cur, 5)(cur, out clk))) s.CoreMHz = clk;
                    if (Succeeded(D<GetInt>(cur, 6)(cur, out clk))) s.MemMHz = clk;
                    if (Succeeded(D<GetDouble>(cur, 7)(cur, out v))) s.TempC = (int)Math.Round(v);
                    // A reading of zero or below leaves HotspotC at its default.
                    if (Succeeded(D<GetDouble>(cur, 8)(cur, out v)) && v > 0) s.HotspotC = (int)Math.Round(v);
                    double powTotal = 0, powGpu = 0;                               // whole card; GPU only
                    if (Succeeded(D<GetDouble>(cur, 10)(cur, out v))) powTotal = v;
                    if (Succeeded(D<GetDouble>(cur, 9)(cur, out v))) powGpu = v;
                    // Example: a total of 0 and a GPU-only reading of 180 report 180 W.
                    s.PowerW = powTotal > 0 ? powTotal : powGpu;
                    if (Succeeded(D<GetInt>(cur, 11)(cur, out clk))) s.FanRpm = clk;
                    // Example: 1600 RPM against a ceiling of 3200 gives 50; readings above the
                    // ceiling are capped at 100.
                    s.FanPct = _fanMax > 0 && s.FanRpm >= 0 ? Math.Min(100, (int)Math.Round(100.0 * s.FanRpm / _fanMax)) : -1;
                    // The value is divided by 1024, so 8192 becomes 8.0.
                    if (Succeeded(D<GetInt>(cur, SlotVramUsed)(cur, out clk))) s.VramUsedGB = clk / 1024.0;
                    int lim = 0;
                    if (_powerTuning != IntPtr.Zero) D<GetInt>(_powerTuning, 4)(_powerTuning, out lim);
                    // The limit read is a percentage relative to DefaultPowerW, e.g. 250 W at +10
                    // percent reports 275 W; without a power interface lim stays 0 and the
                    // reference is reported.
                    s.PowerLimitW = DefaultPowerW * (1 + lim / 100.0);
                    s.MaxCoreMHz = !_rx9000 ? _defCoreClock : 0;
                    ulong mask = 0;
                    // Example: with a 275 W limit the power bit is set from 264 W upward.
                    if (s.PowerLimitW > 0 && s.PowerW >= s.PowerLimitW * 0.96) mask |= 4;   // power limit
                    if (s.HotspotC >= 105) mask |= 32;                                      // thermal
                    if (s.UtilPct < 10) mask |= 1;                                          // idle
                    s.Reasons = mask;
                    s.Ok = true;
                }
                catch (Exception e) { LastError = e.Message; }
                finally { ReleaseRef(cur); }
            }
            return s;
        }
        /// <summary>
        /// Writes the absolute maximum core clock built from the stored offset and lock; callers
        /// hold _lock. Example, not RX 9xxx: default 2400, offset +100 and lock 2000 give min(2500,
        /// 2000) = 2000, then clamped to the clock range. Without the interface it reports success
        /// only when nothing was asked for.
        /// </summary>
        bool ApplyCore()
        {
            if (_manualTuning == IntPtr.Zero) return _coreOffset == 0 && _lockedMaxMHz == 0;
            int mhz = !_rx9000 ? _defCoreClock + _coreOffset : _coreOffset;
            if (!_rx9000 && _lockedMaxMHz > 0) mhz = Math.Min(mhz, _lockedMaxMHz);
            mhz = Math.Max(_coreRange.Min, Math.Min(_coreRange.Max, mhz));
            int r = D<SetInt>(_manualTuning, 8)(_manualTuning, mhz);
            if (!Succeeded(r)) { LastError = "Max frequency " + mhz + " MHz: " + Err(r); return false; }
            return true;
        }
        /// <summary>
        /// Reads the value back from the driver and subtracts the start-up base; while a lock is
        /// active the stored core offset is returned instead, because the applied value is the
        /// lock-capped clock.
        /// </summary>
        public override int GetOffset(bool memory)
        {
            if (!Ok) return 0;
            lock (_lock)
            {
                int v;
                if (memory) return _vramTuning != IntPtr.Zero && Succeeded(D<GetInt>(_vramTuning, 8)(_vramTuning, out v)) ? v - _vramBase : 0;
                if (_manualTuning == IntPtr.Zero || !Succeeded(D<GetInt>(_manualTuning, 7)(_manualTuning, out v))) return 0;
                return !_rx9000 ? (_lockedMaxMHz <= 0 ? v - _defCoreClock : _coreOffset) : v;
            }
        }
        /// <summary>
        /// Offsets are clamped to the ranges set up by Tuning before becoming absolute values, e.g.
        /// a memory base of 2000 with an offset of 150 writes 2150. The core path goes through
        /// ApplyCore so any active lock still caps the result.
        /// </summary>
        public override bool SetOffset(bool memory, int mhz)
        {
            if (!Ok) return false;
            lock (_lock)
            {
                if (memory)
                {
                    if (_vramTuning == IntPtr.Zero) return mhz == 0;
                    _memOffset = Math.Max(MemOffMin, Math.Min(MemOffMax, mhz));
                    int target = Math.Max(_memRange.Min, Math.Min(_memRange.Max, _vramBase + _memOffset));
                    int r = D<SetInt>(_vramTuning, 9)(_vramTuning, target);
                    if (!Succeeded(r)) { LastError = "Memory frequency " + target + " MHz: " + Err(r); return false; }
                    return true;
                }
                _coreOffset = Math.Max(CoreOffMin, Math.Min(CoreOffMax, mhz));
                return ApplyCore();
            }
        }
        /// <summary>
        /// A cap of 0 or less leaves ApplyCore uncapped; on RX 9xxx nothing is stored and true is
        /// returned.
        /// </summary>
        public override bool LockClocks(int maxMHz)
        {
            if (!Ok) return false;
            lock (_lock)
            {
                if (_rx9000) return true;
                _lockedMaxMHz = maxMHz;
                return ApplyCore();
            }
        }
        public override bool UnlockClocks()
        {
            if (!Ok) return false;
            lock (_lock)
            {
                // Does nothing when no lock is stored; otherwise the maximum is rebuilt from the
                // offset alone.
                if (_lockedMaxMHz == 0) return true;
                _lockedMaxMHz = 0;
                return ApplyCore();
            }
        }
        /// <summary>
        /// Without voltage control, success is reported only for a request of 0. Example, not RX
        /// 9xxx: default 1150 mV with an offset of -50 writes 1100 mV.
        /// </summary>
        public override bool SetVoltOffset(int mv)
        {
            if (!Ok || !CanVolt) return mv == 0;
            lock (_lock)
            {
                _voltOffsetMv = Math.Max(VoltOffMin, Math.Min(VoltOffMax, mv));
                int target = !_rx9000 ? _defCoreVolt + _voltOffsetMv : _voltOffsetMv;
                target = Math.Max(_voltRange.Min, Math.Min(_voltRange.Max, target));
                int r = D<SetInt>(_manualTuning, 11)(_manualTuning, target);
                if (!Succeeded(r)) { LastError = "GPU voltage " + target + " mV: " + Err(r); return false; }
                return true;
            }
        }
        /// <summary>
        /// Returns the last clamped request, not a value read from the driver.
        /// </summary>
        public override int GetVoltOffset() { return _voltOffsetMv; }
        /// <summary>
        /// Converts watts to a percentage of DefaultPowerW, e.g. 280 W against 250 W gives +12,
        /// then clamps it to the power range. With no power interface it returns true without
        /// writing.
        /// </summary>
        public override bool SetPowerLimitW(double w)
        {
            if (!Ok) return false;
            if (_powerTuning == IntPtr.Zero) return true;
            lock (_lock)
            {
                int pct = DefaultPowerW > 0 ? (int)Math.Round((w / DefaultPowerW - 1) * 100) : 0;
                pct = Math.Max(_powRange.Min, Math.Min(_powRange.Max, pct));
                int r = D<SetInt>(_powerTuning, 5)(_powerTuning, pct);
                if (!Succeeded(r)) { LastError = "Power limit " + pct + "%: " + Err(r); return false; }
                return true;
            }
        }
        /// <summary>
        /// Leaves both arrays empty when the curve cannot be fetched; points that cannot be read
        /// stay 0.
        /// </summary>
        void ReadCurve(out int[] speeds, out int[] temps)
        {
            speeds = new int[0];
            temps = new int[0];
            nint curve;
            if (!Succeeded(D<GetPtr>(_fanTuning, 4)(_fanTuning, out curve)) || curve == IntPtr.Zero) return;
            try
            {
                uint n = D<List_Size>(curve, 3)(curve);
                speeds = new int[n];
                temps = new int[n];
                for (uint i = 0; i < n; i++)
                {
                    nint pt;
                    if (!Succeeded(D<List_At>(curve, 11)(curve, i, out pt)) || pt == IntPtr.Zero) continue;
                    D<GetInt>(pt, 3)(pt, out speeds[i]);
                    D<GetInt>(pt, 5)(pt, out temps[i]);
                    ReleaseRef(pt);
                }
            }
            finally { ReleaseRef(curve); }
        }
        /// <summary>
        /// Takes the driver's current curve, sets every point's speed from speedAt(point index)
        /// clamped to the fan speed range, validates it and then applies it; callers hold _lock.
        /// </summary>
        bool WriteCurve(Func<int, int> speedAt)
        {
            nint curve;
            int r = D<GetPtr>(_fanTuning, 4)(_fanTuning, out curve);
            if (!Succeeded(r) || curve == IntPtr.Zero) { LastError = "Fan curve: " + Err(r); return false; }
            try
            {
                uint n = D<List_Size>(curve, 3)(curve);
                for (uint i = 0; i < n; i++)
                {
                    nint pt;
                    if (!Succeeded(D<List_At>(curve, 11)(curve, i, out pt)) || pt == IntPtr.Zero) continue;
                    int speed = Math.Max(_fanRange.Min, Math.Min(_fanRange.Max, speedAt((int)i)));
                    D<SetInt>(pt, 4)(pt, speed);
                    ReleaseRef(pt);
                }
                int failed;
                // failed is the point index the validation call reports.
                if (!Succeeded(D<Fan_ValidateCurve>(_fanTuning, 6)(_fanTuning, curve, out failed))) { LastError = "Fan curve rejected at point " + failed; return false; }
                r = D<Fan_SetCurve>(_fanTuning, 7)(_fanTuning, curve);
                if (r == ResultResetNeeded)
                {
                    LastError = "AMD Software's own automatic / preset tuning is on, so the card ignores EveryRig™'s fan settings - in AMD Software's Tuning page set it back to Default (or Custom) and switch its automatic tuning off.";
                    ResetNeeded = true;
                    return false;
                }
                if (!Succeeded(r)) { LastError = "Fan curve: " + Err(r); return false; }
                return true;
            }
            finally { ReleaseRef(curve); }
        }
        /// <summary>
        /// The same percentage goes to every point, giving a flat curve; zero RPM is switched off
        /// first for any nonzero speed.
        /// </summary>
        public override bool SetFanPct(int pct)
        {
            if (!Ok || _fanTuning == IntPtr.Zero) return false;
            lock (_lock)
            {
                if (_zeroRpmAvailable && pct > 0) D<SetByte>(_fanTuning, 10)(_fanTuning, 0);
                return WriteCurve(i => pct);
            }
        }
        /// <summary>
        /// Returns false when no stock curve was read, but the stock zero-RPM state is written back
        /// in either case.
        /// </summary>
        public override bool FanAuto()
        {
            if (!Ok || _fanTuning == IntPtr.Zero) return false;
            lock (_lock)
            {
                bool ok = _stockSpeeds != null && _stockSpeeds.Length > 0 && WriteCurve(StockSpeed);
                if (_zeroRpmAvailable) D<SetByte>(_fanTuning, 10)(_fanTuning, _stockZeroRpm);
                return ok;
            }
        }
        /// <summary>
        /// The saved string lets the caller keep the pre-cap state and hand it back to
        /// ClearFrameCap later.
        /// </summary>
        public override string FrameCapSaved { get { return targetSaved; } }
        /// <summary>
        /// Returns a new reference to the game-settings object at slot, or zero; the caller must
        /// release it.
        /// </summary>
        nint Gs(int slot)
        {
            nint gs;
            return _gameSettingsSvc != IntPtr.Zero && Succeeded(D<Svc_Get>(_gameSettingsSvc, slot)(_gameSettingsSvc, _gpu, out gs)) ? gs : IntPtr.Zero;
        }
        /// <summary>
        /// True only for a nonzero object, a successful read and a nonzero byte; callers use slot 3
        /// to decide whether a feature is listed or usable and slot 4 as its on or off state.
        /// </summary>
        static bool Flag(nint obj, int slot)
        {
            byte b;
            return obj != IntPtr.Zero && Succeeded(D<GetByte>(obj, slot)(obj, out b)) && b != 0;
        }
        /// <summary>
        /// Uses Chill when Flag at slot 3 allows it, otherwise Frame Rate Target Control. Chill
        /// gets the same value as its minimum and maximum, giving a fixed rate. Bounds the driver
        /// reports as 0 or below are replaced by 30 and 300 for Chill, 30 and 200 for FRTC, so a
        /// request of 500 with such bounds becomes 300.
        /// </summary>
        public override bool SetFrameCap(int fps, out string how)
        {
            how = string.Empty;
            if (!Ok || _gameSettingsSvc == IntPtr.Zero || fps <= 0) { how = "AMD game settings aren't available"; return false; }
            lock (_lock)
            {
                nint gs = Gs(Chill), antiLag = Gs(AntiLag), frtc = IntPtr.Zero;
                try
                {
                    if (Flag(gs, 3))
                    {
                        Range rng; D<GetRange>(gs, 5)(gs, out rng);
                        int v = Math.Max(rng.Min <= 0 ? 30 : rng.Min, Math.Min(rng.Max <= 0 ? 300 : rng.Max, fps));
                        int stockLow, stockHigh;
                        D<GetInt>(gs, 6)(gs, out stockLow); D<GetInt>(gs, 7)(gs, out stockHigh);
                        // Saved only when empty, so repeated caps keep the state from before the
                        // first cap; the format is "chill|enabled|min|max|antiLagEnabled".
                        if (targetSaved.Length == 0) targetSaved = "chill|" + (Flag(gs, 4) ? 1 : 0) + "|" + stockLow + "|" + stockHigh + "|" + (Flag(antiLag, 4) ? 1 : 0);
                        D<SetInt>(gs, 10)(gs, v); D<SetInt>(gs, 9)(gs, v);
                        int r = D<SetByte>(gs, 8)(gs, 1);
                        if (!Succeeded(r)) { how = "Radeon Chill: " + Err(r); return false; }
                        how = "Radeon Chill " + v + " fps (Anti-Lag off while capped)";
                        return true;
                    }
                    frtc = Gs(Frtc);
                    if (Flag(frtc, 3))
                    {
                        Range rng; D<GetRange>(frtc, 5)(frtc, out rng);
                        int v = Math.Max(rng.Min <= 0 ? 30 : rng.Min, Math.Min(rng.Max <= 0 ? 200 : rng.Max, fps));
                        int stockFrameCap;
                        D<GetInt>(frtc, 6)(frtc, out stockFrameCap);
                        // Same rule for FRTC, saved as "frtc|enabled|fps".
                        if (targetSaved.Length == 0) targetSaved = "frtc|" + (Flag(frtc, 4) ? 1 : 0) + "|" + stockFrameCap;
                        D<SetInt>(frtc, 8)(frtc, v);
                        int r = D<SetByte>(frtc, 7)(frtc, 1);
                        if (!Succeeded(r)) { how = "Frame Rate Target Control: " + Err(r); return false; }
                        how = "Frame Rate Target Control " + v + " fps (full-screen games only)";
                        return true;
                    }
                    how = "this card has neither Radeon Chill nor Frame Rate Target Control";
                    return false;
                }
                catch (Exception e) { how = e.Message; return false; }
                finally { ReleaseRef(gs); ReleaseRef(antiLag); ReleaseRef(frtc); }
            }
        }
        /// <summary>
        /// Uses the given string, else the one kept here. Only positive saved rates are written
        /// back, the saved on or off state is restored, and Anti-Lag is switched on only if it was
        /// on. An unknown or short string writes nothing, yet the kept string is still cleared and
        /// true returned.
        /// </summary>
        public override bool ClearFrameCap(string saved)
        {
            string s = !string.IsNullOrEmpty(saved) ? saved : targetSaved;
            if (string.IsNullOrEmpty(s) || !Ok || _gameSettingsSvc == IntPtr.Zero) return false;
            var q = s.Split('|');
            lock (_lock)
            {
                nint gs = IntPtr.Zero, antiLag = IntPtr.Zero;
                try
                {
                    if (q[0] == "chill" && q.Length >= 5)
                    {
                        gs = Gs(Chill);
                        antiLag = Gs(AntiLag);
                        if (gs != IntPtr.Zero)
                        {
                            int minFps, maxFps;
                            int.TryParse(q[2], out minFps);
                            int.TryParse(q[3], out maxFps);
                            if (maxFps > 0) D<SetInt>(gs, 10)(gs, maxFps);
                            if (minFps > 0) D<SetInt>(gs, 9)(gs, minFps);
                            D<SetByte>(gs, 8)(gs, (byte)(q[1] == "1" ? 1 : 0));
                        }
                        if (antiLag != IntPtr.Zero && q[4] == "1") D<SetByte>(antiLag, 5)(antiLag, 1);
                    }
                    else if (q[0] == "frtc" && q.Length >= 3)
                    {
                        gs = Gs(Frtc);
                        if (gs != IntPtr.Zero)
                        {
                            int prev;
                            if (int.TryParse(q[2], out prev) && prev > 0) D<SetInt>(gs, 8)(gs, prev);
                            D<SetByte>(gs, 7)(gs, (byte)(q[1] == "1" ? 1 : 0));
                        }
                    }
                    targetSaved = string.Empty;
                    return true;
                }
                catch { return false; }
                finally { ReleaseRef(gs); ReleaseRef(antiLag); }
            }
        }
        /// <summary>
        /// Lists each game feature that passes Flag at slot 3 as on or off, with detail only when
        /// on, e.g. "Anti-Lag off, Radeon Chill on (40-144 fps)"; a failure on one feature drops it
        /// and the rest still run.
        /// </summary>
        public override string GameSettingsText()
        {
            if (!Ok || _gameSettingsSvc == IntPtr.Zero) return string.Empty;
            var bits = new List<string>();
            lock (_lock)
            {
                Action<string, int, Func<nint, string>> add = (label, slot, extra) =>
                {
                    nint gs = Gs(slot);
                    try { if (Flag(gs, 3)) bits.Add(label + " " + (Flag(gs, 4) ? "on" + (extra != null ? extra(gs) : string.Empty) : "off")); }
                    catch { }
                    finally { ReleaseRef(gs); }
                };
                add("Anti-Lag", AntiLag, null);
                add("Radeon Chill", Chill, gs => { int lo, hi; D<GetInt>(gs, 6)(gs, out lo); D<GetInt>(gs, 7)(gs, out hi); return " (" + lo + "-" + hi + " fps)"; });
                add("Radeon Boost", Boost, gs => { int lw; D<GetInt>(gs, 6)(gs, out lw); return " (min " + lw + "%)"; });
                add("Image Sharpening", Sharpening, gs => { int sh; D<GetInt>(gs, 6)(gs, out sh); return " (" + sh + "%)"; });
                add("Enhanced Sync", EnhancedSync, null);
                add("Frame Rate Target Control", Frtc, gs => { int fr; D<GetInt>(gs, 6)(gs, out fr); return " (" + fr + " fps)"; });
                add("Radeon Super Resolution", Rsr, null);
                nint wv = Gs(VSync);
                try
                {
                    if (Flag(wv, 3))
                    {
                        int wvSet;
                        D<GetInt>(wv, 5)(wv, out wvSet);
                        string[] names = { "always off", "off unless the game says on", "on unless the game says off", "always on" };
                        // Modes 0 to 3 get names; any other value is shown as its number.
                        bits.Add("Wait for vertical refresh: " + (wvSet < 0 || wvSet >= names.Length ? wvSet.ToString() : names[wvSet]));
                    }
                }
                catch { }
                finally { ReleaseRef(wv); }
            }
            return bits.Count != 0 ? "AMD game settings (whole card): " + string.Join(", ", bits.ToArray()) : string.Empty;
        }
        /// <summary>
        /// Resets all tuning through slot 5 and clears the stored offsets and lock even when the
        /// reset fails, so a later ApplyCore does not bring them back.
        /// </summary>
        public override void ResetToStock() { if (Ok && _tuningSvc != IntPtr.Zero) lock (_lock) { int r = D<Svc_ResetAll>(_tuningSvc, 5)(_tuningSvc, _gpu); if (!Succeeded(r)) LastError = "Reset to factory: " + Err(r); _coreOffset = _memOffset = _lockedMaxMHz = _voltOffsetMv = 0; } }
        /// <summary>
        /// A point index past the stock curve gets the last stock speed, e.g. with 5 stock points
        /// point 6 uses the fifth; the stock curve must not be empty, which FanAuto checks before
        /// calling.
        /// </summary>
        int StockSpeed(int u)
        {
            return u < _stockSpeeds.Length ? _stockSpeeds[u] : _stockSpeeds[_stockSpeeds.Length - 1];
        }
    }
}
