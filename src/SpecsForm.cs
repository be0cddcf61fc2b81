/*
 * Shows a two-column grid of labelled inputs filled from the HwInfo passed in, and on OK copies
 * them back into that same object. Two local delegates build the rows: row adds a label and an
 * input to the next grid cells and styles the input, and number wraps row for a NumericUpDown with
 * its value clamped to 0..max. Cancel or closing the window leaves hw untouched, since every write
 * happens in the OK handler. Names are parsed again only when their trimmed text changed, so an
 * unchanged name keeps what the scan derived from it.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace BeastTuner
{
    // "Enter / correct specs" in the setup wizard: what the scan got wrong or missed, typed in. OK writes
    // the values into the scanned HwInfo itself and marks it as corrected by hand.
    public class SpecsForm : Form
    {
        /// <summary>
        /// The empty first entry stands for no override ("blank = auto") and is index 0.
        /// </summary>
        private static readonly string[] families = { "", "Blackwell", "Ada", "Ampere", "Turing", "Pascal", "NVIDIA other", "RDNA4", "RDNA3", "RDNA2", "RDNA1", "AMD other" };

        public SpecsForm(HwInfo hw)
        {
            Text = "Your PC's specs"; Icon = IconFactory.LoadAppIcon(0);
            AutoScaleDimensions = new SizeF(96f, 96f); AutoScaleMode = AutoScaleMode.Dpi;
            ClientSize = new Size(560, 430);
            StartPosition = FormStartPosition.CenterParent; MinimizeBox = false; MaximizeBox = false; FormBorderStyle = FormBorderStyle.FixedDialog;
            BackColor = IconFactory.Background; ForeColor = IconFactory.TextColor; Font = new Font("Segoe UI", 9.5f);
            var grid = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(12), ColumnCount = 2, AutoScroll = true };
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 190));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            Controls.Add(grid);
            Func<string, Control, Control> row = delegate (string label, Control input)
            {
                input.Dock = DockStyle.Fill; input.BackColor = Ui.InputBack; input.ForeColor = IconFactory.TextColor;
                // The grid has two columns and fills cells in the order controls are added, so
                // each label lands on the left and its input on the right of the same row.
                grid.Controls.Add(new Label { Text = label, AutoSize = true, ForeColor = IconFactory.MutedText, Margin = new Padding(0, 7, 0, 0) });
                grid.Controls.Add(input);
                return input;
            };
            Func<string, decimal, decimal, NumericUpDown> number = delegate (string label, decimal value, decimal max)
            { return (NumericUpDown)row(label, new NumericUpDown { Maximum = max, Value = Math.Min(max, Math.Max(0, value)), BorderStyle = BorderStyle.FixedSingle }); };

            var cpu = (TextBox)row("Processor (full name)", new TextBox { Text = hw.CpuName, BorderStyle = BorderStyle.FixedSingle });
            var cores = number("Cores", hw.Cores, 256);
            var threads = number("Threads", hw.Threads, 512);
            var gpu = (TextBox)row("Graphics card (full name)", new TextBox { Text = hw.GpuName, BorderStyle = BorderStyle.FixedSingle });
            var family = (ComboBox)row("Card family (blank = auto)", new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, FlatStyle = FlatStyle.Flat });
            family.Items.AddRange(families);
            // IndexOf gives -1 for an override not in the list, and Max turns that into index 0,
            // the blank entry.
            family.SelectedIndex = Math.Max(0, Array.IndexOf(families, hw.FamilyOverride));
            // The box shows whole numbers only, so the scanned size is rounded to the nearest one
            // with halves going to even: 7.9 becomes 8 and 10.5 becomes 10.
            var vram = number("Graphics memory (GB)", (decimal)Math.Round(hw.GpuVramGB), 256);
            var ram = number("RAM (GB)", (decimal)Math.Round(hw.RamGB), 4096);
            var sticks = number("RAM sticks", hw.RamSticks, 16);
            var rated = number("RAM rated speed (MHz)", hw.RamRatedMHz, 20000);
            var running = number("RAM running speed (MHz)", hw.RamRunningMHz, 20000);
            var board = (TextBox)row("Motherboard", new TextBox { Text = hw.Board, BorderStyle = BorderStyle.FixedSingle });

            var btns = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(8) };
            Button ok = IconFactory.CreateButton("OK"), cancel = IconFactory.CreateButton("Cancel");
            // With right-to-left flow the first control added sits at the right edge, so Cancel
            // ends up to the right of OK.
            btns.Controls.AddRange(new Control[] { cancel, ok });
            Controls.Add(btns);
            AcceptButton = ok; CancelButton = cancel;
            cancel.Click += delegate { DialogResult = DialogResult.Cancel; Close(); };
            ok.Click += delegate
            {
                if (cpu.Text.Trim() != hw.CpuName)
                {
                    // A new name is read again from scratch, as the scan reads it.
                    hw.CpuName = cpu.Text.Trim();
                    // "Intel" wins when both names appear in the text; when neither appears, the
                    // earlier vendor is kept.
                    hw.CpuVendor = hw.CpuName.IndexOf("Intel", StringComparison.OrdinalIgnoreCase) >= 0 ? "Intel"
                        : hw.CpuName.IndexOf("AMD", StringComparison.OrdinalIgnoreCase) >= 0 || hw.CpuName.IndexOf("Ryzen", StringComparison.OrdinalIgnoreCase) >= 0 ? "AMD" : hw.CpuVendor;
                    // Fields derived from the old name are cleared first, so values the parse does
                    // not set again do not carry over.
                    hw.IntelGen = 0; hw.IntelTier = string.Empty; hw.CpuUnlocked = false; hw.AmdX3D = false;
                    HardwareScan.ParseCpu(hw);
                }
                hw.Cores = (int)cores.Value; hw.Threads = (int)threads.Value;
                // The family is derived again from the new name; the override chosen in the list
                // is stored next either way.
                if (gpu.Text.Trim() != hw.GpuName) { hw.GpuName = gpu.Text.Trim(); hw.GpuFamily = HardwareScan.GpuFamily(hw.GpuName); }
                // An empty string means no override; a drop-down list with an index set always has
                // an item selected here.
                hw.FamilyOverride = (string)family.SelectedItem;
                // The numbers are written back even when unchanged, so the rounded memory sizes
                // replace the scanned fractional ones.
                hw.GpuVramGB = (double)vram.Value; hw.RamGB = (double)ram.Value; hw.RamSticks = (int)sticks.Value;
                hw.RamRatedMHz = (int)rated.Value; hw.RamRunningMHz = (int)running.Value;
                hw.Board = board.Text.Trim();
                hw.Manual = true;
                DialogResult = DialogResult.OK; Close();
            };
        }
    }
}
