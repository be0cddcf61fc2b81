/*
 * Connects to the XTU service and client library, reads its tunable controls and monitors, and
 * turns preset settings into checked control values that it then applies. Connect must succeed
 * first: it starts the service, reuses or registers the client library, fills Controls through
 * Refresh and sets up monitoring, and Ok and _monReady gate ReadMonitors and Apply. Resolve
 * matches each setting's pattern against control names, then parses, checks, snaps and rechecks
 * the value. Apply proposes only values that differ from the active ones, applies them, rereads
 * the controls and reports any that did not land. Dump writes controls and monitor readings as a
 * text table.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.ServiceProcess;
using System.Text;
using System.Text.RegularExpressions;
using IronCity.Common;
using IronCity.Core.Client;
using Intel.Overclocking.SDK.Monitoring;
using Intel.Overclocking.SDK.Tuning;

namespace BeastTuner
{
    public class XtuBridge
    {
        /// <summary>
        /// Holds the IClientLibrary set by BuildLib; every method that uses it casts it back, and
        /// it is null until BuildLib has run.
        /// </summary>
        object _lib;
        /// <summary>
        /// Set only after SetupMonitoring has started monitoring; until then ReadMonitors returns
        /// an empty map.
        /// </summary>
        bool _monReady;
        /// <summary>
        /// Set true only when Connect gets through service start, library setup and Refresh; Apply
        /// and ReadMonitors refuse to act while it is false.
        /// </summary>
        public bool Ok;
        public string LastError = "";
        /// <summary>
        /// Refresh replaces this list as a whole; Find, Resolve, Apply and Dump all search it.
        /// </summary>
        public List<XtuControl> Controls = new List<XtuControl>();
        /// <summary>
        /// Monitor id to display name, with the units appended in brackets when the monitor reports
        /// any.
        /// </summary>
        public Dictionary<uint, string> Monitors = new Dictionary<uint, string>();
        /// <summary>
        /// Zero means no monitor name matched; SetupMonitoring fills these and never replaces a
        /// non-zero id.
        /// </summary>
        public uint CpuTempMonitor, CpuPowerMonitor;

        public static bool Installed { get { return XtuPaths.Root != null; } }

        /// <summary>True when the Intel PerfTune GUI is open.</summary>
        public static bool GuiRunning
        {
            get
            {
                // Any failure while listing processes is reported as not running.
                try { return Process.GetProcessesByName("PerfTune").Length > 0; }
                catch { return false; }
            }
        }

        public bool Connect(Action<string> log) { return Connect(log, false); }

        /// <summary>
        /// Failures in the service, library setup or Refresh set LastError and return false;
        /// failures turning off restore at boot or starting monitoring are only logged and the
        /// connection still counts as made. readOnly skips the restore-at-boot change.
        /// </summary>
        public bool Connect(Action<string> log, bool readOnly)
        {
            if (!Installed)
            {
                LastError = "Intel XTU is not installed.";
                return false;
            }
            try
            {
                EnsureServices();
                BuildLib();
                Refresh();
                if (!readOnly)
                    try { DisableRestoreAtBoot(); } catch (Exception ex) { log("XTU: could not turn off 'restore at boot': " + ex.Message); }
                try { SetupMonitoring(); } catch (Exception ex) { log("XTU monitoring unavailable: " + ex.Message); }
                // Assigns Ok and returns the same value.
                return Ok = true;
            }
            catch (Exception ex)
            {
                LastError = UnwrapMessage(ex);
                Ok = false;
                return false;
            }
        }

        /// <summary>
        /// Joins the type name and message of the exception and of each inner one, so an outer
        /// exception A with message x wrapping B with message y gives "A: x  B: y".
        /// </summary>
        static string UnwrapMessage(Exception ex)
        {
            var sb = new StringBuilder();
            for (Exception e = ex; e != null; e = e.InnerException)
                sb.Append(e.GetType().Name + ": " + e.Message + "  ");
            return sb.ToString().Trim();
        }

        // Start the XTU service if it is not already running.
        static void EnsureServices()
        {
            using (var sc = new ServiceController("XTU3SERVICE"))
            {
                // WaitForStatus throws if the service is not running within 30 seconds, and
                // Connect turns that into LastError.
                if (sc.Status != ServiceControllerStatus.Running) { sc.Start(); sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30)); }
            }

        }

        /// <summary>
        /// Wire up the XTU engine: reuse the registered client library, or create and
        /// register one, then register the helper singletons XTU needs.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        void BuildLib()
        {
            IClientLibrary client = null;
            // A failed lookup is treated the same as no library being registered.
            try { client = IoC.Resolve<IClientLibrary>(); } catch { client = null; }

            if (client == null)
            {
                var rl = new ClientLibrary();
                rl.Initialize(false, "");
                IoC.RegisterInstance(typeof(IClientLibrary), rl);
                client = rl;
            }

            // These two singleton registrations run on every call, whether the client was reused
            // or newly made.
            IoC.RegisterSingleton(typeof(IRegistryAbstraction), typeof(RegistryAbstraction));
            IoC.RegisterSingleton(typeof(XtuCoreClient.IUiPlatformDetect), typeof(XtuCoreClient.UiPlatformDetect));
            _lib = client;
        }

        /// <summary>Turn off XTU's "restore user values at boot" option.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        void DisableRestoreAtBoot()
        {
            var tuning = ((IClientLibrary)_lib).Tuning;
            // Writes the option only when it is currently on.
            if (tuning.DoRestoreUserValuesAtBoot) tuning.DoRestoreUserValuesAtBoot = false;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Refresh()
        {
            var tuning = ((IClientLibrary)_lib).Tuning;
            var list = new List<XtuControl>();
            foreach (var c in tuning.GetAvailableControls())
            {
                var x = new XtuControl();
                // Null strings become empty so the later lowercasing, regex matching and
                // formatting never see null.
                x.Id = c.Id; x.Name = c.Name ?? ""; x.Category = c.Category ?? "";
                x.Units = c.Units ?? ""; x.Type = c.ControlType ?? "";
                x.Default = c.DefaultValue; x.Active = c.ActiveValue;
                x.ReadOnly = c.ReadOnly; x.Enabled = c.Enabled; x.Reboot = c.RequiresReboot;
                if (c.SupportedValues != null && c.SupportedValues.Count > 0)
                {
                    // Sorted ascending so Min and Max are the first and last entries; controls
                    // without supported values leave Values, Min, Max and ValueCount unset here.
                    x.Values = c.SupportedValues.OrderBy(v => v).ToList();
                    x.Min = x.Values.First(); x.Max = x.Values.Last(); x.ValueCount = x.Values.Count;
                }
                // If the query throws, a control that does not need a reboot is assumed to be
                // tunable in real time.
                try { x.RealTime = tuning.IsControlTunableRealTime(c.Id); } catch { x.RealTime = !x.Reboot; }
                list.Add(x);
            }
            // Assigned only after the loop, so an exception partway through leaves the previous
            // list in place.
            Controls = list;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        void SetupMonitoring()
        {
            var mon = ((IClientLibrary)_lib).Monitoring;
            var found = new Dictionary<uint, string>();
            foreach (var m in mon.GetAvailableMonitors())
                found[m.Id] = (m.Name ?? "") + (string.IsNullOrEmpty(m.Units) ? "" : " [" + m.Units + "]");
            Monitors = found;
            // Monitoring is started before _monReady is set, so ReadMonitors only queries values
            // once it is running.
            if (!mon.IsRunning()) mon.Start();
            _monReady = true;
            foreach (var kv in found)
            {
                var n = kv.Value.ToLowerInvariant();
                // Names are matched lowercased, with the bracketed units included; the first match
                // in dictionary order wins.
                if (CpuTempMonitor == 0 && (n.Contains("package temperature") || n.StartsWith("cpu temperature") || n.StartsWith("processor temperature"))) CpuTempMonitor = kv.Key;
                if (CpuPowerMonitor == 0 && (n.Contains("package tdp") || n.Contains("package power") || n.StartsWith("processor power"))) CpuPowerMonitor = kv.Key;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public Dictionary<uint, decimal> ReadMonitors()
        {
            var r = new Dictionary<uint, decimal>();
            if (!Ok || !_monReady) return r;
            var vals = ((IClientLibrary)_lib).Monitoring.GetValues();
            // Copies into a fresh dictionary, so the caller owns the result, and a null result
            // from the library gives an empty map.
            if (vals != null) foreach (var kv in vals) r[kv.Key] = kv.Value;
            return r;
        }

        /// <summary>
        /// Returns null when no control has the id.
        /// </summary>
        public XtuControl Find(uint id) { return Controls.FirstOrDefault(c => c.Id == id); }

        /// <summary>Resolve a preset's settings to XTU control ids + target values.
        /// Returns id -> desired value (decimal, in the control's native units).</summary>
        public Dictionary<uint, decimal> Resolve(CpuPreset p, List<string> notes)
        {
            // A pattern can match several controls and each gets its own value; a later setting
            // that hits the same id overwrites an earlier one. Every skipped control or setting
            // adds a reason to notes.
            var result = new Dictionary<uint, decimal>();
            if (p == null) return result;
            foreach (var s in p.Settings)
            {
                if (string.IsNullOrEmpty(s.Control)) continue;
                Regex rx;
                try { rx = new Regex(s.Control, RegexOptions.IgnoreCase); }
                catch { notes.Add("bad control pattern: " + s.Control); continue; }
                // The pattern may match anywhere in the name unless it is anchored; read-only
                // controls are never targets.
                var hits = Controls.Where(c => rx.IsMatch(c.Name) && !c.ReadOnly).ToList();
                if (hits.Count == 0) { notes.Add("no XTU control matches '" + s.Control + "'"); continue; }
                foreach (var c in hits)
                {
                    // Controls that change only after a reboot are left out.
                    if (c.Reboot && !c.RealTime) { notes.Add(c.Name + ": needs a reboot to change - skipped"); continue; }
                    decimal raw; string why;
                    if (!ParseValue(s.Value, c, out raw, out why)) { notes.Add(c.Name + ": " + why); continue; }
                    // sanity guards - this is the overclocking go/no-go line
                    if (!Sane(c, raw, out why)) { notes.Add(c.Name + ": " + why); continue; }
                    // The checked value is snapped to the nearest supported step, so the stored
                    // target can differ slightly from what was asked for; the step is checked
                    // again, as it can lie past a limit the request stayed inside.
                    decimal snapped = Snap(c, raw);
                    if (!Sane(c, snapped, out why)) { notes.Add(c.Name + ": " + why); continue; }
                    result[c.Id] = snapped;
                }
            }
            return result;
        }

        /// <summary>
        /// An empty spec or "default" yields the control's default. Otherwise a number with
        /// optional trailing letters is read: "850mV" on a control in V gives 0.85, and "+2" on a
        /// ratio with default 40 gives 42, while "-80" on an offset control stays -80. Letters
        /// other than mv or v are accepted but do not change the number.
        /// </summary>
        static bool ParseValue(string spec, XtuControl c, out decimal val, out string why)
        {
            val = 0; why = null;
            var s = (spec ?? "").Trim();
            if (s.Length == 0 || s.Equals("default", StringComparison.OrdinalIgnoreCase)) { val = c.Default; return true; }
            string unit = "";
            var m = Regex.Match(s, @"^([+-]?\d+(\.\d+)?)\s*([a-zA-Z]*)$");
            if (!m.Success) { why = "can't read value '" + spec + "'"; return false; }
            // The regex guarantees an ASCII-style number, and the invariant culture keeps "." as
            // the decimal point whatever the system locale is.
            decimal num = decimal.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
            unit = m.Groups[3].Value.ToLowerInvariant();
            // unit conversion hints
            string want = unit;
            string have = (c.Units ?? "").Trim().ToLowerInvariant();
            if (want == "mv" && have == "v") num = num / 1000m;
            if (want == "v" && have == "mv") num = num * 1000m;
            // relative offsets: "-80" with no unit means the control's offset units
            bool signedNoUnit = (s.StartsWith("+") || s.StartsWith("-")) && unit.Length == 0;
            var name = c.Name.ToLowerInvariant();
            bool isOffset = name.Contains("offset");
            if (signedNoUnit && !isOffset) num = c.Default + num;     // e.g. ratio -2 -> default ratio minus 2
            val = num;
            return true;
        }

        /// <summary>
        /// Checks run in order and the first failure returns its reason. All checks key off the
        /// lowercased name, so a control whose name holds none of these words passes unchecked.
        /// </summary>
        static bool Sane(XtuControl c, decimal v, out string why)
        {
            why = null;
            var name = c.Name.ToLowerInvariant();
            var units = (c.Units ?? "").ToLowerInvariant();
            // Voltage: offsets only, between -150 mV and +25 mV.
            if (name.Contains("voltage") && name.Contains("offset"))
            {
                // Any units other than "v" are taken as millivolts; an offset of -0.2 V becomes
                // -200 mV and is blocked.
                var mv = units == "v" ? v * 1000m : v;
                if (mv > 25) { why = "positive voltage offsets above +25 mV are blocked"; return false; }
                if (mv < -150) { why = "undervolts deeper than -150 mV are blocked"; return false; }
            }
            else if (name.Contains("voltage")) { why = "absolute voltage control is blocked (use an offset)"; return false; }
            // package power: cap at 300 W
            if (name.Contains("power max") || name.Contains("power limit"))
            {
                // The 300 W cap applies only when the control reports its units as W.
                if (units == "w" && v > 300) { why = "power limit above 300 W blocked"; return false; }
            }
            // ICCMax / VMax style current limits
            if (name.Contains("iccmax") && v > 300) { why = "current limit above 300 A blocked"; return false; }
            // bclk / base clock: never changed
            if (name.Contains("reference clock") || name.Contains("bclk")) { why = "BCLK changes are blocked"; return false; }
            // ratio protection: never go above 56 (well past any sane part), never below stock-8
            bool isRatio = (name.Contains("ratio") || name.Contains("active core")) && !name.Contains("offset");
            if (isRatio && v > 56) { why = "ratios above 56x are blocked"; return false; }
            // With a default of 40, a value of 31 is blocked because it is below 32, while 32
            // passes.
            if (isRatio && v < c.Default - 8) { why = "ratio far below default (" + v + "x) blocked - use a relative value like -2"; return false; }
            return true;
        }

        static decimal Snap(XtuControl c, decimal v)
        {
            // Controls without a supported-value list keep the value as given.
            if (c.Values == null || c.Values.Count == 0) return v;
            decimal best = c.Values[0], bd = Math.Abs(v - best);
            // Picks the closest supported value; on a tie the strict comparison keeps the earlier,
            // lower one, so 0.75 between 0.5 and 1.0 becomes 0.5.
            foreach (var x in c.Values) { var d = Math.Abs(v - x); if (d < bd) { bd = d; best = x; } }
            return best;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public List<string> Apply(Dictionary<uint, decimal> targets)
        {
            var log = new List<string>();
            if (!Ok) { log.Add("XTU not connected"); return log; }
            if (targets.Count == 0) return log;
            var tuning = ((IClientLibrary)_lib).Tuning;
            var props = new List<ClientTuningProposal>();
            foreach (var kv in targets)
            {
                var c = Find(kv.Key);
                // Skips targets already active; ids not in Controls are still proposed.
                if (c != null && c.Active == kv.Value) continue;      // already there
                props.Add(new ClientTuningProposal { Id = kv.Key, Value = kv.Value });
            }
            if (props.Count == 0) return log;
            List<ClientTuningProposalResult> msgs; bool reboot;
            var pr = tuning.ProposeChange(props, out msgs, out reboot, false, false);
            // When XTU reports that a reboot is needed, the pending proposals are discarded, so
            // none of the targets is applied.
            if (reboot) { tuning.DiscardChanges(); log.Add("XTU says these changes need a reboot - nothing applied"); return log; }
            NoteErrors(pr, log, "propose");
            var ar = tuning.ApplyChanges(false);
            NoteErrors(ar, log, "apply");
            // Rereads the controls so the loop below compares against the values now active.
            Refresh();
            foreach (var kv in targets)
            {
                var c = Find(kv.Key);
                if (c != null && c.Active != kv.Value)
                    log.Add(c.Name + " is " + c.Active.ToString(CultureInfo.InvariantCulture) + ", wanted " + kv.Value.ToString(CultureInfo.InvariantCulture));
            }
            return log;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        void NoteErrors(TuningResult r, List<string> log, string stage)
        {
            // Result codes are compared by their names; Success and DidNotAttempt are not logged
            // as errors.
            var gen = r.GeneralCode.ToString();
            if (gen != "Success" && gen != "DidNotAttempt") log.Add("XTU " + stage + ": " + gen);
            if (r.AllCodes != null) foreach (var kv in r.AllCodes)
            {
                var code = kv.Value.ToString();
                if (code != "Success" && code != "DidNotAttempt")
                {
                    var c = Find(kv.Key);
                    // Ids without a known control are shown by number.
                    log.Add((c == null ? "control " + kv.Key : c.Name) + ": " + code);
                }
            }
        }

        // ---------------- discovery dump (for building presets / debugging)
        public string Dump()
        {
            var sb = new StringBuilder();
            // Stamps the dump with local time.
            sb.AppendLine("Intel XTU controls on this PC  (" + DateTime.Now + ")");
            sb.AppendLine("XTU folder: " + XtuPaths.Root);
            sb.AppendLine();
            sb.AppendLine(string.Format("{0,-6} {1,-48} {2,-22} {3,-6} {4,12} {5,12} {6,12} {7,12} {8,6} {9}",
                "ID", "NAME", "CATEGORY", "UNITS", "DEFAULT", "ACTIVE", "MIN", "MAX", "STEPS", "FLAGS"));
            foreach (var c in Controls.OrderBy(x => x.Category).ThenBy(x => x.Name))
            {
                string flags = (c.ReadOnly ? "readonly " : "") + (c.Enabled ? "" : "disabled ")
                             + (c.Reboot ? "reboot " : "") + (c.RealTime ? "realtime" : "");
                // Rows use the invariant culture so decimal values print with "." as the
                // separator.
                sb.AppendLine(string.Format(CultureInfo.InvariantCulture, "{0,-6} {1,-48} {2,-22} {3,-6} {4,12} {5,12} {6,12} {7,12} {8,6} {9}",
                    c.Id, Cut(c.Name, 48), Cut(c.Category, 22), c.Units, c.Default, c.Active, c.Min, c.Max, c.ValueCount, flags));
            }
            sb.AppendLine();
            sb.AppendLine("Monitors:");
            // If reading fails, every monitor value is shown as "?".
            var vals = new Dictionary<uint, decimal>(); try { vals = ReadMonitors(); } catch { }
            foreach (var kv in Monitors.OrderBy(x => x.Value))
            {
                decimal v; string s = (vals != null && vals.TryGetValue(kv.Key, out v)) ? v.ToString(CultureInfo.InvariantCulture) : "?";
                sb.AppendLine(string.Format("  {0,-6} {1,-50} {2}", kv.Key, kv.Value, s));
            }
            // A zero id here means no monitor name matched.
            sb.AppendLine("CPU temperature monitor: " + CpuTempMonitor + ", CPU power monitor: " + CpuPowerMonitor);
            return sb.ToString();
        }

        static string Cut(string s, int n)
        { s = s ?? ""; return s.Length > n ? s.Substring(0, n - 1) + "~" : s; }
    }
}
