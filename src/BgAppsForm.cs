/*
 * Lets the user choose which background programs are closed while a game runs. The constructor
 * fills a checked list from BgApps.Candidates, with row i matching cand[i], and ticks rows whose
 * names are already in the saved CloseInGames setting. The add and browse buttons both go through
 * one ticker routine, which checks the same closing rules before adding or ticking a row. Save
 * writes the ticked names back to the settings and the config store; Cancel discards all changes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace BeastTuner
{
    public class BgAppsForm : Form
    {
        private readonly Engine engine;
        private readonly CheckedListBox list = new CheckedListBox();
        /// <summary>
        /// Kept in step with the list rows, because the ticker appends to both together, so row
        /// indices are also indices into this list.
        /// </summary>
        private readonly List<BgApp> cand;

        public BgAppsForm(Engine e)
        {
            Ui.FitToScreen(this);
            engine = e;
            Text = "EveryRig™ - background apps";
            Icon = IconFactory.LoadAppIcon(0);
            AutoScaleMode = AutoScaleMode.None; // fixed pixel layout; buttons are sized from the DPI factor
            // The layout below is in fixed pixels times this factor: at 1.5, the 900 by 640 client
            // area becomes 1350 by 960.
            float f = Ui.DpiScale(this);
            ClientSize = new Size((int)(900*f), (int)(640*f));
            FormBorderStyle = FormBorderStyle.Sizable; MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent;

            BackColor = IconFactory.Background; ForeColor = IconFactory.TextColor; Font = new Font("Segoe UI", 11.5f);

            Label head = new Label { Text = "Ticked apps are closed when a game starts and reopened when it closes (only while 'Close Windows background apps while playing' is on in Settings).\r\n'safe' = known to lose nothing and carry on by itself when reopened. Anything else: only tick it if you never leave unsaved work open in it. Game launchers, VR, graphics, audio, RGB, wheel / stick / pedal, anti-virus and anti-cheat software are never closed and aren't listed.\r\nNot in the list? 'Add a program' takes the program or its shortcut; 'Pick from running tasks' shows everything running, background helpers and services included.",
                Dock = DockStyle.Top, Height = (int)(162f * f), ForeColor = IconFactory.TextColor, Padding = new Padding((int)(16f * f), (int)(12f * f), (int)(16f * f), 0) };

            cand = BgApps.Candidates(engine);
            // Lookups ignore case to match how process names are compared elsewhere; a null
            // setting just means nothing starts ticked.
            HashSet<string> ticked = new HashSet<string>(engine.Cfg.Settings.CloseInGames ?? new List<string>(), StringComparer.OrdinalIgnoreCase);
            list.Dock = DockStyle.Fill; list.CheckOnClick = true;
            list.BackColor = IconFactory.Surface; list.ForeColor = IconFactory.TextColor; list.BorderStyle = BorderStyle.None;
            list.IntegralHeight = false;
            foreach (BgApp a in cand) list.Items.Add((!a.Safe ? "you decide - " : "safe - ") + a.Title + (!a.Running ? "  (not running now)" : string.Empty), ticked.Contains(a.Name));
            // The placeholder is only added while cand is empty, and the ticker removes it before
            // adding a real row. This means the "+1" offsets used later never shift a real
            // candidate row.
            bool addedPlaceholder = cand.Count == 0;
            if (addedPlaceholder) list.Items.Add("(nothing that can be closed is running right now - open the apps you want listed and come back, or use Add a program)");

            // Buttons are placed by hand on every layout pass, scaled by the UI factor.
            Panel buttons = new Panel { Dock = DockStyle.Bottom, Height = (int)(72f * f), BackColor = IconFactory.Background };
            BigButton tickSafe = new BigButton("Tick the safe ones", string.Empty) { Dock = DockStyle.None, FontPt = 11.5f };
            BigButton add = new BigButton("Add a program...", "+") { Dock = DockStyle.None, FontPt = 11.5f };
            BigButton browse = new BigButton("Pick from running tasks...", "☰") { Dock = DockStyle.None, FontPt = 11f };
            BigButton save = new BigButton("Save", "✓") { Dock = DockStyle.None, Primary = true, FontPt = 12f };
            BigButton cancel = new BigButton("Cancel", string.Empty) { Dock = DockStyle.None, FontPt = 12f };
            buttons.Controls.Add(tickSafe); buttons.Controls.Add(add); buttons.Controls.Add(browse); buttons.Controls.Add(save); buttons.Controls.Add(cancel);
            Action<object, LayoutEventArgs> layout = (s, ev) =>
            {
                // At factor 1 on a 900-wide panel, Cancel sits at x 764 and Save at 634 (both 120
                // wide). The left group starts at 16: 170 wide, then 170 more after an 8px gap,
                // then 220, ending at 592.
                int h = (int)(46f * f), pad = (int)(16f * f);
                int y = (buttons.Height - h) / 2;
                int w = (int)(120f * f);
                cancel.SetBounds(buttons.Width - pad - w, y, w, h);
                save.SetBounds(buttons.Width - pad - 2 * w - (int)(10f * f), y, w, h);
                tickSafe.SetBounds(pad, y, (int)(170f * f), h);
                add.SetBounds(pad + (int)(178f * f), y, (int)(170f * f), h);
                browse.SetBounds(pad + (int)(356f * f), y, (int)(220f * f), h);
            };
            buttons.Layout += new LayoutEventHandler(layout);
            tickSafe.Click += delegate
            {
                // Only candidates flagged safe are ticked; other rows keep their current state. If
                // none are safe, the message explains why nothing changed.
                int count = 0;
                for (int i = 0; i < cand.Count; i++)
                    if (cand[i].Safe) { list.SetItemChecked(i + (addedPlaceholder ? 1 : 0), true); count++; }
                if (count == 0)
                    MessageBox.Show(this, "None of the known-safe apps (cloud sync and updaters like OneDrive, Dropbox, Google Drive) are running right now, so nothing was ticked. Tick the apps you want closed yourself.", "EveryRig™");
            };

            // Ticks a picked program, adding it to the list when it isn't there yet; returns
            // false when the program may not be closed. quiet suppresses the messages.
            Func<string, string, string, bool, bool> ticker = (pickedName, path, itemTitle, quiet) =>
            {
                // Checked first: a Windows path or system name, or a name the never-close filter
                // lets through but SafeCloseList still rejects, is treated as part of Windows.
                // Names the never-close filter blocks fall through to the next check instead,
                // which gives a different message.
                if ((path != null && SystemOps.IsWindowsPath(path)) || SystemOps.IsSystemName(pickedName) ||
                    (BgApps.Allowed(pickedName, engine) && SystemOps.SafeCloseList(new[] { pickedName }, null).Count == 0))
                {
                    if (!quiet) MessageBox.Show(this, pickedName + " is part of Windows (a Windows or system program), so EveryRig™ never closes it - closing it could break things like the taskbar, Start menu or touch keyboard.", "EveryRig™");
                    return false;
                }
                if (!BgApps.Allowed(pickedName, engine))
                {
                    if (!quiet) MessageBox.Show(this, pickedName + " is never closed by EveryRig™ (a game, launcher, VR, graphics, audio, RGB, hardware, anti-virus or anti-cheat program).", "EveryRig™");
                    return false;
                }
                // A program already listed is only ticked, so picking it twice never creates a
                // duplicate row.
                int existing = cand.FindIndex(a => string.Equals(a.Name, pickedName, StringComparison.OrdinalIgnoreCase));
                if (existing >= 0) { list.SetItemChecked(existing + (addedPlaceholder ? 1 : 0), true); return true; }
                if (addedPlaceholder) { list.Items.RemoveAt(0); addedPlaceholder = false; }
                // With no title supplied, such as from Add a program, the exe's file description
                // is used when it has one, for example "Description (name)"; otherwise the bare
                // name is used.
                if (itemTitle == null)
                {
                    itemTitle = pickedName;
                    try { string desc = FileVersionInfo.GetVersionInfo(path ?? string.Empty).FileDescription; if (!string.IsNullOrEmpty(desc)) itemTitle = desc.Trim() + " (" + pickedName + ")"; } catch { }
                }
                bool safe = BgApps.Safe.ContainsKey(pickedName);
                // The known-safe title replaces any supplied one, so a program shows the same
                // label however it was added.
                BgApp app = new BgApp { Name = pickedName, Title = BgApps.Hint(pickedName, safe ? BgApps.Safe[pickedName] : itemTitle), Safe = safe, Running = BgApps.IsRunning(pickedName) };
                cand.Add(app);
                list.Items.Add((safe ? "safe - " : "you decide - ") + app.Title + (!app.Running ? "  (not running now)" : string.Empty), true);
                return true;
            };
            add.Click += delegate
            {
                // DereferenceLinks is off so a picked shortcut comes back as the .lnk itself, and
                // FileToProgram.Resolve turns it into a program path.
                using (OpenFileDialog dlg = new OpenFileDialog { Filter = "All files (*.*)|*.*|Programs and shortcuts (*.exe;*.lnk;*.url;*.bat;*.cmd)|*.exe;*.lnk;*.url;*.bat;*.cmd", Title = "Pick the program (or its shortcut) to close while you play", InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), DereferenceLinks = false })
                {
                    if (dlg.ShowDialog(this) != DialogResult.OK) return;
                    string failure;
                    // A null result carries its reason in failure, which is shown as is.
                    string resolved = FileToProgram.Resolve(dlg.FileName, out failure);
                    if (resolved == null) { MessageBox.Show(this, failure, "EveryRig™"); return; }
                    // The file name without its extension becomes the process name to close;
                    // ticker reports any refusal itself.
                    if (!ticker(Path.GetFileNameWithoutExtension(resolved), resolved, null, false)) return;
                }
            };
            browse.Click += delegate
            {
                // The current ticks, including ones not yet saved, are passed on so the
                // running-tasks picker can show them.
                List<string> currentChecks = new List<string>();
                for (int i = 0; i < cand.Count; i++) if (list.GetItemChecked(i + (addedPlaceholder ? 1 : 0))) currentChecks.Add(cand[i].Name);
                using (RunningTasksForm pick = new RunningTasksForm(engine, currentChecks))
                {
                    if (pick.ShowDialog(this) != DialogResult.OK) return;
                    // Titles as the running-tasks list shows them, services marked as such.
                    foreach (RunningTask t in pick.Picked)
                        ticker(t.Name, t.Path, !t.IsService ? t.Title + " (" + t.Name + ")" : t.Title + " (" + t.Name + ", Windows service - stopped and started again)", true);
                }
            };
            save.Click += delegate
            {
                List<string> names = new List<string>();
                // Only ticked rows are stored, in list order; a remembered choice the user
                // unticked is dropped from the setting.
                for (int i = 0; i < cand.Count; i++) if (list.GetItemChecked(i + (addedPlaceholder ? 1 : 0))) names.Add(cand[i].Name);
                engine.Cfg.Settings.CloseInGames = names;
                // The setting is changed in memory first and then written out, so the new list is
                // in effect even before the dialog closes.
                Store.SaveConfig(engine.Cfg);
                engine.Log("Windows background apps to close while playing: " + (names.Count == 0 ? "none" : string.Join(", ", names.ToArray())));
                DialogResult = DialogResult.OK; Close();
            };
            cancel.Click += delegate { DialogResult = DialogResult.Cancel; Close(); };

            // The fill panel is added before the bottom and top docks, so those claim their edges
            // first and the list fills whatever space is left.
            Panel card = new Panel { Dock = DockStyle.Fill, Padding = new Padding((int)(16f * f), 0, (int)(16f * f), 0) };
            card.Controls.Add(list);
            Controls.Add(card);
            Controls.Add(buttons);
            Controls.Add(head);
        }
    }
}
