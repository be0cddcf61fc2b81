/*
 * Adds a row that lets any window pick an extra folder for game scans and manage the folders
 * already added, working on the shared cfg settings. The button hands off to ScanFolders.Pick and
 * raises Added only when that call reports a folder was saved. The link counts ScanFolders.All and
 * opens ScanFoldersForm, where the selected folder is removed through ScanFolders.Remove.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
namespace BeastTuner {

// A scan finds what it knows and LEAVES OUT what your
// folders hold - which was never presented, so it looks like a missing feature and it is not.
// Own control, so any window can show it.
public class ScanFolderRow : FlowLayoutPanel {
    /// <summary>
    /// Raised only after a folder was really added. ScanDialog answers it by closing with Retry.
    /// </summary>
    public event Action Added;

    public ScanFolderRow(AppConfig cfg, Action<string> log) {
        AutoSize = true; WrapContents = false; Margin = new Padding(0, 8, 0, 0);
        var add = IconFactory.CreateButton("Add a folder to scan...");
        add.Click += delegate { if (ScanFolders.Pick(FindForm(), cfg, log) && Added != null) Added(); };
        var mine = new LinkLabel { AutoSize = true, LinkColor = IconFactory.Good, ActiveLinkColor = IconFactory.Good, Margin = new Padding(10, 7, 0, 0) };
        var hint = new Label { AutoSize = true, ForeColor = IconFactory.MutedText, Margin = new Padding(10, 7, 0, 0),
            Text = "for a game installed somewhere unusual" };
        // A count of 0 hides the link; 2 shows "Your folders (2)".
        Action setLink = delegate { int n = ScanFolders.All(cfg).Count; mine.Text = "Your folders (" + n + ")"; mine.Visible = n > 0; };
        setLink();
        mine.LinkClicked += delegate {
            using (var f = new ScanFoldersForm(cfg)) f.ShowDialog(FindForm());
            // Runs after the modal form closes, so removals made there are reflected in the count.
            setLink();
        };
        Controls.Add(add); Controls.Add(hint); Controls.Add(mine);
    }
}

public class ScanFoldersForm : Form {
    public ScanFoldersForm(AppConfig cfg) {
        Text = "Folders Scan games also looks in"; Icon = IconFactory.LoadAppIcon(0);
        AutoScaleDimensions = new SizeF(96f, 96f); AutoScaleMode = AutoScaleMode.Dpi;
        ClientSize = new Size(620, 300);
        StartPosition = FormStartPosition.CenterParent; MinimizeBox = false; MaximizeBox = false;
        BackColor = IconFactory.Background; ForeColor = IconFactory.TextColor; Font = new Font("Segoe UI", 9.5f);
        var root = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(12), ColumnCount = 1,
            RowStyles = { new RowStyle(SizeType.Percent, 100), new RowStyle(SizeType.AutoSize) } };
        var list = new ListBox { Dock = DockStyle.Fill, BackColor = IconFactory.Surface, ForeColor = IconFactory.TextColor, BorderStyle = BorderStyle.None,
            IntegralHeight = false };
        // Clears the list and then rereads it, so repeated calls never duplicate entries.
        Action refresh = delegate { list.Items.Clear(); foreach (string f in ScanFolders.All(cfg)) list.Items.Add(f); };
        refresh();
        var btns = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill };
        Button remove = IconFactory.CreateButton("Remove"), close = IconFactory.CreateButton("Close");
        btns.Controls.AddRange(new Control[] { remove, close });
        // Each item's text is the folder path itself, so the path is passed straight to Remove,
        // which matches paths ignoring case.
        remove.Click += delegate { if (list.SelectedItem != null) { ScanFolders.Remove(cfg, list.SelectedItem.ToString()); refresh(); } };
        close.Click += delegate { Close(); };
        root.Controls.Add(list); root.Controls.Add(btns);
        Controls.Add(root);
    }
}
}
