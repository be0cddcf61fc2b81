/*
 * Builds the dialog shown after a scan that added no profile, stacked in one column of a
 * TableLayoutPanel: a message, a folder row, a game-request row and OK. The message depends on
 * alreadyHave: above zero it gives that count, zero or less says nothing was found. The choice
 * goes back to the caller through DialogResult: Retry when the folder row raises Added, and OK
 * from the button or the Enter key, since OK is the AcceptButton. GameRequestRow works on its own,
 * sending the typed name from a background thread and posting the outcome back to the UI thread.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
namespace BeastTuner {

// Scan games found nothing new: says so, and offers what finds more - a folder to scan (Retry asks the
// caller to scan again, as ScanDialog does) or the name of a game the scan missed.
public class NoNewGamesDialog : Form {
    public NoNewGamesDialog(int alreadyHave, AppConfig cfg, Action<string> log) {
        Text = "No new games found"; Icon = IconFactory.LoadAppIcon(0);
        // With Dpi scaling from a 96-dpi base, every size given below is in 96-dpi pixels and
        // grows on screens set to a higher DPI.
        AutoScaleDimensions = new SizeF(96f, 96f); AutoScaleMode = AutoScaleMode.Dpi;
        ClientSize = new Size(660, 200);
        StartPosition = FormStartPosition.CenterParent; MinimizeBox = false; MaximizeBox = false;
        BackColor = IconFactory.Background; ForeColor = IconFactory.TextColor; Font = new Font("Segoe UI", 9.5f);
        var root = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(12), ColumnCount = 1,
            RowStyles = { new RowStyle(SizeType.AutoSize), new RowStyle(SizeType.AutoSize), new RowStyle(SizeType.AutoSize), new RowStyle(SizeType.AutoSize) } };
        // A maximum width of 630 with height 0 makes the auto-sized label wrap at 630 pixels, with
        // no limit on its height.
        root.Controls.Add(new Label { AutoSize = true, MaximumSize = new Size(630, 0),
            Text = (alreadyHave > 0 ? "Every game the scan found (" + alreadyHave + ") already has a profile." : "The scan found no games.") +
                " It looks in Steam, Epic, GOG, Xbox, Meta / Oculus, DCS and your folders - for a game installed somewhere else, add its folder and the scan runs again." });
        var folders = new ScanFolderRow(cfg, log) { Dock = DockStyle.Fill };
        // The dialog closes at once, so the caller can run the scan again with the new folder.
        folders.Added += () => { DialogResult = DialogResult.Retry; Close(); };
        root.Controls.Add(folders);
        root.Controls.Add(new GameRequestRow { Dock = DockStyle.Fill });
        Button ok = IconFactory.CreateButton("OK");
        ok.Anchor = AnchorStyles.Right;
        ok.Click += delegate { DialogResult = DialogResult.OK; Close(); };
        root.Controls.Add(ok); AcceptButton = ok;
        Controls.Add(root);
    }
}

// A game the scan missed: its name goes to the developer so a later scan knows it. Needs no account.
public class GameRequestRow : FlowLayoutPanel {
    public GameRequestRow() {
        AutoSize = true; WrapContents = false; Margin = new Padding(0, 8, 0, 0);
        var hint = new Label { AutoSize = true, ForeColor = IconFactory.MutedText, Margin = new Padding(0, 7, 0, 0), Text = "A game missing? Its name:" };
        var name = new TextBox { Width = 220, BackColor = Ui.InputBack, ForeColor = IconFactory.TextColor, BorderStyle = BorderStyle.FixedSingle, Margin = new Padding(8, 4, 0, 0) };
        var send = IconFactory.CreateButton("Send");
        var result = new Label { AutoSize = true, ForeColor = IconFactory.MutedText, Margin = new Padding(8, 7, 0, 0) };
        send.Click += delegate {
            string game = name.Text.Trim();
            // Names shorter than two characters after trimming are dropped without a message, and
            // Send stays enabled.
            if (game.Length < 2) return;
            // Send stays disabled until the reply arrives, so one request cannot be sent twice by
            // repeated clicks.
            send.Enabled = false; result.Text = "Sending...";
            // IsBackground keeps a slow request from holding the process open after the app exits.
            new Thread(() => {
                string error, id = Api.Report("Game request: Scan games missed \"" + game + "\"", string.Empty, null, string.Empty, out error);
                // BeginInvoke moves the update onto the UI thread, which owns the controls; it
                // throws if the row's handle is gone, for example when the dialog closed first,
                // and the empty catch drops the update then. A null id is shown as a failure, and
                // the name is cleared only on success so a failed name can be sent again.
                try { BeginInvoke(new Action(() => { send.Enabled = true; result.Text = id != null ? "Sent - thanks." : "Not sent: " + error; if (id != null) name.Clear(); })); } catch { }
            }) { IsBackground = true }.Start();
        };
        Controls.AddRange(new Control[] { hint, name, send, result });
    }
}
}
