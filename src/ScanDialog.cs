using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
namespace BeastTuner {
public class ScanDialog : Form {
    private ListView _list;
    public List<FoundGame> Selected = new List<FoundGame>();
    public ScanDialog(List<FoundGame> found, int covered, AppConfig cfg, Action<string> log) {
        Ui.FitToScreen(this); Text = "Games and programs found";
        AutoScaleDimensions = new SizeF(96f, 96f); AutoScaleMode = AutoScaleMode.Dpi;
        ClientSize = new Size(860, 560);
        StartPosition = FormStartPosition.CenterParent; MinimizeBox = false;
        BackColor = IconFactory.Background; ForeColor = IconFactory.TextColor; Font = new Font("Segoe UI", 9.5f);
        var root = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(12), ColumnCount = 1,
            RowStyles = { new RowStyle(SizeType.AutoSize), new RowStyle(SizeType.Percent, 100), new RowStyle(SizeType.AutoSize), new RowStyle(SizeType.AutoSize), new RowStyle(SizeType.AutoSize) } };
        Controls.Add(root);
        // GameDb.Find matches on the exe names plus a "name|folder" key. A null result means the
        // title is unknown, and every later branch treats that case as unknown.
        var located = found.Select(f => new KeyValuePair<FoundGame, DbTitle>(f, GameDb.Find(f.Exes, f.Name + "|" + f.Folder))).ToList();
        // This counts over located, so the hint's game and program numbers always add up to the
        // number of rows shown.
        int programs = located.Count(z => GameDb.IsProgram(z.Value));
        var hint = new Label { AutoSize = true, MaximumSize = new Size(820, 0), ForeColor = IconFactory.MutedText,
            Text = (located.Count - programs) + " game(s) and " + programs + " program(s) without their own profile (" + covered + " others are already covered). " +
                "Each ticked one gets its own profile on the starting tune shown - its researched tune when EveryRig™ knows it. " +
                "'Watches for' is the program name it switches on for. Untick anything you don't want." };
        root.Controls.Add(hint);
        _list = new ListView { Dock = DockStyle.Fill, View = View.Details, CheckBoxes = true, FullRowSelect = true, ShowGroups = true,
            BackColor = IconFactory.Surface, ForeColor = IconFactory.TextColor, BorderStyle = BorderStyle.None, HeaderStyle = ColumnHeaderStyle.Nonclickable };
        // Ui.DpiScale supplies the DPI factor, so at 1.5 the Name column is 420 px wide instead of
        // 280.
        float dpi = Ui.DpiScale(this);
        _list.Columns.Add("Name", (int)(280 * dpi));
        _list.Columns.Add("Starting tune", (int)(120 * dpi));
        _list.Columns.Add("Watches for", (int)(220 * dpi));
        _list.Columns.Add("Found in", (int)(180 * dpi));
        // Games first, then programs, so the two kinds are never mixed up in one list.
        var groups = new Dictionary<string, ListViewGroup>();
        // Groups are created on first use and keyed by kind plus category. That way a category
        // name shared by games and programs still makes two separate groups.
        Func<bool, string, ListViewGroup> groupFor = delegate(bool program, string cat) {
            string key = (program ? "P|" : "G|") + cat;
            ListViewGroup g;
            if (!groups.TryGetValue(key, out g)) { g = new ListViewGroup(key, (program ? "Programs - " : "Games - ") + cat); groups[key] = g; }
            return g;
        };
        // This is the display order: every game category, then every program category. A category
        // missing from both lists gets IndexOf -1, so its rows sort ahead of all the rest.
        var order = GameDb.GameCats.Select(c => "G|" + c).Concat(GameDb.ProgramCats.Select(c => "P|" + c)).ToList();
        foreach (var row in located.OrderBy(z => order.IndexOf((GameDb.IsProgram(z.Value) ? "P|" : "G|") + GameDb.Category(z.Value)))
                                   .ThenBy(z => z.Key.Name, StringComparer.CurrentCultureIgnoreCase)) {
            bool program = GameDb.IsProgram(row.Value);
            // An unknown title gets a tune worked out from this PC's own data. A known title shows
            // "hands-off" when that is its policy, or its stored stage otherwise.
            string tune  = row.Value == null ? AutoTune(cfg, row.Key) : row.Value.policy == "hands-off" ? "hands-off" : row.Value.stage;
            var li = new ListViewItem(new[] {
                row.Value == null ? row.Key.Name : row.Value.name,
                tune + (row.Value == null ? " (default)" : ""),
                string.Join(", ", row.Key.Exes.ToArray()),
                row.Key.Source });
            // Every row starts ticked. Tag keeps the original FoundGame, so the OK button hands
            // back the scanned objects and not the rows' display text.
            li.Checked = true; li.Tag = row.Key; li.Group = groupFor(program, GameDb.Category(row.Value));
            _list.Items.Add(li);
        }
        // Groups are added to the ListView in the fixed order, and only when some row uses them.
        // Each header carries its row count, e.g. "Games - Shooter  (3)".
        foreach (string cat in order) {
            if (!groups.ContainsKey(cat)) continue;
            ListViewGroup g = groups[cat];
            g.Header += "  (" + _list.Items.Cast<ListViewItem>().Count(i => i.Group == g) + ")"; _list.Groups.Add(g);
        }
        // ListView shows group headers only once the view has been built; re-assigning a
        // group to every item at this point rebuilds the view so the headers are drawn.
        foreach (ListViewItem it in _list.Items) { var gg = it.Group; it.Group = null; it.Group = gg; }
        root.Controls.Add(_list);
        var btns = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill };
        Button ok = IconFactory.CreateButton("Add ticked"), all = IconFactory.CreateButton("Tick all"), none = IconFactory.CreateButton("Untick all"), cancel = IconFactory.CreateButton("Cancel");
        btns.Controls.AddRange(new Control[] { ok, all, none, cancel });
        // The game sprawl - your folders and the drives that were never scanned.
        // Then a game that was missed, for anyone to send.
        var folders = new ScanFolderRow(cfg, log) { Dock = DockStyle.Fill };
        // A newly added folder changes what a scan would find. Retry asks the caller to scan again
        // instead of keeping this now-stale list.
        folders.Added += () => { DialogResult = DialogResult.Retry; Close(); };
        root.Controls.Add(folders);
        root.Controls.Add(new GameRequestRow { Dock = DockStyle.Fill });
        root.Controls.Add(btns);
        all.Click += delegate { foreach (ListViewItem it in _list.Items) it.Checked = true; };
        none.Click += delegate { foreach (ListViewItem it in _list.Items) it.Checked = false; };
        cancel.Click += delegate { DialogResult = DialogResult.Cancel; Close(); };
        ok.Click += delegate {
            // Selected is filled only on OK and follows the sorted list order. Cancel or Retry
            // leaves it empty.
            foreach (ListViewItem it in _list.Items) if (it.Checked) Selected.Add((FoundGame)it.Tag);
            DialogResult = DialogResult.OK; Close();
        };
    }
    // The tune a newly added game starts on: search it (per-game > published CPU baseline by
    // gap > auto-search), then rank the best stage per load bucket from that game's own
    // recorded data. Only reads: the profile is saved by the dialog's own click.
    private static string AutoTune(AppConfig cfg, FoundGame f) {
        // The recommendation runs on a throwaway config that holds just the desktop profile and
        // the new one. The real profile list is never touched. Stages, presets, defaults and
        // settings are the same instances as in cfg.
        var stub = new AppConfig { Profiles = new List<Profile>(), Stages = cfg.Stages, CpuPresets = cfg.CpuPresets,
                                   GameDefaults = cfg.GameDefaults, Settings = cfg.Settings };
        var np = new Profile { Name = f.Name, Exes = new List<string>(f.Exes), Stage = "mild" };
        // The desktop profile goes in first, ahead of the new profile.
        stub.Profiles.Add(cfg.Desktop); stub.Profiles.Add(np);
        // If the recommendation throws, the profile keeps "mild", so the row still shows a tune.
        try { AppConfig.AssignRecommended(stub, new[] { np }); } catch { }
        return np.Stage;
    }
}
}
