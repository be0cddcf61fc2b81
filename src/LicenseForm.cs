/*
 * Shows the license state and this PC's machine code, and takes a key or license code to activate.
 * The constructor places the controls by hand, then wires Activate to ActivateKey, which calls
 * License.Enter on a worker thread and posts the answer back to the UI thread. License.Changed
 * also refreshes the status line while the window is open. ProGate opens this window as the way
 * forward when a Pro-only feature is refused.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace BeastTuner {
    // The license window: this PC's machine code and license status, a key or license code to enter, and buying Pro.
    public class LicenseForm : Form {
        /// <summary>
        /// Heading line whose text and colour ShowStatus rewrites on every change.
        /// </summary>
        private readonly Label status;
        /// <summary>
        /// Shows the outcome of the last activation attempt: the Good colour when accepted, the
        /// Danger colour with the reason otherwise.
        /// </summary>
        private readonly Label answer;
        private readonly TextBox keyBox;

        public LicenseForm(Engine e) {
            Ui.FitToScreen(this);
            Text = "EveryRig\u2122 - License";
            Icon = IconFactory.LoadAppIcon(0);
            AutoScaleMode = AutoScaleMode.None; float uh = Ui.DpiScale(this);
            Func<int, int> px = delegate(int v) { return (int)(v * uh); };
            FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent;
            BackColor = IconFactory.Background; ForeColor = IconFactory.TextColor; Font = new Font("Segoe UI", 11.5f);

            // y steps down the form: 24, 72, 100, 148, 198, 238, then 298 for the buttons at scale
            // 1, which gives a 616 by 370 client area.
            int x = px(28), w = px(560), y = px(24);
            status = new Label { AutoSize = false, Font = new Font("Segoe UI Semibold", 15f) };
            status.SetBounds(x, y, w, px(36)); Controls.Add(status);
            y += px(48);
            var codeLabel = new Label { AutoSize = false, ForeColor = IconFactory.MutedText, Text = "This PC's machine code - a license code is made for it:" };
            codeLabel.SetBounds(x, y, w, px(26)); Controls.Add(codeLabel);
            y += px(28);
            // Read-only, so the code can be selected and copied but not edited.
            var code = new TextBox { ReadOnly = true, Text = License.MachineCode, BackColor = Ui.InputBack, ForeColor = IconFactory.TextColor, BorderStyle = BorderStyle.FixedSingle };
            code.SetBounds(x, y, w, px(30)); Controls.Add(code);
            y += px(48);
            var keyLabel = new Label { AutoSize = false, ForeColor = IconFactory.MutedText, Text = "Your key (EVRG-XXXX-XXXX-XXXX-XXXX, or the key from your purchase email) or license code:" };
            keyLabel.SetBounds(x, y, w, px(48)); Controls.Add(keyLabel);
            y += px(50);
            keyBox = new TextBox { BackColor = Ui.InputBack, ForeColor = IconFactory.TextColor, BorderStyle = BorderStyle.FixedSingle };
            keyBox.SetBounds(x, y, w, px(30)); Controls.Add(keyBox);
            y += px(40);
            answer = new Label { AutoSize = false };
            answer.SetBounds(x, y, w, px(52)); Controls.Add(answer);
            y += px(60);

            var activate = new BigButton("Activate", "✓") { Dock = DockStyle.None, Primary = true, FontPt = 12f };
            var buy = new BigButton("Buy EveryRig\u2122 Pro", "★") { Dock = DockStyle.None, FontPt = 12f };
            var close = new BigButton("Close", string.Empty) { Dock = DockStyle.None, FontPt = 12f };
            activate.SetBounds(x, y, px(170), px(46));
            buy.SetBounds(x + px(182), y, px(230), px(46));
            // Close is aligned to the right edge of the text column.
            close.SetBounds(x + w - px(136), y, px(136), px(46));
            Controls.Add(activate); Controls.Add(buy); Controls.Add(close);
            ClientSize = new Size(x * 2 + w, y + px(46) + px(26));
            // Enter in the key box runs Activate, and the box has focus when the window opens.
            AcceptButton = activate; ActiveControl = keyBox;

            activate.Click += delegate { ActivateKey(activate); };
            buy.Click += delegate { if (Support.ConfirmBuy(this, e)) License.StartBuy(); };
            close.Click += delegate { Close(); };
            // A purchase claimed in the background changes the status while the window is open;
            // Changed may fire off the UI thread.
            Action changed = delegate { try { if (IsHandleCreated && !IsDisposed) BeginInvoke(new Action(ShowStatus)); } catch { } };
            License.Changed += changed;
            // The handler is removed on close so the static event no longer holds on to a closed
            // form or calls it.
            FormClosed += delegate { License.Changed -= changed; };
            ShowStatus();
        }

        private void ShowStatus() {
            status.Text = "License: " + License.Status;
            // The Good colour when licensed, the Warning colour while trial days remain, and the
            // Danger colour when neither holds.
            status.ForeColor = License.Licensed ? IconFactory.Good : (License.TrialDaysLeft > 0 ? IconFactory.Warning : IconFactory.Danger);
        }

        // A key is activated online, so it runs off the UI thread; the button stays off until the answer is shown.
        private void ActivateKey(Control button) {
            // The key text is read here on the UI thread, because the worker must not touch the
            // control.
            string key = keyBox.Text;
            button.Enabled = false; Cursor = Cursors.WaitCursor;
            // A background thread, so a slow answer never keeps the process alive after the app
            // exits.
            new Thread(() => {
                // Enter returns null when the key is accepted; otherwise it returns the reason
                // shown to the user.
                string err = License.Enter(key);
                // If the window is gone by then, BeginInvoke throws and the catch drops the
                // answer.
                try { BeginInvoke(new Action(() => {
                    Cursor = Cursors.Default; button.Enabled = true;
                    answer.ForeColor = err == null ? IconFactory.Good : IconFactory.Danger;
                    answer.Text = err == null ? "EveryRig\u2122 Pro is on for this PC - thank you!" : "Not accepted: " + err;
                    ShowStatus();
                })); } catch { }
            }) { IsBackground = true }.Start();
        }
    }

    // Pro features ask for Pro: without it the feature is refused with the offer of the license window.
    public static class ProGate {
        public static bool Check(IWin32Window owner, Engine engine, string feature) {
            // With Pro the feature goes ahead with no prompt.
            if (License.Pro) return true;
            // The feature text is shown with its first letter upper-cased, so "free RAM" opens the
            // message as "Free RAM needs...".
            if (MessageBox.Show(owner, char.ToUpper(feature[0]) + feature.Substring(1) + " needs EveryRig\u2122 Pro - the trial has ended.\n\nOpen the license window to enter a key or buy Pro?",
                    "EveryRig\u2122 Pro", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes) {
                using (var lf = new LicenseForm(engine)) lf.ShowDialog(owner);
            }
            // License.Pro is read again after the window closes, so a key entered there lets the
            // feature go on at once; answering No keeps the refusal.
            return License.Pro;
        }
    }
}
