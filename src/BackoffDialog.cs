/*
 * Asks one three-way question about the lowered clocks and reports the answer only through
 * DialogResult, which the caller reads after ShowDialog: Yes keeps them, No restores the
 * recommended clocks, Cancel changes nothing. The constructor places every control by hand on a
 * DPI-scaled layout.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace BeastTuner
{
    // Picking the recommended tune for a game whose clocks were lowered after a driver reset:
    // Yes keeps the lower clocks, No puts the recommended ones back, Cancel changes nothing.
    public class BackoffDialog : Form
    {
        public BackoffDialog(string profileName, string backoffDate)
        {
            Text = "EveryRig™ - lower clocks after a driver reset";
            Icon = IconFactory.LoadAppIcon(0);
            AutoScaleMode = AutoScaleMode.None; float scale = Ui.DpiScale(this);
            // Scales a design size in pixels by the form's DPI factor. Every position and size
            // below goes through it, so at 1.5 the 560-wide text column becomes 840.
            Func<int, int> px = delegate(int v) { return (int)(v * scale); };
            FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false;
            ShowInTaskbar = false; StartPosition = FormStartPosition.CenterParent;
            BackColor = IconFactory.Background; ForeColor = IconFactory.TextColor; Font = new Font("Segoe UI", 11.5f);

            // y walks down the form: 24 for the heading, plus 44 to reach 68 for the body, plus
            // 132 to reach 200 for the button row.
            int x = px(28), w = px(560), y = px(24);
            var heading = new Label { AutoSize = false, Font = new Font("Segoe UI Semibold", 15f), ForeColor = IconFactory.Warning,
                Text = "Keep the lower clocks for " + profileName + "?" };
            heading.SetBounds(x, y, w, px(34)); Controls.Add(heading);
            y += px(44);
            var body = new Label { AutoSize = false, ForeColor = IconFactory.MutedText,
                Text = "The graphics driver reset while " + profileName + " ran on " + backoffDate + ", so EveryRig™ lowered its graphics card clocks.\n\n" +
                       "The recommended tune would raise them again. Keep the lower clocks (safer), or go back to the recommended ones?" };
            body.SetBounds(x, y, w, px(120)); Controls.Add(body);
            y += px(132);
            var keep = new BigButton("Keep lower clocks", "✓") { Dock = DockStyle.None, Primary = true, FontPt = 11.5f, DialogResult = DialogResult.Yes };
            var restore = new BigButton("Recommended clocks", "↻") { Dock = DockStyle.None, FontPt = 11.5f, DialogResult = DialogResult.No };
            var cancel = new BigButton("No change", string.Empty) { Dock = DockStyle.None, FontPt = 11.5f, DialogResult = DialogResult.Cancel };
            keep.SetBounds(x, y, px(210), px(46));
            restore.SetBounds(x + px(222), y, px(210), px(46));
            // At scale 1 the three buttons span 28 to 238, 250 to 460 and 472 to 588, so the last
            // one ends exactly at x + w.
            cancel.SetBounds(x + px(444), y, px(116), px(46));
            Controls.Add(keep); Controls.Add(restore); Controls.Add(cancel);
            // Enter picks the Yes answer and Escape gives Cancel.
            AcceptButton = keep; CancelButton = cancel;
            // The width adds the same margin on both sides (616 at scale 1). The height is the
            // button row's top plus its 46 and a 26 bottom margin (272 at scale 1).
            ClientSize = new Size(x * 2 + w, y + px(46) + px(26));
        }
    }
}
