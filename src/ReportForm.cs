/*
 * Shows a fixed-size dialog with three text boxes, an attach-logs checkbox and Send and Cancel
 * buttons, placed top to bottom by a running y coordinate scaled to the screen DPI. Send checks
 * the description, disables the button, and reads the inputs on the UI thread. A background thread
 * then gathers the optional log archive and uploads the report. The result returns through
 * BeginInvoke: on success the form logs the report id and closes, and otherwise it shows the error
 * and enables the button again.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace BeastTuner
{
    // Dialog for sending a problem report, optionally with the app's logs attached.
    public class ReportForm : Form
    {
        private readonly Engine engine;
        private readonly TextBox whatBox;      // what happened
        private readonly TextBox emailBox;     // email (optional)
        private readonly TextBox noteBox;      // note from Claude (optional)
        private readonly CheckBox attachBox;   // attach logs
        private readonly Label attachInfo;     // what gets attached

        public ReportForm(Engine e)
        {
            Ui.FitToScreen(this);
            engine = e;
            Text = "EveryRig™ - Report a problem";
            Icon = IconFactory.LoadAppIcon(0);
            // Automatic scaling is off because every size below goes through scaled(). Example: at
            // scale 1.5, the width of 640 becomes 960.
            AutoScaleMode = AutoScaleMode.None;
            float scale = Ui.DpiScale(this);
            Func<int, int> scaled = v => (int)(v * scale);
            FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent;
            BackColor = IconFactory.Background; ForeColor = IconFactory.TextColor;
            Font = new Font("Segoe UI", 11f);

            int x = scaled(22), y = scaled(18), w = scaled(640);
            // The lambda captures x, y and w. Each call moves y down by 26 for the label, then by
            // the box height plus 12, so the order of calls sets the order on screen.
            Func<string, int, TextBox> add = (label, h) =>
            {
                Label l = new Label { Text = label, AutoSize = false, ForeColor = IconFactory.MutedText };
                l.SetBounds(x, y, w, scaled(24)); Controls.Add(l); y += scaled(26);
                // Boxes taller than 34 pixels (scaled) become multi-line with a vertical scrollbar;
                // the 30-pixel email box stays a single line.
                TextBox t = new TextBox { Multiline = h > scaled(34), ScrollBars = h > scaled(34) ? ScrollBars.Vertical : ScrollBars.None, BackColor = IconFactory.Surface, ForeColor = IconFactory.TextColor, BorderStyle = BorderStyle.FixedSingle };
                t.SetBounds(x, y, w, h); Controls.Add(t); y += h + scaled(12);
                return t;
            };
            whatBox = add("What happened? (what you did, what you expected, what happened instead)", scaled(130));
            emailBox = add("Your email (optional - only if you'd like an answer)", scaled(30));
            noteBox = add("Note from Claude (optional - paste a developer note Claude wrote)", scaled(90));

            attachBox = new CheckBox { Text = "Attach logs (sent with the report):", Checked = true, AutoSize = true }; attachBox.Location = new Point(x, y);
            Controls.Add(attachBox);
            y += scaled(30);
            attachInfo = new Label { AutoSize = false, ForeColor = IconFactory.MutedText, Font = new Font("Segoe UI", 9.5f),
                Text = "events.log (end), app-errors.log, the newest 2 session reports, self-test and feature-test results, profiles.json and the PC check.\r\nPasswords, login tokens, e-mail addresses and your Windows user name are removed. The machine code and app version are always included." };
            attachInfo.SetBounds(x + scaled(20), y, w - scaled(20), scaled(62)); Controls.Add(attachInfo);
            y += scaled(72);

            BigButton send = new BigButton("Send report", "✉") { Dock = DockStyle.None, Primary = true, FontPt = 12f };
            BigButton cancel = new BigButton("Cancel", "") { Dock = DockStyle.None, FontPt = 12f };
            // The width is twice the left margin plus the box width, so the right margin matches
            // the left. The height leaves 66 scaled pixels below y for the button row.
            ClientSize = new Size(x * 2 + w, y + scaled(66));
            // The buttons are placed from the right edge. Example at scale 1: the client width is
            // 684, Send spans 308 to 488, and Cancel spans 500 to 660, leaving 24 pixels on the
            // right.
            send.SetBounds(ClientSize.Width - scaled(376), y, scaled(180), scaled(46));
            cancel.SetBounds(ClientSize.Width - scaled(184), y, scaled(160), scaled(46));
            Controls.Add(send); Controls.Add(cancel);
            cancel.Click += (s, ev) => Close();
            send.Click += (s, ev) => SendReport(send);
        }

        private void SendReport(Control button)
        {
            // A trimmed description shorter than 5 characters is rejected before anything is sent.
            if (whatBox.Text.Trim().Length < 5) { MessageBox.Show(this, "Please describe what happened.", Text); return; }
            button.Enabled = false; Cursor = Cursors.WaitCursor;
            // The text and checkbox values are copied here because WinForms controls may only be
            // read on the thread that created them, and the worker thread below must not touch
            // them.
            string what = whatBox.Text.Trim(), email = emailBox.Text.Trim(), note = noteBox.Text.Trim();
            bool attach = attachBox.Checked;
            new Thread(() =>
            {
                string zip = null;
                // The archive bytes are sent as Base64. If collecting them fails, the error is
                // added to the note and the report still goes out without logs.
                try { if (attach) zip = Convert.ToBase64String(ClaudeReport.BugZip(engine)); }
                catch (Exception ex) { note += "\n(logs could not be collected: " + ex.Message + ")"; }
                // A null id means the send failed, and error then holds the reason shown to the
                // user.
                string error, id = Api.Report(what, email, zip, note, out error);
                // BeginInvoke throws if the form's handle is gone, for example after the dialog
                // was closed during the upload; that exception is swallowed.
                try { BeginInvoke(new Action(() => { Cursor = Cursors.Default; button.Enabled = true;
                    if (id != null) { engine.Log("Problem report #" + id + " sent."); MessageBox.Show(this, "Thanks - report #" + id + " was sent.", Text); Close(); }
                    else MessageBox.Show(this, "The report couldn't be sent: " + error + "\n\nYou can also use https://help-desk.example/help.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning); })); } catch { }
            }) { IsBackground = true }.Start();
        }
    }
}
