using System;
using System.Windows.Forms;

namespace BeastTuner
{
    public class SupportInfo
    {
        public string Level;    // "Fully supported", "Limited" or "Not supported"
        public string Text;     // the level and one bullet per part, "\n" line ends
    }

    // How much of EveryRig™ works on a PC: the graphics card and the CPU are what it tunes.
    public static class Support
    {
        public static SupportInfo Check(HwInfo hw)
        {
            bool cpu = hw.CpuTunable || (hw.CpuVendor == "AMD" && RyzenTune.Supported);
            string level = hw.GpuTuning && cpu ? "Fully supported" : hw.GpuTuning || cpu ? "Limited" : "Not supported";
            return new SupportInfo
            {
                Level = level,
                Text = "EveryRig™ on this PC: " + level + "\n"
                    + "• Graphics card (" + hw.GpuName + "): " + hw.GpuTuningText + "\n"
                    + "• Processor (" + hw.CpuName + "): " + hw.CpuTuningText + "\n"
                    + "• Power plans, priorities, background apps, RAM and monitoring work on every PC."
            };
        }

        // The installer's "Check my hardware": nothing runs yet, so the graphics card is probed here.
        public static void CheckFromSetup(Form owner)
        {
            HwInfo hw;
            Cursor.Current = Cursors.WaitCursor;
            Gpu gpu = Gpu.Detect(delegate (string msg) { });
            try { hw = HardwareScan.Scan(gpu); }
            finally { gpu.Shutdown(); Cursor.Current = Cursors.Default; }
            SupportInfo s = Check(hw);
            MessageBox.Show(owner, s.Text, "EveryRig™ - " + s.Level, MessageBoxButtons.OK,
                s.Level == "Fully supported" ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
        }

        // Before the store opens: on a PC EveryRig™ can't fully tune, the buyer says yes knowing that.
        public static bool ConfirmBuy(IWin32Window owner, Engine engine)
        {
            Cursor.Current = Cursors.WaitCursor;
            HwInfo hw = HardwareScan.Scan(engine.Gpu);
            Cursor.Current = Cursors.Default;
            SupportInfo s = Check(hw);
            if (s.Level == "Fully supported") return true;
            return MessageBox.Show(owner, s.Text + "\n\nBuy EveryRig™ Pro for this PC anyway?", "EveryRig™ - " + s.Level,
                MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) == DialogResult.Yes;
        }
    }
}
