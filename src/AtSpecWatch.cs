using System;
using System.IO;
using System.Management;
using System.Web.Script.Serialization;

namespace BeastTuner
{
    // At-spec watchdog: remembers the last-seen hardware state (rated vs running RAM
    // memory clock, Resizable BAR) and tells you when a BIOS update or reset knocked
    // it back to defaults (XMP/EXPO off, ReBAR off), so you can switch it back on.
    public static class AtSpecWatch
    {
        private static string PathJson { get { return Path.Combine(Store.Dir, "hw-baseline.json"); } }

        // Call once at app start. Returns a message if something looks drifted off its
        // last-known-good state, else null. Silent unless a log callback is supplied.
        public static string CheckAndUpdate(Gpu gpu, Action<string> log)
        {
            Snap now = Now(gpu);
            // Nothing is compared or saved when memory could not be queried or reported no running
            // clock, so a failed query never overwrites the stored baseline.
            if (now == null || now.RamRun <= 0) return null;

            Snap old = Load();
            string warn = null;
            if (old != null)
            {
                // A drop is flagged only when the old snapshot ran within 90% of its rating and
                // the new one runs below 90%, e.g. rated 6000: 5800 then 4800 warns, 4800 then
                // 4800 stays silent. A Resizable BAR loss is added to it, as both can go at once.
                bool wasAtRated    = old.RamRated > 0 && old.RamRun >= old.RamRated * 0.9;
                bool nowBelowRated = now.RamRated > 0 && now.RamRun < now.RamRated * 0.9;
                if (wasAtRated && nowBelowRated)
                    warn = "Your RAM is now running at " + now.RamRun + " MHz but was at " + old.RamRun +
                           " MHz. A BIOS update or reset may have switched XMP / EXPO off - turn it back " +
                           "on in the BIOS to get your speed back.";
                if (old.ReBar == 1 && now.ReBar == 2)
                    warn = (warn != null ? warn + " " : "") + "Resizable BAR was on but is now off - a BIOS update or reset may have turned " +
                           "it (or 'Above 4G Decoding') off. Switch it back on in the BIOS.";
            }

            // The current state is always saved, so a warning appears once per drift and the next
            // start compares against the drifted state.
            Save(now);
            // A throwing log callback must not stop the warning from being returned.
            if (warn != null && log != null) { try { log("At-spec watchdog: " + warn); } catch { } }
            return warn;
        }

        private static Snap Now(Gpu gpu)
        {
            Snap s = new Snap();
            try
            {
                // NOTE: the running clock may be reported at half the rated figure (DDR5 in MHz
                // rather than MT/s), so it is normalised below before comparing.
                using (var mos = new ManagementObjectSearcher("SELECT Speed, ConfiguredClockSpeed FROM Win32_PhysicalMemory"))
                using (var found = mos.Get())
                    foreach (ManagementObject mo in found)
                    {
                        int rated = I(mo["Speed"]), run = I(mo["ConfiguredClockSpeed"]);
                        if (rated > s.RamRated) s.RamRated = rated;
                        // The slowest nonzero running clock across modules is kept, so one slow
                        // stick is enough to count as a drop.
                        if (run > 0 && (s.RamRun == 0 || run < s.RamRun)) s.RamRun = run;
                    }
            }
            catch { }
            // Within 3% of half the rating counts as halved, e.g. rated 6000 with 3000 reported
            // becomes 6000; a genuinely slow clock like 4800 is left alone.
            if (s.RamRated > 0 && s.RamRun > 0 && Math.Abs(s.RamRun * 2 - s.RamRated) <= s.RamRated * 0.03)
                s.RamRun *= 2; // DDR5 reported in MHz -> express in MT/s like the rated figure
            // Without a GPU ReBar is 0, which never matches the 1-then-2 check, so no ReBar
            // warning can fire.
            s.ReBar = gpu != null ? gpu.ReBar : 0;
            return s;
        }

        private static int I(object o) { try { return Convert.ToInt32(o); } catch { return 0; } }

        private static Snap Load()
        {
            try { if (File.Exists(PathJson)) return new JavaScriptSerializer().Deserialize<Snap>(File.ReadAllText(PathJson)); }
            catch { }
            return null;
        }

        private static void Save(Snap s)
        {
            try { File.WriteAllText(PathJson, new JavaScriptSerializer().Serialize(s)); } catch { }
        }

        /// <summary>
        /// ReBar values used here: 1 counts as on, 2 as off, 0 as unknown.
        /// </summary>
        public class Snap { public int RamRun, RamRated; public int ReBar; }
    }
}
