/*
 * Edits one profile's add-on list in a grid, and the profile changes only when Save is clicked.
 * The constructor fills five columns (On, path, Before, wait, Close) from p.Addons, one row per
 * add-on in stored order. Add appends a picked file and Remove drops the selected rows. Save
 * rebuilds the whole list from the rows, sets p.Addons and p.AddonsOnDetect, writes eng.Cfg
 * through Store.SaveConfig and logs the result. Cancel closes with DialogResult.Cancel and leaves
 * the profile untouched, because all edits live only in the grid.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace BeastTuner
{
    // A game's add-ons: programs, mods and tools (TeamSpeak, map tools, anything) that start with it, each on
    // its own timer before or after the game, optionally closed with it. Saved to the profile on Save.
    public class AddonsForm : Form
    {
        /// <summary>
        /// Holds the working copy of the add-ons. Its row order is the order that gets saved, and
        /// the Save handler reads its cells back by position, 0 to 4.
        /// </summary>
        readonly DataGridView grid = new DataGridView();

        public AddonsForm(Engine eng, Profile p)
        {
            Text = "EveryRig™ - add-ons for " + p.Name;
            Icon = IconFactory.LoadAppIcon(0);
            // f is the DPI factor that every design size is multiplied by; at 1.5 the 900 by 520
            // window becomes 1350 by 780.
            AutoScaleMode = AutoScaleMode.None; float f = Ui.DpiScale(this);
            ClientSize = new Size((int)(900 * f), (int)(520 * f));
            StartPosition = FormStartPosition.CenterParent; MinimizeBox = false; ShowInTaskbar = false;
            BackColor = IconFactory.Background; ForeColor = IconFactory.TextColor; Font = new Font("Segoe UI", 10.5f);
            Ui.FitToScreen(this);

            // Add and Remove sit in the first two columns, and the stretching middle column pushes
            // Save and Cancel to the right edge. The rows are the header text, the grid taking all
            // spare height, the on-detect checkbox and the buttons.
            TableLayoutPanel root = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding((int)(14 * f)), ColumnCount = 5, RowCount = 4, BackColor = IconFactory.Background };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 150 * f));
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 150 * f));
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 130 * f));
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 130 * f));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 58 * f));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 34 * f));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 50 * f));
            Controls.Add(root);

            Label head = new Label { Dock = DockStyle.Fill, ForeColor = IconFactory.MutedText,
                Text = "Programs, mods and tools that start with " + p.Name + " when you launch it from EveryRig™ - in this order, each after its own wait (seconds), after the game or, ticked 'Before', before it. Tick 'Close' to end it when the game closes. A web address works too." };
            root.Controls.Add(head, 0, 0); root.SetColumnSpan(head, 5);

            grid.Dock = DockStyle.Fill; grid.AllowUserToAddRows = false; grid.RowHeadersVisible = false; grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            grid.BackgroundColor = Ui.InputBack; grid.GridColor = IconFactory.Surface; grid.BorderStyle = BorderStyle.None; grid.EnableHeadersVisualStyles = false;
            grid.DefaultCellStyle.BackColor = Ui.InputBack; grid.DefaultCellStyle.ForeColor = IconFactory.TextColor;
            grid.DefaultCellStyle.SelectionBackColor = IconFactory.Accent; grid.DefaultCellStyle.SelectionForeColor = IconFactory.Background;
            grid.ColumnHeadersDefaultCellStyle.BackColor = IconFactory.Surface; grid.ColumnHeadersDefaultCellStyle.ForeColor = IconFactory.TextColor;
            grid.Columns.Add(new DataGridViewCheckBoxColumn { HeaderText = "On", Width = (int)(44 * f) });
            grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Program, file or web address", AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill });
            grid.Columns.Add(new DataGridViewCheckBoxColumn { HeaderText = "Before", Width = (int)(70 * f) });
            grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Wait (s)", Width = (int)(80 * f) });
            grid.Columns.Add(new DataGridViewCheckBoxColumn { HeaderText = "Close", Width = (int)(60 * f) });
            // The wait goes in as text so the cell can hold whatever the user types; Save parses
            // it back.
            foreach (Addon a in p.Addons) grid.Rows.Add(a.Enabled, a.Path, a.Before, a.DelaySec.ToString(), a.CloseWithGame);
            root.Controls.Add(grid, 0, 1); root.SetColumnSpan(grid, 5);

            CheckBox onDetect = new CheckBox { Dock = DockStyle.Fill, Checked = p.AddonsOnDetect, ForeColor = IconFactory.TextColor,
                Text = "Also start them when the game is started another way (Steam, a shortcut) and EveryRig™ detects it" };
            root.Controls.Add(onDetect, 0, 2); root.SetColumnSpan(onDetect, 5);

            BigButton add = new BigButton("Add...", "+") { FontPt = 11F };
            BigButton remove = new BigButton("Remove", "✕") { FontPt = 11F };
            BigButton save = new BigButton("Save", "✓") { Primary = true, FontPt = 11.5F };
            BigButton cancel = new BigButton("Cancel", string.Empty) { FontPt = 11.5F, DialogResult = DialogResult.Cancel };
            root.Controls.Add(add, 0, 3); root.Controls.Add(remove, 1, 3); root.Controls.Add(save, 3, 3); root.Controls.Add(cancel, 4, 3);
            // Escape triggers Cancel, whose DialogResult closes the dialog without running the
            // Save handler.
            CancelButton = cancel;

            add.Click += delegate
            {
                // With DereferenceLinks off, a picked shortcut keeps its own path instead of the
                // file it points to, so .lnk and .url entries are stored as chosen.
                using (OpenFileDialog dlg = new OpenFileDialog { Title = "Pick the program (or its shortcut) to start with " + p.Name,
                    Filter = "Programs and shortcuts (*.exe;*.lnk;*.url;*.bat;*.cmd)|*.exe;*.lnk;*.url;*.bat;*.cmd|All files (*.*)|*.*", DereferenceLinks = false })
                {
                    if (dlg.ShowDialog(this) != DialogResult.OK) return;
                    // A new row starts enabled, after the game, with no wait and not closed with
                    // the game.
                    grid.Rows.Add(true, dlg.FileName, false, "0", false);
                }
            };
            remove.Click += delegate
            {
                foreach (DataGridViewRow row in grid.SelectedRows) grid.Rows.Remove(row);
            };
            save.Click += delegate
            {
                // Commits the cell still being edited; without this, a value typed just before
                // clicking Save would be read as the cell's old content.
                grid.EndEdit();
                List<Addon> addons = new List<Addon>();
                foreach (DataGridViewRow row in grid.Rows)
                {
                    // Convert.ToString turns an empty cell's null into an empty string, and rows
                    // left empty are dropped. Whitespace is trimmed before quotes, so a pasted
                    // "C:\Tools\x.exe" with spaces around it still ends up as C:\Tools\x.exe.
                    string path = Convert.ToString(row.Cells[1].Value).Trim().Trim('"');
                    if (path.Length == 0) continue;
                    int delay;
                    // A wait that isn't a whole number of seconds counts as none.
                    if (!int.TryParse(Convert.ToString(row.Cells[3].Value), out delay) || delay < 0) delay = 0;
                    // Checkbox cells that were never set hold null, which Convert.ToBoolean reads
                    // as false.
                    addons.Add(new Addon { Enabled = Convert.ToBoolean(row.Cells[0].Value), Path = path, Before = Convert.ToBoolean(row.Cells[2].Value),
                        DelaySec = delay, CloseWithGame = Convert.ToBoolean(row.Cells[4].Value) });
                }
                // The profile's list is replaced as a whole, so removed rows vanish from it and
                // the saved order is the grid's order.
                p.Addons = addons;
                p.AddonsOnDetect = onDetect.Checked;
                Store.SaveConfig(eng.Cfg);
                // Lists each path and marks disabled ones, e.g. "Add-ons for 'X': C:\a.exe,
                // C:\b.exe (off).", or "none" when every row was empty or removed.
                eng.Log("Add-ons for '" + p.Name + "': " + (addons.Count == 0 ? "none" : string.Join(", ", addons.Select(a => a.Path + (a.Enabled ? "" : " (off)")).ToArray())) + ".");
                DialogResult = DialogResult.OK;
                Close();
            };
        }
    }
}
