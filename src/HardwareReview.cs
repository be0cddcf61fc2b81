/*
 * Builds a plain-text review of the detected CPU and GPU and of how many profiles and non-stock
 * stages the config holds. ConfirmImport embeds that review in a Yes/No warning before an import,
 * while MarkReviewed stores the GPU fingerprint on the engine state and completes a pending
 * hardware review. Summary and ConfirmImport only read.
 */
using System;
using System.Linq;
using System.Management;
using System.Text;
using System.Windows.Forms;

namespace BeastTuner
{
    internal static class HardwareReview
    {
        // Human-readable review of profiles and the detected hardware. It deliberately does not claim the
        // imported profile was made for this hardware; the user must make that decision.
        public static string Summary(Engine engine, AppConfig config)
        {
            HwInfo info = null;
            string scanError = string.Empty;
            // A scan failure is caught so the review still renders; only the exception's type name
            // reaches the text, and a null engine passes a null GPU to the scan.
            try { info = HardwareScan.Scan(engine != null ? engine.Gpu : null); }
            catch (Exception ex) { scanError = "Hardware scan could not complete: " + ex.GetType().Name + ".\n"; }
            StringBuilder text = new StringBuilder();
            text.AppendLine("PROFILE / HARDWARE REVIEW");
            text.AppendLine();
            // scanError is empty when the scan returned null without throwing, so the generic
            // fallback line is shown instead.
            if (info == null) text.AppendLine(scanError.Length > 0 ? scanError : "Hardware details are unavailable.");
            else
            {
                text.AppendLine("Detected CPU: " + (info.CpuName.Length > 0 ? info.CpuName : "not identified"));
                text.AppendLine("CPU control support: " + info.CpuTuningText);
                text.AppendLine("Detected GPU: " + (info.GpuName.Length > 0 ? info.GpuName : "not identified"));
                text.AppendLine("GPU control support: " + info.GpuTuningText);
                text.AppendLine();
            }
            if (config != null)
            {
                // The Desktop profile and null entries are left out, so Desktop, two game profiles
                // and a null entry give 2.
                int profiles = config.Profiles != null ? config.Profiles.Count(delegate(Profile p) { return p != null && p != config.Desktop; }) : 0;
                int nonStock = config.Stages == null ? 0 : config.Stages.Count(delegate(StagePreset s)
                {
                    // A stage counts when any offset is nonzero, a positive clock cap is set, or a
                    // CPU preset is named, so a stage with only a CPU preset still counts here.
                    return s != null && (s.CoreOffsetMHz != 0 || s.MemOffsetMHz != 0 || s.MaxClockMHz > 0 || s.VoltOffsetMv != 0 || !String.IsNullOrWhiteSpace(s.CpuPreset));
                });
                text.AppendLine("Profiles: " + profiles + "  |  stages with GPU settings: " + nonStock);
            }
            text.AppendLine();
            text.AppendLine("Before using imported or newly migrated profiles, confirm that each non-stock stage is appropriate for this exact GPU and that cooling and power limits are suitable.");
            text.AppendLine("EveryRig does not automatically rewrite imported values based on the hardware scan. This review makes no hardware changes.");
            return text.ToString();
        }

        public static bool ConfirmImport(IWin32Window owner, Engine engine, AppConfig config)
        {
            string prompt = "Profiles can contain GPU offsets, power limits, fan settings and CPU presets created for different hardware.\nThe source PC cannot be verified from an imported file. Review non-stock stages before running games.\n\n" + Summary(engine, config) + "\nImport and replace the current profiles?";
            // Button2 makes No the default, so pressing Enter declines; only an explicit Yes
            // returns true.
            return MessageBox.Show(owner, prompt, "EveryRig™ - Review imported profiles", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) == DialogResult.Yes;
        }

        /// <summary>Mark the fresh-install GPU as reviewed after the dashboard is ready. Imports never set this flag.</summary>
        public static void MarkReviewed(Engine engine)
        {
            // Does nothing unless the engine has state with a review still pending.
            if (engine == null || engine.State == null || !engine.State.HardwareReviewPending) return;
            string fingerprint = HardwareScan.Fingerprint(engine.Gpu);
            // An empty fingerprint keeps the stored one, yet the review is still completed below.
            if (fingerprint.Length > 0) engine.State.HardwareFingerprint = fingerprint;
            engine.CompleteHardwareReview();
        }
    }
}
