/*
 * Collects a read-only profile of an AMD processor and writes it to a text report. Run first
 * queries WMI for the CPU, board and BIOS, and returns at once if the CPU maker is not AMD.
 * Otherwise it maps the CPUID family and model to a generation with Identify. If
 * LibreHardwareMonitorLib is already loaded, it reaches that library's RyzenSmu type through
 * reflection to read the SMU version and the power table, and RyzenTable.Limits turns the table
 * into a limits line. The outcome is kept in the public static fields, so callers should read
 * IsAmd, X3D, Level, CodeName, SeriesName and Verdict only after Run has returned.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;

namespace BeastTuner
{
    // Asks an AMD Ryzen what it is: query-only. Changes nothing.
    //
    // Besides the obvious tests (are the PawnIO driver / LibreHardwareMonitor there, does the SMU answer,
    // which generation is the CPU?) it prints the SMU's firmware "power table" - the raw set of live numbers
    // the SMU maintains. Chips whose table comes back empty are reported as such.
    public static class RyzenCheck
    {
        /// <summary>
        /// Set from the WMI Manufacturer string; if it is false after the query, Run ends without
        /// writing a report or changing the other fields.
        /// </summary>
        public static bool IsAmd;
        /// <summary>
        /// True when the CPU name contains "X3D", compared case-insensitively.
        /// </summary>
        public static bool X3D;
        public static int  Level;    // 0 = tuning available, 1 = not available (yet)
        public static string CodeName   = string.Empty;   // LibreHardwareMonitor RyzenSmu.GetCodeName() value, eg "GraniteRidge"
        public static string SeriesName = string.Empty;   // generation name, eg "Ryzen 9000"
        /// <summary>
        /// One-sentence result shown to the user; on an unexpected exception it holds the failure
        /// message instead.
        /// </summary>
        public static string Verdict    = string.Empty;

        /// <summary>
        /// Rebuilt from Store.LogDir on every read, so a changed log folder is picked up without
        /// restarting.
        /// </summary>
        public static string ReportPath { get { return Path.Combine(Store.LogDir, "ryzen-check.txt"); } }

        /// <summary>
        /// Indexed directly by the number that GetCodeName returns, so entries must stay in that
        /// numeric order; a new name belongs at the end, because inserting one shifts every later
        /// index.
        /// </summary>
        private static readonly string[] CodeNames =
        {
            "Colfax", "Renoir", "Picasso", "Matisse", "Threadripper", "CastlePeak",
            "RavenRidge", "RavenRidge2", "SummitRidge", "PinnacleRidge", "Rembrandt",
            "Vermeer", "Vangogh", "Cezanne", "Milan", "Dali", "Raphael", "GraniteRidge",
            "Naples", "FireFlight", "Rome", "Chagall", "Lucienne", "Phoenix", "Phoenix2",
            "Mendocino", "Genoa", "StormPeak", "DragonRange", "Mero", "HawkPoint", "StrixPoint",
            "StrixHalo", "KrackanPoint", "KrackanPoint2", "Turin", "TurinD", "Bergamo",
        };

        /// <summary>
        /// Has the same shape as the Func used in Identify, so that long run of checks can call it
        /// as a short delegate named f.
        /// </summary>
        private static Gen Make(string model, string series, string tag, int support)
        {
            return new Gen { Model = model, Series = series, Arch = tag, Support = support };
        }

        /// <summary>
        /// One row of the generation table. Its Support value decides which verdict branch Run
        /// takes, and decoding of power limits happens only when Support is 2 or higher.
        /// </summary>
        private class Gen
        {
            public string Model;    // model family, eg "Raphael"
            public string Series;   // series, eg "Ryzen 7000"
            public string Arch;     // architecture tag
            public int    Support;  // 0 none, 1 laptop/APU (later), 2 power limits only, 3 Curve Optimizer + power limits
        }

        // generations, keyed by CPUID family / model as reported in the processor description.
        private static Gen Identify(int family, int model, string name)
        {
            bool x3d = name.IndexOf("X3D", StringComparison.OrdinalIgnoreCase) >= 0;
            // The delegate only makes each branch below shorter to write; it behaves exactly like
            // calling Make.
            var f = new Func<string, string, string, int, Gen>(Make);

            // Family and model arrive as the decimal numbers parsed in Run, so a description
            // reading "Family 25 Model 97" becomes 0x19 and 0x61 and lands on the Raphael row.
            if (family == 0x17) // Zen (Summit Ridge), Zen+ (Pinnacle Ridge), Zen 2, and their APUs
            {
                if (model == 0x01) return f("Summit Ridge", "Ryzen 1000", "Zen", 0);
                if (model == 0x08) return f("Pinnacle Ridge", "Ryzen 2000", "Zen+", 0);
                if (model == 0x11 || model == 0x18) return f("Raven Ridge / Picasso", "Ryzen 2000G / 3000G APU", "Zen / Zen+", 0);
                if (model == 0x31) return f("Castle Peak", "Threadripper 3000", "Zen 2", 0);
                if (model == 0x60 || model == 0x68) return f("Renoir / Lucienne", "Ryzen 4000 / 5000 APU or laptop", "Zen 2", 1);
                if (model == 0x71) return f("Matisse", "Ryzen 3000", "Zen 2", 2);
                if (model == 0x90) return f("Van Gogh", "Steam Deck APU", "Zen 2", 0);
                // Each family has a fallback that shows the unmatched model in hex and sets
                // Support to 0, so an unknown chip is never offered tuning.
                return f("unknown Zen / Zen 2 (model 0x" + model.ToString("X") + ")", "?", "Zen / Zen 2", 0);
            }
            if (family == 0x19) // Zen 3, Zen 4
            {
                if (model == 0x21) return f("Vermeer", "Ryzen 5000" + (x3d ? " X3D" : ""), "Zen 3", 3);
                if (model == 0x50) return f("Cezanne", "Ryzen 5000G APU / laptop", "Zen 3", 3);
                if (model == 0x40 || model == 0x44) return f("Rembrandt", "Ryzen 6000 laptop", "Zen 3+", 1);
                if (model == 0x61) return f("Raphael", "Ryzen 7000" + (x3d ? " X3D" : ""), "Zen 4", 3);
                if (model == 0x74 || model == 0x75 || model == 0x78 || model == 0x7C)
                    return f("Phoenix / Hawk Point", "Ryzen 8000G APU / 7040-8040 laptop", "Zen 4", 1);
                if (model == 0x08 || model == 0x18) return f("Chagall / Storm Peak", "Threadripper 5000 / 7000", "Zen 3 / Zen 4", 0);
                return f("unknown Zen 3 / Zen 4 (model 0x" + model.ToString("X") + ")", "?", "Zen 3 / Zen 4", 0);
            }
            if (family == 0x1A) // Zen 5
            {
                if (model == 0x44) return f("Granite Ridge", "Ryzen 9000" + (x3d ? " X3D" : ""), "Zen 5", 3);
                if (model == 0x20 || model == 0x24) return f("Strix Point", "Ryzen AI 300 laptop", "Zen 5", 1);
                if (model == 0x70) return f("Strix Halo", "Ryzen AI Max laptop / mini PC", "Zen 5", 1);
                return f("unknown Zen 5 (model 0x" + model.ToString("X") + ")", "?", "Zen 5", 0);
            }
            // Also reached when the description could not be parsed, since Run then passes family
            // 0.
            return f("not a Ryzen (family 0x" + family.ToString("X") + ")", "?", "?", 0);
        }

        /// <summary>
        /// All output goes into the StringBuilder r first; the report file is written only at the
        /// end, or by the outer catch with whatever had been gathered before the error.
        /// </summary>
        public static void Run(Action<string> log)
        {
            var r = new StringBuilder();

            try
            {
                string name = string.Empty, vendor = string.Empty, desc = string.Empty;
                string board = string.Empty, bios = string.Empty, biosDate = string.Empty;
                var cores = 0;
                var threads = 0;

                // Every WMI failure is caught here and logged into the report. Any fields not yet
                // read keep their empty or zero defaults, and the check goes on.
                try
                {
                    using (var cpu = new ManagementObjectSearcher("SELECT Name, Manufacturer, Description, NumberOfCores, NumberOfLogicalProcessors FROM Win32_Processor"))
                    {
                        foreach (ManagementObject p in cpu.Get())
                        {
                            // Collapses runs of whitespace, because WMI processor names can
                            // contain padding spaces.
                            name   = Regex.Replace(Convert.ToString(p["Name"]) ?? string.Empty, @"\s+", " ").Trim();
                            IsAmd  = (Convert.ToString(p["Manufacturer"]) ?? string.Empty).IndexOf("AMD", StringComparison.OrdinalIgnoreCase) >= 0;
                            desc   = Convert.ToString(p["Description"]) ?? string.Empty;
                            cores  = Convert.ToInt32(p["NumberOfCores"]);
                            threads = Convert.ToInt32(p["NumberOfLogicalProcessors"]);
                            // Only the first processor instance is used; on a multi-socket machine
                            // the later ones are ignored.
                            break;
                        }
                    }
                    using (var bb = new ManagementObjectSearcher("SELECT Manufacturer, Product FROM Win32_BaseBoard"))
                    {
                        foreach (ManagementObject b2 in bb.Get())
                        {
                            // Joins maker and product with a space; Trim removes the extra space
                            // when either one is empty.
                            board = (Convert.ToString(b2["Manufacturer"]) + " " + Convert.ToString(b2["Product"])).Trim();
                            break;
                        }
                    }
                    using (var bi = new ManagementObjectSearcher("SELECT SMBIOSBIOSVersion, ReleaseDate FROM Win32_BIOS"))
                    {
                        foreach (ManagementObject b3 in bi.Get())
                        {
                            bios = Convert.ToString(b3["SMBIOSBIOSVersion"]) ?? string.Empty;
                            var d = Convert.ToString(b3["ReleaseDate"]) ?? string.Empty;    // yyyyMMddhhmmss.ffffff+mmm
                            // The first eight characters are year, month and day, and are
                            // rewritten as yyyy-MM-dd. Shorter strings leave biosDate empty, which
                            // hides the date in the report.
                            if (d.Length >= 8)
                            {
                                biosDate = d.Substring(0, 4) + "-" + d.Substring(4, 2) + "-" + d.Substring(6, 2);
                            }
                            break;
                        }
                    }
                }
                catch (Exception qe)
                {
                    r.AppendLine("Windows hardware query failed: " + qe.Message);
                }

                // A silent return inside the try: no report is written, and Verdict and Level keep
                // the values they had before.
                if (!IsAmd)
                {
                    return; // not AMD -> silent. No verdict, no report.
                }

                // Matches descriptions such as "AMD64 Family 25 Model 97 Stepping 2". If there is
                // no match, family, model and stepping all become 0.
                var model = Regex.Match(desc, @"Family\s+(\d+)\s+Model\s+(\d+)\s+Stepping\s+(\d+)", RegexOptions.IgnoreCase);
                // int.Parse reads the groups as decimal; the report shows them in hex, so 25
                // appears as 0x19.
                int family = model.Success ? int.Parse(model.Groups[1].Value) : 0;
                int mdl    = model.Success ? int.Parse(model.Groups[2].Value) : 0;
                int step   = model.Success ? int.Parse(model.Groups[3].Value) : 0;

                var gen = Identify(family, mdl, name);
                var isX3d = name.IndexOf("X3D", StringComparison.OrdinalIgnoreCase) >= 0;
                X3D = isX3d;
                SeriesName = gen.Series;

                // Assembly version from the running assembly, plus local time, so each report says
                // when and by which build it was made.
                r.AppendLine("EveryRig™ Ryzen check  -  " + DateTime.Now.ToString("yyyy-MM-dd HH:mm") + "  -  version " + typeof(RyzenCheck).Assembly.GetName().Version);
                r.AppendLine("This check only READS information. It changed nothing on this PC. (Ryzen tuning itself, when switched on, is logged in events.log.)");
                r.AppendLine();
                r.AppendLine("CPU:          " + name + "  (" + cores + " cores / " + threads + " threads)");
                r.AppendLine("CPUID:        family 0x" + family.ToString("X") + " model 0x" + mdl.ToString("X") + " stepping " + step + "  (" + desc.Trim() + ")");
                r.AppendLine("Generation:   " + gen.Series + " - " + gen.Model + " (" + gen.Arch + ")" + (isX3d ? "  [X3D: gentler limits will apply]" : ""));
                r.AppendLine("Motherboard:  " + board);
                r.AppendLine("BIOS:         " + bios + (biosDate.Length > 0 ? " (" + biosDate + ")" : ""));

                string winVer = string.Empty;
                try
                {
                    using (var ck = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
                    {
                        if (ck != null)
                        {
                            int build;
                            // If TryParse fails, build is 0 and the label becomes "Windows 10". If
                            // the registry key cannot be opened at all, winVer stays empty and
                            // Environment.OSVersion is printed instead.
                            int.TryParse(Convert.ToString(ck.GetValue("CurrentBuild")), out build);
                            winVer = (build >= 22000 ? "Windows 11" : "Windows 10") + " " +
                                     Convert.ToString(ck.GetValue("DisplayVersion")) + " (build " + build + "." +
                                     Convert.ToString(ck.GetValue("UBR")) + ")";
                        }
                    }
                }
                catch { }
                r.AppendLine("Windows:      " + (winVer.Length > 0 ? winVer : Environment.OSVersion.VersionString));
                r.AppendLine();

                // Counts the driver as present if either the driver file or the program folder
                // exists; finding it does not prove the driver is loaded.
                bool pawnIo = File.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "drivers", "PawnIO.sys"))
                              || Directory.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "PawnIO"));
                r.AppendLine("PawnIO driver installed: " + (pawnIo ? "yes" : "NOT FOUND"));

                // Only looks among assemblies already loaded in this AppDomain and never loads the
                // library itself, so "NO" can mean it simply hasn't been loaded yet.
                Assembly lhm = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == "LibreHardwareMonitorLib");
                r.AppendLine("LibreHardwareMonitor loaded: " + (lhm != null ? "yes (" + lhm.GetName().Version + ")" : "NO"));

                bool smuOk = false;
                long codeIndex = -1;
                uint smuVer = 0, pmVer = 0, pmAddr = 0;
                float[] table = null;
                string smuErr = string.Empty;
                if (lhm != null)
                {
                    object ry = null;
                    try
                    {
                        // Reflection keeps this file free of any compile-time reference to the
                        // library. The true argument makes a missing type throw, and the catch
                        // below then reports that error.
                        Type t = lhm.GetType("LibreHardwareMonitor.PawnIo.RyzenSmu", true);
                        ry = Activator.CreateInstance(t);
                        Func<string, object[], object> call = (n, a) => t.GetMethod(n).Invoke(ry, a);
                        codeIndex = Convert.ToInt64(call("GetCodeName", new object[0]));
                        smuVer = Convert.ToUInt32(call("GetSmuVersion", new object[0]));
                        // Invoke copies by-ref and out results back into the argument array, which
                        // is why version and address are read from pmArgs afterwards.
                        var pmArgs = new object[] { (uint)0, (uint)0 };
                        call("ResolvePmTable", pmArgs);
                        pmVer = (uint)pmArgs[0];
                        pmAddr = (uint)pmArgs[1];
                        // An address of 0 means no table was found, so nothing is read and table
                        // stays null.
                        if (pmAddr != 0)
                        {
                            call("UpdatePmTable", new object[0]);
                            // Waits 50 ms between asking for a table refresh and reading it.
                            System.Threading.Thread.Sleep(50);
                            // The "as" cast yields null if the method returns anything other than
                            // long[], and that case is treated like no table.
                            var vals = call("ReadPmTable", new object[] { 48 }) as long[];
                            if (vals != null)
                            {
                                // Each 64-bit cell is split into two floats: its LOW dword at 2i and its
                                // HIGH dword at 2i+1.
                                table = new float[vals.Length * 2];
                                for (int i = 0; i < vals.Length; i++)
                                {
                                    var bytes = BitConverter.GetBytes(vals[i]);
                                    table[2 * i] = BitConverter.ToSingle(bytes, 0);
                                    table[2 * i + 1] = BitConverter.ToSingle(bytes, 4);
                                }
                            }
                        }
                        // Reachability depends only on a non-zero SMU version; a failed or empty
                        // table read does not change it.
                        smuOk = smuVer != 0;
                    }
                    catch (Exception e2)
                    {
                        // Methods called through Invoke have their exceptions wrapped in
                        // TargetInvocationException, so the inner one is used for a readable
                        // message.
                        var inner = e2 is TargetInvocationException && e2.InnerException != null ? e2.InnerException : e2;
                        smuErr = inner.GetType().Name + ": " + inner.Message;
                    }
                    finally
                    {
                        // Always attempts Close, even after a failure. Its own errors are
                        // swallowed so they can't replace the error already recorded.
                        try { if (ry != null) ry.GetType().GetMethod("Close").Invoke(ry, new object[0]); } catch { }
                    }
                }

                r.AppendLine("SMU reachable: " + (smuOk ? "yes" : "no" + (smuErr.Length > 0 ? " (" + smuErr + ")" : "")));
                // Indexes that are negative or past the end of the array leave CodeName empty; the
                // report line below then shows "?" along with the raw id.
                if (codeIndex >= 0 && codeIndex < CodeNames.Length) CodeName = CodeNames[codeIndex];
                if (codeIndex >= 0) r.AppendLine("SMU code name: " + (codeIndex < CodeNames.Length ? CodeNames[codeIndex] : "?") + " (id " + codeIndex + ")");
                if (smuVer != 0)
                {
                    // Prints bits 16-23, 8-15 and 0-7 as major.minor.patch, so 0x00564E00 would
                    // appear as 86.78.0.
                    r.AppendLine("SMU firmware: " + ((smuVer >> 16) & 0xFF) + "." + ((smuVer >> 8) & 0xFF) + "." + (smuVer & 0xFF) + "  (0x" + smuVer.ToString("X8") + ")");
                }
                if (pmAddr != 0)
                {
                    r.AppendLine("Power table: version 0x" + pmVer.ToString("X") + ", address 0x" + pmAddr.ToString("X"));
                }

                // Power limits and PBO state are decoded for the generations that support tuning.
                bool pbo = false;
                // The length check guarantees that the fallback layout in Limits, which reads
                // indexes 0 through 5, stays inside the array.
                if (table != null && table.Length >= 8 && gen.Support >= 2)
                {
                    string line;
                    bool pboNow;
                    // Runs before the all-zero check, so a zero table still produces a limits
                    // line, with pbo false and no stock match.
                    RyzenTable.Limits(codeIndex >= 0 && codeIndex < CodeNames.Length ? CodeNames[codeIndex] : string.Empty, pmVer, table, out line, out pboNow);
                    r.AppendLine(line);
                    pbo = pboNow;
                }
                if (table != null)
                {
                    // A table that is all zeros counts as a valid answer, not an error.
                    if (table.All(v => v == 0f))
                    {
                        r.AppendLine("Power table: empty (normal on Ryzen 1000 / 2000 - the SMU itself answered fine).");
                        table = null;    // don't print a row of zeros
                    }
                }
                if (table != null)
                {
                    // With 48 cells returned, the table holds 96 floats and is printed as 12 rows
                    // of 8.
                    r.Append("Power table, first " + table.Length + " values:");
                    for (int i = 0; i < table.Length; i++)
                    {
                        // Starts a new row every 8 values, labelled by the index of its first
                        // value, such as "[  8]".
                        if (i % 8 == 0) r.AppendLine().Append("  [" + i.ToString().PadLeft(3) + "]");
                        // Invariant culture keeps the decimal point a dot on every locale. Each
                        // value is right-aligned in 9 characters with up to 3 decimals, so 1.23456
                        // prints as "    1.235".
                        r.Append(string.Format(CultureInfo.InvariantCulture, " {0,9:0.###}", table[i]));
                    }
                    r.AppendLine();
                }
                r.AppendLine();

                string verdict;
                if (gen.Support == 3)
                {
                    // An unreachable SMU leads to two different messages, depending on whether the
                    // PawnIO files were found. Only the GraniteRidge code name is told that the
                    // opt-in setting is available.
                    verdict = !smuOk
                        ? "This CPU supports Curve Optimizer, but EveryRig™ couldn't reach it yet - " + (pawnIo ? "send this report so we can fix it." : "install the free PawnIO driver (re-run the EveryRig™ setup and tick PawnIO).")
                        : CodeName == "GraniteRidge"
                            ? "Ryzen tuning supported (Curve Optimizer + power limits) - opt in with Settings > Ryzen tuning (beta)."
                            : "Ready for Ryzen tuning (Curve Optimizer + power limits) - this generation is switched on once testers' reports confirm it.";
                    // The PBO hint is added only when the SMU answered, because pbo can only be
                    // true if a table was read.
                    if (smuOk) verdict += pbo ? " PBO looks enabled in the BIOS." : " Tip: set PBO to 'Enabled' in the BIOS for the biggest gains.";
                    // Level 0 needs both a tunable generation and a reachable SMU; every other
                    // path sets it to 1.
                    Level = smuOk ? 0 : 1;
                }
                else if (gen.Support == 2)
                {
                    verdict = smuOk
                        ? "Ryzen 3000: power-limit tuning supported (this CPU has no Curve Optimizer) - opt in with Settings > Ryzen tuning (beta)."
                        : "Ryzen 3000: power-limit tuning supported, but PawnIO / SMU isn't reachable yet.";
                    Level = smuOk ? 0 : 1;
                }
                else if (gen.Support == 1)
                {
                    // Uses the generation's series text, so unknown models show "?".
                    verdict = gen.Series + ": laptop / APU tuning is planned for later.";
                    Level = 1;
                }
                else
                {
                    // Covers Support 0, which includes unknown models and CPUs that are not Ryzen.
                    verdict = gen.Series + " (" + gen.Arch + "): CPU tuning isn't possible on this chip - it stays at stock. GPU tuning and everything else work.";
                    Level = 1;
                }

                // The public fields are set only after the whole report is built, so a throw
                // earlier leaves them to the catch below.
                Verdict = verdict;
                r.AppendLine("RESULT: " + verdict);
                r.AppendLine();
                r.AppendLine("Thank you! To send this: EveryRig™ > Settings > Report a problem (it attaches this file).");

                // Creates the log folder if needed, because WriteAllText won't create missing
                // directories.
                Directory.CreateDirectory(Store.LogDir);
                File.WriteAllText(ReportPath, r.ToString());
                log("Ryzen check: " + verdict + " Details: " + ReportPath);
            }
            catch (Exception e)
            {
                // Any unexpected exception still leaves a Verdict and a Level of 1, so callers
                // never see a half-set state.
                Verdict = "Ryzen check failed: " + e.Message;
                Level = 1;
                // Best effort: writes the partial report plus the full exception text, and ignores
                // any failure to log or write.
                try { log(Verdict); File.WriteAllText(ReportPath, r + Environment.NewLine + "CHECK FAILED: " + e); } catch { }
            }
        }
    }

    // ---------------------------------------------------------------------------------------------
    // The SMU's power table, decoded into the power, current and thermal limits.
    public static class RyzenTable
    {
        /// <summary>
        /// Chooses a table layout from the code name or the table version, then reads fixed offsets
        /// for each limit and its current value. It returns one summary line and reports PBO as
        /// enabled when the package power limit is above 300 W.
        /// </summary>
        public static void Limits(string codeName, uint pmVer, float[] pm, out string line, out bool pbo)
        {
            // Also treats the table as the Zen 5 layout when the top 16 bits of the table version
            // equal 0x62, even without a GraniteRidge code name.
            bool zen5 = string.Equals(codeName, "GraniteRidge", StringComparison.OrdinalIgnoreCase)
                        || (pmVer >> 16) == 0x62;

            float pptNow;
            float tdc;
            float thmLimited;
            float ppt;
            float tdcNow;
            float thmNow;
            float edc = -1;
            string basis;

            // The Zen 5 layout reads EDC from index 63, so a table of 63 floats or fewer falls
            // through to the default layout.
            if (zen5 && pm.Length > 63)
            {
                ppt = pm[2]; pptNow = pm[3];
                tdc = pm[8]; tdcNow = pm[9];
                thmLimited = pm[10]; thmNow = pm[11];
                edc = pm[63];
                basis = "Ryzen 9000 table layout";
            }
            else if (string.Equals(codeName, "Matisse", StringComparison.OrdinalIgnoreCase) && pm.Length > 8)
            {
                ppt = pm[0]; pptNow = pm[1];
                tdc = pm[2]; tdcNow = pm[3];
                thmLimited = pm[4]; thmNow = pm[5];
                edc = pm[8];
                basis = "Ryzen 3000 table layout";
            }
            else
            {
                // Default offsets are the same as the Matisse layout, but without EDC, which is
                // why edc stays -1 and is left out of the line.
                ppt = pm[0]; pptNow = pm[1];
                tdc = pm[2]; tdcNow = pm[3];
                thmLimited = pm[4]; thmNow = pm[5];
                basis = "likely - this generation's layout isn't confirmed yet";
            }

            // A single threshold: any PPT above 300 W counts as raised limits. Between the stock
            // values and 300 W, the line adds no PBO note.
            pbo = ppt > 300f;
            // PPT counts as stock when it lies within 0.6 W of one of these four values; for
            // example, 141.5 matches 142.
            bool stock = new[] {88f, 142f, 162f, 230f}.Any(v => Math.Abs(v - ppt) < 0.6f);

            // ToString("0") rounds to whole numbers using the current culture. The stock note
            // appears only when PBO is not detected.
            line = "Power limits (" + basis + "): PPT " + ppt.ToString("0") + " W (now " + pptNow.ToString("0") + "), TDC " + tdc.ToString("0") + " A (now " + tdcNow.ToString("0") + ")" +
                   (edc > 0 ? ", EDC " + edc.ToString("0") + " A" : "") + ", thermal " + thmLimited.ToString("0") + " C (now " + thmNow.ToString("0") + ")" +
                   (pbo ? " - PBO limits raised in the BIOS." : (stock ? " - AMD's stock limits (PBO not enabled)." : ""));
        }
    }
}
