using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace BeastTuner
{
    // The motherboard "Smart Fan" path. Reads every fan on the board (SuperIO chip via
    // LibreHardwareMonitorLib, loaded by reflection) and lets us push the non-pump headers above
    // what the BIOS is running them at, then hand every header back to the BIOS curve.
    public class MoboFans
    {
        // Folder holding LibreHardwareMonitorLib.dll and its dependencies - see CandidateFolders.
        static volatile string s_lhmDir;        // the folder that actually loaded, for the resolver
        static int s_resolverInstalled;

        public bool Ok;
        public string Status = "not checked";
        public string Folder = string.Empty;
        public string Note = string.Empty;   // a small remark shown with the result - ie "removed the download mark from 3 file(s)"

        object _hw;                           // LibreHardwareMonitor.Hardware.Computer
        readonly List<object> _controls = new List<object>(); // IControl per fan header
        readonly List<string> _names = new List<string>();    // "Nct6687 / Fan #4 (CPU_FAN)"
        readonly List<object> _control_sensors = new List<object>(); // control sensor, for its raw duty
        readonly List<float> _duty = new List<float>();       // duty % at the time we looked
        readonly List<object> _fans = new List<object>();     // FAN sensors, for the RPM readout
        readonly List<object> _fan_hw = new List<object>();   // their hardware chips, re-read on each poll
        readonly object _gate = new object();
        bool _manual = false;   // WE have taken a fan off the BIOS since the last rescan - say so on exit, so the fans do not stay wound up
        DateTime _bios_at = DateTime.MinValue;   // when the fans were last handed back to the BIOS

        // The CPU hardware object and its temperature / power sensors. Null until Init() has found a CPU.
        object _cpu_hw;
        object _cpu_temp;
        object _power;

        // The names of the CPU sensors that were picked, for display.
        public string CpuSensorNames = string.Empty;

        // True once a scan has run, whatever it found - used to decide whether the panel needs to show the result.
        public bool Tried { get { return _hw != null || Status != "not checked"; } }

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern bool DeleteFileW(string name);

        // Count the files in a folder that Windows has marked as downloaded-from-the-web
        // (an "Alternate Data Stream" called Zone.Identifier), and remove the mark.
        // WHY: when someone fetches a zip and EXTRACTS it with Windows' own extractor, the extractor
        // copies that mark onto every file it writes. .NET then refuses ANY assembly carrying it
        // ("This assembly is loaded from a remote source and cannot be loaded in LoadFrom mode").
        // Unblocking is what Explorer's "Unblock" checkbox does. Best-effort to the point of
        // silence - a file we cannot unblock is simply left for the loader to complain about properly.
        static int UnblockFolder(string folder)
        {
            int n = 0;
            try
            {
                // Sub-folders are included because the library's dependencies may sit below the
                // main folder. A folder that cannot be listed returns the count so far.
                foreach (string f in Directory.GetFiles(folder, "*.*", SearchOption.AllDirectories))
                {
                    // only the program files - never touch anything else the user has put in the folder
                    string e = Path.GetExtension(f).ToLowerInvariant();
                    if (e != ".dll" && e != ".exe" && e != ".config") continue;
                    try
                    {
                        // a stream that is absent simply fails; that is the common case
                        if (DeleteFileW(f + ":Zone.Identifier")) n++;
                    }
                    catch { }
                }
            }
            catch { }
            return n;
        }

        // True when we have pushed the fans above BIOS automatic and not yet put them back.
        // If that is still true when TellaVan™ exits, the fans stay wound up.
        public bool Boosted { get { return _boosted; } private set { _boosted = value; } }
        bool _boosted;

        // True once a CPU temperature sensor has been found.
        public bool HasCpu { get { return _cpu_temp != null; } }

        static string[] _cpu_temp_names = new string[]
        {
            "CPU Package",                 // preferred
            "Core (Tctl/Tdie)",
            "Core (Tdie)",
            "Tdie",
            "Core (Tctl)",
            "Tctl",
            "CCD1 (Tdie)",
            "CCD1 (Tctl/Tdie)",
            "Core Average",
            "Core Max",
        };
        static string[] _cpu_power_names = new string[]
        {
            "Package",
            "CPU Package",
        };

        public MoboFans()
        {
        }

        // The folder TellaVan™ itself is installed in, and the one above it - for the common layout
        // where the program lives in its own sub-folder next to an LHM folder the user extracted.
        public static IEnumerable<string> CandidateFolders()
        {
            yield return Path.Combine(Store.Dir, "LHM");
            // The trailing slash is trimmed so GetDirectoryName returns the parent folder and not
            // the same one. At a drive root it returns null, and the install folder is used again.
            yield return Path.Combine(Path.GetDirectoryName(Store.Dir.TrimEnd('\\', '/')) ?? Store.Dir, "LHM");
            yield return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "TellaVan", "LHM");
            yield return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "LibreHardwareMonitor");
        }

        // A public instance property, looked up on the type and then on its interfaces.
        static PropertyInfo Prop(Type t, string name)
        {
            PropertyInfo p = t.GetProperty(name, BindingFlags.Instance | BindingFlags.Public);
            if (p != null) return p;
            foreach (Type i in t.GetInterfaces())
            {
                // Looking through the interfaces also finds properties that the hardware types
                // implement explicitly, which GetProperty on the class alone does not return.
                p = i.GetProperty(name);
                if (p != null) return p;
            }
            return null;
        }

        static object Get(object o, string name)
        {
            if (o == null) return null;
            PropertyInfo p = Prop(o.GetType(), name);
            return p != null ? p.GetValue(o, null) : null;
        }

        static void Set(object o, string name, object value)
        {
            PropertyInfo p = Prop(o.GetType(), name);
            // A property that is missing or read-only is silently skipped.
            if (p != null && p.CanWrite) p.SetValue(o, value, null);
        }

        static object Invoke(object o, string name, params object[] args)
        {
            foreach (MethodInfo m in o.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public))
            {
                // The first public method with this name and the same number of arguments is
                // called. Argument types are not compared.
                if (m.Name == name && m.GetParameters().Length == args.Length) return m.Invoke(o, args);
            }
            foreach (Type i in o.GetType().GetInterfaces())
            {
                foreach (MethodInfo m in i.GetMethods())
                {
                    if (m.Name == name && m.GetParameters().Length == args.Length) return m.Invoke(o, args);
                }
            }
            // Callers that treat a call as optional wrap it in a try, so a missing method costs
            // only that one step.
            throw new MissingMethodException(o.GetType().Name + "." + name);
        }

        public void Init()
        {
            lock (_gate)
            {
                try
                {
                    string dll = null;
                    foreach (string d in CandidateFolders())
                    {
                        string p = Path.Combine(d, "LibreHardwareMonitorLib.dll");
                        if (File.Exists(p)) { dll = p; Folder = d; break; }
                    }
                    if (dll == null)
                    {
                        Status = "LibreHardwareMonitor not found (put it in Documents\\TellaVan\\LHM)";
                        SaveReport(null); return;
                    }

                    // A release fetched from the web arrives carrying Windows' "Downloaded file"
                    // mark, which earns "remote source and cannot be loaded in LoadFrom mode".
                    int unblocked = UnblockFolder(Folder);
                    if (unblocked > 0) Note = "removed the download mark from " + unblocked + " file(s) in " + Folder;

                    // Release whatever a previous scan is still holding. Init() may be called more
                    // than once to rescan; restore any software command first, then close the earlier tree.
                    if (_hw != null)
                    {
                        // Software duties are handed back before the old tree is closed, so a
                        // rescan never leaves headers at a speed no object still controls.
                        try { if (_manual) RestoreAll(null); } catch { }
                        try { Invoke(_hw, "Close"); } catch { }
                        _hw = null;
                        _cpu_hw = null; _cpu_temp = null; _power = null;
                        CpuSensorNames = string.Empty;
                    }
                    // _controls, _names, _control_sensors and _duty are parallel lists that share
                    // index i. They must always be filled and cleared together, or Boost and
                    // BiosCaseMax pair a header with the wrong name or duty.
                    _controls.Clear(); _names.Clear(); _control_sensors.Clear(); _duty.Clear(); _fans.Clear(); _fan_hw.Clear();
                    Boosted = false;

                    // Where to find the library's dependencies - see ResolveAssembly.
                    // Remembered in a STATIC because the resolver is an event and has to outlive the
                    // instance that set it up; and the resolver is attached once, not once per Init().
                    s_lhmDir = Folder;
                    // Interlocked.Exchange returns the old value, so only the first Init() in the
                    // process sees 0 and attaches the resolver. Later rescans and other instances
                    // only repoint s_lhmDir, and the handler is never added twice.
                    if (Interlocked.Exchange(ref s_resolverInstalled, 1) == 0)
                        AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(ResolveAssembly);

                    // UnsafeLoadFrom is used so that a file still carrying the download mark can
                    // load instead of being refused in LoadFrom mode.
                    Assembly asm = Assembly.UnsafeLoadFrom(dll);
                    Type t = asm.GetType("LibreHardwareMonitor.Hardware.Computer", true);
                    _hw = Activator.CreateInstance(t);
                    Set(_hw, "IsMotherboardEnabled", true);   // the SuperIO chip = motherboard controls
                    Set(_hw, "IsControllerEnabled", true);    // plus fan controllers
                    Set(_hw, "IsCpuEnabled", true);           // so we find the CPU temp + watts below
                    Invoke(_hw, "Open");

                    foreach (object hw in AllHardware(Get(_hw, "Hardware") as IEnumerable))
                    {
                        // Update() runs before reading, because a control's Value is null until
                        // the hardware has been polled once.
                        try { Invoke(hw, "Update"); } catch { }   // controls have no value until polled
                        IEnumerable sensors = Get(hw, "Sensors") as IEnumerable;
                        if (sensors == null) continue;
                        // CPU hardware is only searched for temperature and power. Its sensors are
                        // never added as fans or controls.
                        if (Convert.ToString(Get(hw, "HardwareType")) == "Cpu")
                        {
                            TakeCpuSensors(hw, sensors);
                            continue;
                        }
                        foreach (object s in sensors)
                        {
                            // Each fan-owning chip is stored once, however many fans it carries,
                            // so ReadFans updates every chip only once per poll.
                            if (Convert.ToString(Get(s, "SensorType")) == "Fan") { _fans.Add(s); if (!_fan_hw.Contains(hw)) _fan_hw.Add(hw); continue; }
                            if (Convert.ToString(Get(s, "SensorType")) != "Control") continue;
                            object ctl = Get(s, "Control");
                            if (ctl == null) continue;
                            _controls.Add(ctl);
                            _names.Add(Get(hw, "Name") + " / " + Get(s, "Name"));
                            _control_sensors.Add(s);
                            object v = Get(s, "Value");
                            // -1 marks a duty that could not be read. BiosCaseMax and Boost treat
                            // it as lower than any real duty.
                            _duty.Add(v == null ? -1f : Convert.ToSingle(v));
                        }
                    }
                    Ok = _controls.Count > 0;
                    Status = Ok ? _controls.Count + " motherboard fan control(s) found"
                                : "no motherboard fan controls found - is the PawnIO driver installed (pawnio.eu)? Restart TellaVan™ after installing it.";
                    SaveReport(null);
                }
                catch (Exception ex)
                {
                    // A failure inside the library reaches us wrapped in TargetInvocationException
                    // by reflection. It is unwrapped so the status and the report show the
                    // library's own message.
                    Exception inner = (ex is TargetInvocationException) && ex.InnerException != null ? ex.InnerException : ex;
                    Ok = false; Status = "LibreHardwareMonitor failed: " + inner.Message;
                    SaveReport(inner);
                }
            }
        }

        // Look at one Cpu hardware object and remember its temperature / power sensors. Read only.
        void TakeCpuSensors(object cpu_hw, IEnumerable sensors)
        {
            // Names we want, in priority order. We iterate the sensor list once and keep the best
            // match by its index in the list.
            int bestT = 99, bestP = 99;
            foreach (object s in sensors)
            {
                string type = Convert.ToString(Get(s, "SensorType"));
                string name = Convert.ToString(Get(s, "Name"));
                if (type == "Temperature")
                {
                    int ix = Array.FindIndex(_cpu_temp_names, delegate(string n) { return string.Equals(n, name, StringComparison.OrdinalIgnoreCase); });
                    if (ix >= 0 && ix < bestT) { bestT = ix; _cpu_temp = s; }
                }
                if (type == "Power")
                {
                    int ix = Array.FindIndex(_cpu_power_names, delegate(string n) { return string.Equals(n, name, StringComparison.OrdinalIgnoreCase); });
                    if (ix >= 0 && ix < bestP) { bestP = ix; _power = s; }
                }
            }
            // The CPU hardware is remembered only when a temperature sensor matched. A power
            // sensor alone leaves ReadCpu returning -1 for both values.
            if (_cpu_temp != null) { _cpu_hw = cpu_hw; CpuSensorNames = Convert.ToString(Get(_cpu_temp, "Name")) + (_power == null ? "" : " / " + Convert.ToString(Get(_power, "Name"))); }
        }

        // Refresh and read the CPU package temperature (deg C) and package power (W) together.
        // Either may be -1 if that sensor was not found; the caller treats a
        // -1 in either slot as "not available".
        public void ReadCpu(out double tempC, out double watts)
        {
            tempC = -1d; watts = -1d;
            lock (_gate)
            {
                // Without a CPU there is nothing to refresh, and both outputs stay at -1.
                if (_cpu_hw == null) return;
                try { Invoke(_cpu_hw, "Update"); } catch { }   // sensors only refresh on Update()
                object v = Get(_cpu_temp, "Value");
                if (v != null) tempC = Convert.ToDouble(v);
                if (_power != null)
                {
                    v = Get(_power, "Value");
                    if (v != null) watts = Convert.ToDouble(v);
                }
            }
        }

        // Every hardware object in the list, followed by its sub-hardware.
        static IEnumerable<object> AllHardware(IEnumerable list)
        {
            // A hardware object without a SubHardware list simply ends that branch.
            if (list == null) yield break;
            foreach (object hw in list)
            {
                yield return hw;
                foreach (object sub in AllHardware(Get(hw, "SubHardware") as IEnumerable))
                    yield return sub;
            }
        }

        void SaveReport(Exception top)
        {
            // Once the dialog is closed, "why was there no fan panel this time" is unanswerable
            // without a plain-text readout next to the rest of the logs.
            try
            {
                StringBuilder sb = new StringBuilder();
                sb.AppendLine("TellaVan™ - motherboard fans  " + DateTime.Now);
                sb.AppendLine("Status: " + Status);
                sb.AppendLine("LibreHardwareMonitor folder: " + (Folder.Length > 0 ? Folder : "(not found)"));
                if (Note.Length > 0) sb.AppendLine("Note: " + Note);
                if (top != null) sb.AppendLine("Error: " + top);
                // every hardware object LHM saw, and every fan / control header on it
                if (_hw != null)
                {
                    foreach (object hw in AllHardware(Get(_hw, "Hardware") as IEnumerable))
                    {
                        sb.AppendLine();
                        sb.AppendLine("[" + Get(hw, "HardwareType") + "] " + Get(hw, "Name"));
                        IEnumerable sensors = Get(hw, "Sensors") as IEnumerable;
                        if (sensors == null) continue;
                        foreach (object s in sensors)
                        {
                            string st = Convert.ToString(Get(s, "SensorType"));
                            if (st != "Fan" && st != "Control") continue;
                            object ctl = st == "Control" ? Get(s, "Control") : null;
                            sb.AppendLine(string.Format("  {0,-8} {1,-28} {2}{3}",
                                st, Get(s, "Name"), Get(s, "Value"),
                                st == "Fan" ? " RPM"
                                            : " %" + (ctl == null ? "  (read only)" : "  (controllable, mode " + Get(ctl, "ControlMode") + ")")));
                        }
                    }
                }
                // The report is overwritten on every scan, so it always describes the latest
                // attempt only.
                File.WriteAllText(Path.Combine(Store.LogDir, "fans.txt"), sb.ToString());
            }
            catch { }
        }

        // Read every fan header: its name and current RPM. Returns the RPM list as
        // "pump=1885; CPU_FAN=900; ..." so the panel can show it directly.
        public string ReadFans(out int caseMax, out int pump)
        {
            // We also hand back the two numbers the control loop cares about directly, so it does
            // not have to re-parse the string:
            //   caseMax - the fastest header that is NOT a pump.
            //   pump    - the pump header RPM.
            // Both are -1 when unknown.
            caseMax = -1; pump = -1;
            lock (_gate)
            {
                // Returns empty when nothing was scanned or no fan sensor was found. caseMax and
                // pump stay -1.
                if (_hw == null || _fans.Count == 0) return string.Empty;
                foreach (object c in _fan_hw)
                {
                    // ONLY the hardware that owns a fan sensor
                    try { Invoke(c, "Update"); } catch { }
                }
                StringBuilder sb = new StringBuilder();
                foreach (object f in _fans)
                {
                    object v = Get(f, "Value");
                    if (v == null) continue;
                    // Example: a reading of 899.6 gives 900. Zero or negative readings are
                    // skipped, so stopped or empty headers appear neither in the string nor in the
                    // maxima.
                    int rpm = (int)Math.Round(Convert.ToDouble(v));
                    if (rpm <= 0) continue;
                    string nm = Convert.ToString(Get(f, "Name"));
                    if (sb.Length > 0) sb.Append("; ");
                    sb.Append(nm).Append('=').Append(rpm);
                    // A header counts as a pump when "pump" appears anywhere in its name, ignoring
                    // case. This matches IsPump, which Boost uses to leave pumps alone.
                    if (nm.IndexOf("pump", StringComparison.OrdinalIgnoreCase) >= 0) pump = Math.Max(pump, rpm);
                    else caseMax = Math.Max(caseMax, rpm);
                }
                return sb.ToString();
            }
        }

        // Rewrite the on-disk report without going through Init() again.
        public void SaveReport()
        {
            lock (_gate)
            {
                // Before a scan has opened the hardware there is nothing new to write, so the
                // earlier report is kept.
                if (_hw != null) SaveReport(null);
            }
        }

        // Set every header we own to a percent of full. Returns how many headers accepted it.
        public int SetAll(float pct, Action<string> log)
        {
            lock (_gate)
            {
                int ok = 0;
                for (int i = 0; i < _controls.Count; i++)
                {
                    try { Invoke(_controls[i], "SetSoftware", pct); ok++; }
                    catch (Exception ex) { if (!_manual && log != null) log("Fan '" + _names[i] + "': " + (ex.InnerException ?? ex).Message); }
                }
                // Any pct above 0 counts as holding the fans, so a later rescan or Close restores
                // them. SetAll(0) clears the flag without calling SetDefault.
                _manual = (pct > 0f);
                return ok;
            }
        }

        static bool IsPump(string name)
        {
            return name.IndexOf("pump", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        // Re-read the duty the BIOS is running each header at.
        public void NoteBiosDuty()
        {
            lock (_gate)
            {
                // While we hold the fans, the header reads as whatever we last set it to - so do not
                // record THAT as the BIOS's number; and give the BIOS 6 seconds after RestoreAll to
                // settle back on its own curve.
                if (_manual || Boosted || (DateTime.UtcNow - _bios_at).TotalSeconds < 6.0) return;
                for (int i = 0; i < _control_sensors.Count; i++)
                {
                    try
                    {
                        object v = Get(_control_sensors[i], "Value");
                        if (v != null) _duty[i] = Convert.ToSingle(v);
                    }
                    catch { }
                }
            }
        }

        // Push every non-pump header to at least pct (never below what the BIOS already runs it
        // at, never above 100). Returns how many headers accepted it.
        public int Boost(float pct, Action<string> log)
        {
            lock (_gate)
            {
                int ok = 0;
                for (int i = 0; i < _controls.Count; i++)
                {
                    if (IsPump(_names[i])) continue;
                    // For example, pct 60 on a header the BIOS runs at 75 gives 75, and pct 120
                    // gives 100. A duty of -1 (never read) loses to any pct of 0 or more, so the
                    // header gets pct.
                    float duty = Math.Min(100f, Math.Max(pct, _duty[i]));
                    try { Invoke(_controls[i], "SetSoftware", duty); ok++; }
                    catch (Exception ex) { if (!Boosted && log != null) log("Fan '" + _names[i] + "': " + (ex.InnerException ?? ex).Message); }
                }
                // The boost state is taken only if at least one header accepted. If every header
                // failed, nothing is marked as held and no restore is owed.
                if (ok > 0)
                {
                    Boosted = true;
                    _manual = true;
                }
                return ok;
            }
        }

        // The highest duty the BIOS was running any non-pump header at, or -1 when unknown.
        public float BiosCaseMax
        {
            get
            {
                lock (_gate)
                {
                    float max = -1f;
                    for (int i = 0; i < _duty.Count; i++)
                    {
                        // Pump headers are excluded so a pump running at full speed does not count
                        // as the case fans' BIOS level.
                        if (!IsPump(_names[i])) max = Math.Max(max, _duty[i]);
                    }
                    return max;
                }
            }
        }

        // Hand every controlled fan back to the BIOS (its own curve). Called on exit and
        // whenever the gate drops, so a crash of the control loop cannot leave the fans at 100%.
        public void RestoreAll(Action<string> log)
        {
            lock (_gate)
            {
                for (int i = 0; i < _controls.Count; i++)
                {
                    // SetDefault is tried on every header, including pumps and headers that were
                    // never boosted. One failure does not stop the rest.
                    try { Invoke(_controls[i], "SetDefault"); }
                    catch (Exception ex) { if (log != null) log("Fan '" + _names[i] + "' restore: " + (ex.InnerException ?? ex).Message); }
                }
                _manual = false;
                Boosted = false;
                // Starts the settling window that NoteBiosDuty waits out.
                _bios_at = DateTime.UtcNow;
            }
        }

        // Give the fans back to the BIOS if we hold them, and release the hardware.
        public void Close()
        {
            lock (_gate)
            {
                // Fans are handed back before the hardware is released, because once it is closed
                // the controls can no longer be reached.
                try { if (_manual) RestoreAll(null); } catch { }
                try { if (_hw != null) Invoke(_hw, "Close"); } catch { }
                _hw = null;
            }
        }

        // Loads the library's dependencies from the folder it was loaded from.
        static Assembly ResolveAssembly(object sender, ResolveEventArgs args)
        {
            try
            {
                string dir = s_lhmDir;
                // Before any Init() has set a folder, the resolver declines, and normal loading
                // goes on.
                if (string.IsNullOrEmpty(dir)) return null;
                string p = Path.Combine(dir, new AssemblyName(args.Name).Name + ".dll");
                // Returning null lets the runtime report its usual load failure for an assembly
                // that is not in the folder.
                return File.Exists(p) ? Assembly.UnsafeLoadFrom(p) : null;
            }
            catch { return null; }
        }
    }
}
