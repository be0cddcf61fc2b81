using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Reflection;
using Microsoft.Win32;

namespace BeastTuner {
    // Auto-tuning the Ryzen CPU itself: LibreHardwareMonitor's PawnIo pieces are driven in-process
    // (no new helper is needed) to send SMU commands and change the Curve Optimizer / power limits
    // while a game is up. The values are checked back after every change, and the CPU is put back
    // to what the BIOS handed us when the game stops - and always if anything goes wrong.
    public static class RyzenTune {
        /// <summary>
        /// Set only by Init once the driver and the power-limit read-back have both worked; Apply
        /// does nothing while it is false.
        /// </summary>
        public static bool Supported;
        /// <summary>
        /// Volatile because the Settings switch can flip it from another thread while a game
        /// profile is being applied.
        /// </summary>
        public static volatile bool OptIn;
        /// <summary>
        /// Latched by a failed apply and never cleared here, so tuning stays off until the process
        /// restarts.
        /// </summary>
        public static bool Failed;
        public static bool HasCo;
        public static bool X3D;
        public static string Gen = string.Empty;
        public static string Status = string.Empty;
        public static string Applied = string.Empty;
        /// <summary>
        /// The limits the CPU reported at start; every preset and every restore is measured against
        /// these, never against firmware defaults.
        /// </summary>
        public static float BootPpt, BootTdc, BootEdc;
        public static int AppliedCo;
        public static float AppliedPpt, AppliedTdc, AppliedEdc;
        /// <summary>
        /// Family selects both the SMU command ids and the power-table offsets, so it must be one
        /// of these two values.
        /// </summary>
        const int Zen2 = 2, Zen5 = 5;
        static int Family;
        static Type _ry;
        static object _ryDev, _ryIo;
        static MethodInfo _exec;
        /// <summary>
        /// Serialises our own hardware access; the named PCI mutex below covers other processes and
        /// LibreHardwareMonitor.
        /// </summary>
        static readonly object HwLock = new object();

        public static bool Allowed { get { return OptIn; } }
        /// <summary>
        /// Tuning is live only when the CPU is supported, the user opted in, and nothing has failed
        /// since start.
        /// </summary>
        public static bool On { get { return Supported && Allowed && !Failed; } }

        // Start-up check: is this a CPU we have a PBO/power-limit mapping for, is the userspace
        // driver loadable, and what are the CPU's CURRENT power limits (the BIOS profile) - those
        // become the "stock" values the game profiles run from instead of firmware defaults.
        public static void Init(Action<string> log) {
            try {
                if (!RyzenCheck.IsAmd) return;
                // Only these two code names have a command and table mapping; any other CPU
                // returns before the driver is touched.
                if (RyzenCheck.CodeName == "GraniteRidge") { Family = Zen5; Gen = "Ryzen 9000"; HasCo = true; }
                else if (RyzenCheck.CodeName == "Matisse") { Family = Zen2; Gen = "Ryzen 3000"; HasCo = false; }
                else   { Status = "Ryzen tuning: not yet for " + (RyzenCheck.SeriesName.Length > 0 ? RyzenCheck.SeriesName : "this CPU") + " (waiting for testers' reports)."; return; }
                X3D = RyzenCheck.X3D;

                Assembly lhm = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(delegate (Assembly q) { return q.GetName().Name == "LibreHardwareMonitorLib"; });
                if (lhm == null) { Status = "Ryzen tuning: LibreHardwareMonitor isn't loaded."; return; }
                // Throws when the type is missing; the catch below turns that into a status
                // message.
                _ry = lhm.GetType("LibreHardwareMonitor.PawnIo.RyzenSmu", true);
                lock (HwLock) {
                    // The device is created while holding the PCI mutex, so its own start-up can't
                    // interleave with another reader.
                    using (IDisposable held = PciLock()) { if (held == null) { Status = "Ryzen tuning: the hardware lock was busy at start."; return; } _ryDev = Activator.CreateInstance(_ry); }
                }
                // The PawnIo field is found by its type name, whatever the field is called or
                // however visible it is.
                FieldInfo mf = _ry.GetFields(BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public).FirstOrDefault(delegate (FieldInfo q) { return q.FieldType.Name == "PawnIo"; });
                _ryIo = mf == null ? null : mf.GetValue(_ryDev);
                _exec = _ryIo == null ? null : _ryIo.GetType().GetMethod("Execute", new Type[] { typeof(string), typeof(long[]), typeof(int) });
                // Close is called on every early exit after the device exists, so the driver
                // handle is never left open.
                if (_exec == null) { Status = "Ryzen tuning: this PawnIO module can't send commands."; Close(); return; }

                float pp, td, ed;
                // A zero or negative limit is treated as a failed read, because it would make
                // every preset scale to nothing.
                if (!CpuPowerLimits(out pp, out td, out ed) || pp <= 0 || td <= 0 || ed <= 0) { Status = "Ryzen tuning: couldn't read the CPU's power limits."; Close(); return; }
                BootPpt = pp; BootTdc = td; BootEdc = ed;
                // Starting the applied values at the BIOS ones means Apply sees nothing touched
                // until a preset actually changes something.
                AppliedPpt = pp; AppliedTdc = td; AppliedEdc = ed;
                Supported = true;
                Status = "Ryzen tuning ready (" + Gen + (X3D ? " X3D" : "") + "): " + (HasCo ? "Curve Optimizer + power limits" : "power limits") + ". BIOS limits PPT " + pp.ToString("0") + " W, TDC " + td.ToString("0") + " A, EDC " + ed.ToString("0") + " A.";
                log(Status + (Allowed ? " Switched on in Settings (beta)." : " Off - switch on 'Ryzen tuning (beta)' in Settings to use it."));
            } catch (Exception x) {
                // Reflection wraps driver errors; unwrapping shows the real message in the status
                // text.
                Exception real = (x is TargetInvocationException && x.InnerException != null) ? x.InnerException : x;
                Status = "Ryzen tuning: start failed (" + real.Message + ").";
                Supported = false;
            }
        }

        // What a preset asks for: a Curve Optimizer offset and/or power limits. Offsets go
        // negative, one step lighter on X3D parts. Cool & Quiet takes the deeper offset and
        // also lowers the power limits for a cool/quiet CPU.
        public static void Plan(string preset, out int co, out float ppt, out float tdc, out float edc) {
            co = 0; ppt = BootPpt; tdc = BootTdc; edc = BootEdc;
            string p = (preset ?? string.Empty).ToLowerInvariant();
            // Unknown presets, "stock" and null all leave the BIOS values with no offset.
            if (p != "light-uv" && p != "boost" && p != "max-oc" && p != "sim" && p != "cool-uv") return;
            int boostCo = X3D ? -5 : -10;
            int maxCo   = X3D ? -10 : -15;
            // CPUs without Curve Optimizer keep co at 0, so only the limits can change there.
            if (HasCo) co = (p == "sim" || p == "cool-uv") ? maxCo : boostCo;
            if (p == "cool-uv") {
                // Scale from the BIOS limits (162/120/180 when the BIOS reports more than
                // 300/200/300), never going above the BIOS values.
                float refP = (BootPpt > 300 ? 162 : BootPpt), refT = (BootTdc > 200 ? 120 : BootTdc), refE = (BootEdc > 300 ? 180 : BootEdc);
                // Floors of 45 W, 35 A and 50 A keep small BIOS limits from going too low: a BIOS
                // PPT of 50 W gives max(45, 37.5) = 45 W.
                ppt = Math.Min(BootPpt, Math.Max(45, refP * 0.75f));
                tdc = Math.Min(BootTdc, Math.Max(35, refT * 0.80f));
                edc = Math.Min(BootEdc, Math.Max(50, refE * 0.80f));
            }
        }

        // A readable summary of what a preset would change.
        public static string Describe(string preset) {
            int co; float p, t, e; Plan(preset, out co, out p, out t, out e);
            List<string> bits = new List<string>();
            if (co != 0) bits.Add("Curve Optimizer " + co);
            // Only PPT is tested, because Plan lowers all three limits together or none of them.
            if (p < BootPpt - 0.5f) bits.Add("PPT " + p.ToString("0") + " W, TDC " + t.ToString("0") + " A, EDC " + e.ToString("0") + " A");
            return bits.Count > 0 ? string.Join(", ", bits.ToArray()) : "BIOS settings";
        }

        // Apply a preset through the PBO/PPT path. Returns false if nothing was (or could be) applied.
        public static bool Apply(string preset, Action<string> log, out bool touched) {
            touched = false;
            if (!Supported) return false;
            // Worked out before the Failed check, so callers still learn whether the CPU is off
            // its BIOS values.
            touched = (AppliedCo != 0 || AppliedPpt < BootPpt - 0.5f || AppliedTdc < BootTdc - 0.5f || AppliedEdc < BootEdc - 0.5f);
            if (Failed) return false;
            // When tuning is switched off or has failed, any request becomes a return to stock.
            string want = On ? (preset ?? "stock") : "stock";
            if (want == "stock" && !touched) return true;
            int co; float p, t, e; Plan(want, out co, out p, out t, out e);
            // Already at the target (to within half a unit): no SMU traffic, only the label is
            // updated.
            if (co == AppliedCo && Math.Abs(p - AppliedPpt) < 0.5f && Math.Abs(t - AppliedTdc) < 0.5f && Math.Abs(e - AppliedEdc) < 0.5f) { Applied = (want == "stock") ? string.Empty : want; return true; }

            string why;
            if (!WriteAndVerify(co, p, t, e, false, out why)) {
                // Something didn't take. Put the BIOS values straight back - a CPU only half
                // under tuning is exactly the thing we refuse to leave.
                Failed = true;
                string back;
                // force=true sends every command again, even ones the tracked state thinks are
                // already at BIOS values.
                bool restored = WriteAndVerify(0, BootPpt, BootTdc, BootEdc, true, out back);
                // The tracked state is reset to BIOS even if the restore failed, because the real
                // state is no longer known.
                Applied = string.Empty; AppliedCo = 0; AppliedPpt = BootPpt; AppliedTdc = BootTdc; AppliedEdc = BootEdc;
                // touched stays true only when the restore failed too, telling the caller the CPU
                // may still be altered.
                touched = !restored;
                log("Ryzen tuning: " + why + " - CPU put back to its BIOS settings" + (restored ? "" : " (that failed too: " + back + " - a restart resets it)") + ". Ryzen tuning is off until EveryRig™ restarts.");
                return false;
            }
            Applied = (want == "stock") ? string.Empty : want;
            AppliedCo = co; AppliedPpt = p; AppliedTdc = t; AppliedEdc = e;
            touched = (co != 0 || p < BootPpt - 0.5f || t < BootTdc - 0.5f || e < BootEdc - 0.5f);
            return true;
        }

        static bool WriteAndVerify(int co, float ppt, float tdc, float edc, bool force, out string why) {
            why = string.Empty;
            lock (HwLock) {
                using (IDisposable held = PciLock()) {
                    if (held == null) { why = "the hardware lock stayed busy"; return false; }
                    uint cmdP = (uint)(Family == Zen5 ? 0x56 : 0x53), cmdT = (uint)(Family == Zen5 ? 0x57 : 0x54), cmdE = (uint)(Family == Zen5 ? 0x58 : 0x55);
                    // Limits are only resent when one of them moved by half a unit or more, unless
                    // forced.
                    bool limits = force || Math.Abs(ppt - AppliedPpt) >= 0.5f || Math.Abs(tdc - AppliedTdc) >= 0.5f || Math.Abs(edc - AppliedEdc) >= 0.5f;
                    if (limits) {
                        // The SMU takes milliwatts and milliamps: 121.5 W goes out as 121500.
                        if (!Smu(cmdP, (uint)Math.Round(ppt * 1000f), out why) || !Smu(cmdT, (uint)Math.Round(tdc * 1000f), out why) || !Smu(cmdE, (uint)Math.Round(edc * 1000f), out why)) { why = "power limit command refused (" + why + ")"; return false; }
                    }
                    if (HasCo && (force || co != AppliedCo)) {
                        // Clamped to 0..-15; the 16-bit mask sends -15 as 0xFFF1, and the
                        // read-back is sign-extended through short to compare.
                        if (co > 0) co = 0; if (co < -15) co = -15;
                        if (!Smu(0x07, (uint)(co & 0xFFFF), out why)) { why = "Curve Optimizer command refused (" + why + ")"; return false; }
                        long[] rd;
                        if (!Args(0xD5, 0, out rd, out why)) { why = "Curve Optimizer read-back failed (" + why + ")"; return false; }
                        int got = (short)(rd[0] & 0xFFFF);
                        if (got != co) { why = "the Curve Optimizer check failed (read back as " + got + " instead of " + co + ")"; return false; }
                    }
                }
            }
            // Give the firmware a beat to copy the new limits into the power table, then read back.
            Thread.Sleep(120);
            float rp, rt, re;
            if (!CpuPowerLimits(out rp, out rt, out re)) { why = "power table read-back failed"; return false; }
            // The read-back allows 2 W or A of slack, since the table holds floats that the
            // firmware may round.
            if (Math.Abs(rp - ppt) > 2f || Math.Abs(rt - tdc) > 2f || Math.Abs(re - edc) > 2f) { why = "power limits read back as " + rp.ToString("0") + " W / " + rt.ToString("0") + " A / " + re.ToString("0") + " A instead of " + ppt.ToString("0") + " / " + tdc.ToString("0") + " / " + edc.ToString("0"); return false; }
            return true;
        }

        // An SMU mailbox command with an argument (one argument in args[0], answer back likewise).
        static bool Smu(uint id, uint arg, out string why) {
            long[] dummy; return Args(id, arg, out dummy, out why);
        }
        static bool Args(uint id, uint arg, out long[] ret, out string why) {
            ret = null; why = string.Empty;
            try {
                // The command id and its argument go in the first two slots of a seven-slot
                // buffer, and 6 is passed as the reply length.
                ret = _exec.Invoke(_ryIo, new object[] { "ioctl_send_smu_command", new long[] { id, arg, 0, 0, 0, 0, 0 }, 6 }) as long[];
            } catch (Exception x) { why = "0x" + id.ToString("X2") + ": " + (x is TargetInvocationException && x.InnerException != null ? x.InnerException : x).Message; return false; }
            if (ret == null || ret.Length < 1) { why = "0x" + id.ToString("X2") + ": no answer"; return false; }
            return true;
        }

        // Current power limits out of the CPU's own power table: PPT/TDC/EDC in watts/amps.
        static bool CpuPowerLimits(out float ppt, out float tdc, out float edc) {
            ppt = tdc = edc = 0;
            lock (HwLock) {
                using (IDisposable held = PciLock()) {
                    if (held == null) return false;
                    try {
                        object[] rd = new object[] { (uint)0, (uint)0 };
                        _ry.GetMethod("ResolvePmTable").Invoke(_ryDev, rd);
                        // A zero second output means no power table could be found, so the read is
                        // refused.
                        if ((uint)rd[1] == 0) return false;
                        _ry.GetMethod("UpdatePmTable").Invoke(_ryDev, new object[0]);
                        // A short wait so the refreshed table is in memory before it is read.
                        Thread.Sleep(30);
                        long[] t = _ry.GetMethod("ReadPmTable").Invoke(_ryDev, new object[] { 40 }) as long[];
                        if (t == null) return false;
                        // The table is longs holding two floats each: [2n] low, [2n+1] high.
                        float[] f = new float[t.Length * 2];
                        for (int i = 0; i < t.Length; i++) { byte[] b = BitConverter.GetBytes(t[i]); f[2 * i] = BitConverter.ToSingle(b, 0); f[2 * i + 1] = BitConverter.ToSingle(b, 4); }
                        // Float offsets for each family; the length checks keep a short table from
                        // throwing an index error.
                        if (Family == Zen5 && f.Length > 63) { ppt = f[2]; tdc = f[8]; edc = f[63]; }
                        else if (Family == Zen2 && f.Length > 8) { ppt = f[0]; tdc = f[2]; edc = f[8]; }
                    } catch { return false; }
                }
                // Falls through to false when the family had no mapping or the table was too
                // short.
                return ppt > 0;
            }
        }

        // LibreHardwareMonitor's PciAccess mutex, so our writes never collide with its readings.
        static IDisposable PciLock() {
            Mutex m = null;
            try {
                // The global name is shared with LibreHardwareMonitor's own PCI access, so holding
                // it keeps its readings out.
                m = new Mutex(false, "Global\\Access_PCI");
                bool got;
                // An abandoned mutex still passes ownership to us, so it counts as acquired.
                try { got = m.WaitOne(1000); } catch (AbandonedMutexException) { got = true; }
                // The caller must dispose the returned holder; null means the lock wasn't acquired
                // within one second.
                if (got) return new HeldMutex(m);
                m.Dispose();
                return null;
            } catch {
                if (m != null) m.Dispose();
                return null;
            }
        }

        sealed class HeldMutex : IDisposable {
            readonly Mutex m;
            public HeldMutex(Mutex m) { this.m = m; }
            public void Dispose() {
                // Release can throw if this thread doesn't own the mutex; the handle is disposed
                // either way.
                try { m.ReleaseMutex(); } catch { }
                m.Dispose();
            }
        }

        public static void Close() {
            // Errors while closing are swallowed, so the fields below are always cleared.
            try { lock (HwLock) { if (_ryDev != null) _ry.GetMethod("Close").Invoke(_ryDev, new object[0]); } } catch { }
            _ryDev = null; _ryIo = null; _exec = null;
        }
    }
}
