/*
 * Runs a five-step first-run setup dialog (welcome, hardware, play style, games, plan) and, on
 * Finish, exposes the built AppConfig plus the autostart and self-test choices through public
 * fields. Hardware and game scans run on background threads and hand their results back to the UI
 * thread with BeginInvoke; the hardware result is stored in the shared hw field, and the games
 * result is stored in foundGames, whose order matches gameList's rows. The step index decides
 * which page is visible and which Layout method runs. The plan and the final config both come from
 * BuildConfig, which pairs the scan results with the user's ticks and choices.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace BeastTuner
{
    // First-run wizard: scan the PC, ask a few questions, size every setting for the hardware, add a
    // profile per installed game, and set up startup/self-test.
    public class SetupWizard : Form
    {
        /// <summary>
        /// Used for the current config, the GPU handle passed to the hardware scan, and logging
        /// from the game scan.
        /// </summary>
        private readonly Engine engine;
        /// <summary>
        /// Read from the DPI once in the constructor; every pixel size in the layout methods is
        /// multiplied by it.
        /// </summary>
        private readonly float scale;                                       // UI scale

        /// <summary>
        /// Index of the visible page, 0 to 4; only GoTo changes it, and LayoutAll and the Next
        /// button read it.
        /// </summary>
        private int step;
        /// <summary>
        /// One panel per step; GoTo shows only the panel whose index equals step.
        /// </summary>
        private readonly Panel[] pages = new Panel[5];               // 0..4 steps

        // results
        public AppConfig Result;
        /// <summary>
        /// Set only by Finish; a caller can read these after the dialog returns OK.
        /// </summary>
        public bool RunSelfTest;
        public bool Autostart;

        // step 1
        private TextBox pcNameBox = new TextBox();

        // step 3
        private string headset = "none", tuneLevel = "balanced";
        /// <summary>
        /// Starts true, but the constructor replaces it with the saved choice unless this is the
        /// first setup.
        /// </summary>
        private bool simsFocus = true;
        private BigButton backButton, nextButton;
        /// <summary>
        /// Header labels, one per step, coloured by LayoutAll according to the current step.
        /// </summary>
        private readonly Label[] tabs = new Label[5];
        private static readonly string[] stepNames = { "Welcome", "Your PC", "How you play", "Games", "Ready" };

        // steps 2 and 3
        private HwInfo hw;                       // null until the scan finishes
        /// <summary>
        /// Holds the rows that ShowHardware rebuilds; it scrolls on its own when the row list is
        /// taller than the page.
        /// </summary>
        private Panel hwPanel = new Panel();
        private Label hwStatus = new Label(), levelHint = new Label();
        private BigButton[] headsetButtons, levelButtons, focusButtons;
        private Label playTitle, headsetLabel, levelLabel, focusLabel;

        // step 4
        private BigButton rescanGamesButton, addFolderButton;
        /// <summary>
        /// Row i of this list stands for foundGames[i]; BuildConfig relies on that index pairing.
        /// </summary>
        private CheckedListBox gameList = new CheckedListBox();               // games found
        /// <summary>
        /// Only games that no existing profile already covers, in the order ScanGames kept them.
        /// </summary>
        private List<FoundGame> foundGames = new List<FoundGame>();
        private Label gamesStatus = new Label();
        /// <summary>
        /// Folders the user added in this wizard, seeded from the saved settings; Finish writes
        /// them back into the new config.
        /// </summary>
        private readonly List<string> extraFolders = new List<string>();                 // extra folders
        private Label gamesTitle, gamesText;
        /// <summary>
        /// True while a game scan thread runs; GoTo, ScanGames and Finish use it to keep Next and
        /// Finish from acting on a half-filled list.
        /// </summary>
        private bool scanningGames;

        // step 5
        private TextBox planBox = new TextBox();
        /// <summary>
        /// Both start ticked in BuildReady; Finish reads them only when the user presses Finish.
        /// </summary>
        private CheckBox autostartBox = new CheckBox(), selfTestBox = new CheckBox();
        private Label welcomeTitle, welcomeText, pcNameLabel, pcNameHint, hwTitle;
        private BigButton rescanHwButton, xtuButton, specsButton;
        private Label readyTitle, readyText;

        /// <summary>
        /// Builds every page up front but starts no scan: the hardware scan begins in the Shown
        /// handler, so its BeginInvoke callback has a window handle to post to.
        /// </summary>
        public SetupWizard(Engine e)
        {
            Ui.FitToScreen(this);

            engine = e;
            Text = "EveryRig™ setup";
            Icon = IconFactory.LoadAppIcon(0);         // the EveryRig™ app icon
            AutoScaleMode = AutoScaleMode.None;
            // With AutoScaleMode off, sizes are scaled by hand from this factor instead of by
            // WinForms.
            scale = Ui.DpiScale(this);
            Rectangle work = Screen.PrimaryScreen.WorkingArea;
            // Caps the window at 94% of the working area. For example, at scale 1.5 on a 1920×1040
            // working area, the width is min(1500, 1804) = 1500 and the height is min(1110, 977) =
            // 977.
            ClientSize = new Size(Math.Min((int)(1000f * scale), (int)(work.Width * 0.94)), Math.Min((int)(740f * scale), (int)(work.Height * 0.94)));
            MinimumSize = new Size((int)(760f * scale), (int)(560f * scale));
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = IconFactory.Background; ForeColor = IconFactory.TextColor;
            Font = new Font("Segoe UI", 11f);
            MaximizeBox = true;

            // header tabs + step panels
            for (int i = 0; i < 5; i++)
            {
                // Tab captions read like "1  Welcome"; the numbering is one-based while the step
                // index is zero-based.
                tabs[i] = new Label { Text = (i + 1) + "  " + stepNames[i], AutoSize = false, TextAlign = ContentAlignment.MiddleLeft, Font = new Font("Segoe UI Semibold", 10.5f) };
                Controls.Add(tabs[i]);
                pages[i] = new Panel { BackColor = IconFactory.Background, Visible = false, AutoScroll = true };
                Controls.Add(pages[i]);
            }
            backButton = new BigButton("Back", "←") { Dock = DockStyle.None, FontPt = 12f, }; nextButton = new BigButton("Next", "→") { Dock = DockStyle.None, Primary = true, FontPt = 12.5f, };
            Controls.Add(backButton); Controls.Add(nextButton);
            // GoTo ignores out-of-range targets, so Back on step 0 would do nothing even if it
            // were visible.
            backButton.Click += delegate { GoTo(step - 1); };
            // On the last step, Next becomes Finish instead of moving on.
            nextButton.Click += delegate { if (step == 4) Finish(); else GoTo(step + 1); };

            AppSettings settings = engine.Cfg.Settings;
            // An empty or missing saved value falls back to a default so that one of the choice
            // buttons always matches.
            headset = !string.IsNullOrEmpty(settings.Headset) ? settings.Headset : "none";
            tuneLevel = !string.IsNullOrEmpty(settings.TuneLevel) ? settings.TuneLevel : "balanced";
            // SetupVersion 0 means setup never completed, so the sims focus defaults to true;
            // otherwise the saved flag is kept.
            simsFocus = settings.SetupVersion == 0 || settings.SimsFocus;
            // A null saved list is treated as empty.
            extraFolders.AddRange(settings.ExtraLibraryFolders ?? new List<string>());

            // The Build methods only create controls; positions are assigned later by the Layout
            // methods when a step is shown or the form resizes.
            BuildWelcome();
            BuildHardware();
            BuildPlayStyle();
            BuildGames();
            BuildReady();

            Resize += delegate { LayoutAll(); };
            // GoTo(0) runs before the scan starts, so the welcome page is laid out first; the scan
            // then fills the hardware page in the background.
            Shown += delegate { GoTo(0); StartHardwareScan(); };
        }

        /// <summary>
        /// Each call creates its own Font and adds the label to the given page; bounds are left to
        /// the Layout methods.
        /// </summary>
        private Label AddLabel(Panel page, string text, float size = 11f, bool bold = false, Color? color = null) { Label label = new Label { Text = text, AutoSize = false, Font = new Font(bold ? "Segoe UI Semibold" : "Segoe UI", size), ForeColor = color ?? IconFactory.TextColor, BackColor = Color.Transparent }; page.Controls.Add(label); return label; }
        /// <summary>
        /// Measures how tall the label's text wraps within the given width (the 10000 height just
        /// lets it grow freely) and adds a small scaled margin. TextHeight never sets bounds
        /// itself.
        /// </summary>
        private int TextHeight(Label label, int width) { return System.Windows.Forms.TextRenderer.MeasureText(label.Text, label.Font, new Size(width, 10000), TextFormatFlags.WordBreak).Height + (int)(4f * scale); }

        /// <summary>
        /// Central step switch: it checks the preconditions of the target step, may start side work
        /// (a games scan or the plan text), then updates visibility, buttons and layout.
        /// </summary>
        private void GoTo(int target)
        {
            // Targets outside 0 to 4 are silently ignored, which covers Back on step 0 and Next
            // past the last step.
            if (target < 0 || target > 4) return;
            // The play-style step and everything after it need the scan result, so the user stays
            // on the current step until hw is set.
            if (target == 2 && hw == null)
            {
                MessageBox.Show(this, "Still scanning your PC - one moment.", Text);
                return;
            }
            // Scans games automatically only on the first visit with an empty list and no scan
            // running (a running scan disables the rescan button). If a scan found nothing, each
            // later visit scans again.
            if (target == 3 && foundGames.Count == 0 && gameList.Items.Count == 0 && rescanGamesButton.Enabled) ScanGames();     // entering games step -> scan it
            // Runs before step changes, so the plan always reflects the latest choices and ticks
            // when the recap appears.
            if (target == 4) ShowPlan();             // entering recap -> show the plan
            step = target;
            for (int k = 0; k < 5; k++) pages[k].Visible = k == target;
            backButton.Visible = target > 0;
            // Next is disabled while a game scan runs, but only on the games and ready steps; for
            // example, scanning with target 1 leaves it enabled.
            nextButton.Enabled = !(scanningGames && !(target < 3));
            nextButton.Text = (target == 4) ? "Finish" : "Next";
            nextButton.Glyph = (target == 4) ? "✓" : "→";
            // BigButton draws its own text and glyph, so it is repainted after both change.
            nextButton.Invalidate();
            LayoutAll();
        }

        // layout
        private void LayoutAll()
        {
            int pad = (int)(24f * scale), w = ClientSize.Width, h = ClientSize.Height;
            // Splits the width into five equal tabs. For example, w = 1000 at scale 1 gives (1000
            // − 48) / 5 = 190 pixels each.
            int tabWidth = (w - 2 * pad) / 5;
            for (int i = 0; i < 5; i++)
            {
                tabs[i].SetBounds(pad + i * tabWidth, (int)(12f * scale), tabWidth, (int)(34f * scale));
                // The current tab is accented, finished tabs use normal text and later tabs are
                // muted.
                tabs[i].ForeColor = (i == step) ? IconFactory.Accent : (i < step ? IconFactory.TextColor : IconFactory.MutedText);
            }
            int pagesTop = (int)(56f * scale), bottomH = (int)(76f * scale);
            // All five pages share the same bounds; only visibility differs between them.
            for (int i = 0; i < 5; i++) pages[i].SetBounds(pad, pagesTop, w - 2 * pad, h - pagesTop - bottomH);
            int btnH = (int)(50f * scale), btnW = (int)(170f * scale);
            nextButton.SetBounds(w - pad - btnW, h - bottomH + (bottomH - btnH) / 2, btnW, btnH);
            // Back sits one button width plus a 12-pixel scaled gap to the left of Next, on the
            // same vertical centre within the bottom strip.
            backButton.SetBounds(w - pad - 2 * btnW - (int)(12f * scale), h - bottomH + (bottomH - btnH) / 2, btnW, btnH);
            switch (step)
            {
                case 0: LayoutWelcome(); break;
                case 1: this.LayoutHardware(); break;
                case 2: LayoutPlayStyle(); break;
                case 3: LayoutGames(); break;
                case 4: LayoutReady(); break;
            }
        }

        // STEP 1
        private void BuildWelcome()
        {
            Panel page = pages[0];
            welcomeTitle = AddLabel(page, "Welcome to EveryRig™", 22f, true);
            welcomeText = AddLabel(page,
                "EveryRig™ switches your graphics card and CPU to a tuned setting for each game while it runs, and puts everything back to stock when the game closes or the app exits. It also handles power plans, fan curves, VR helpers, freeing RAM and launching games with their mods.\n\nThis setup scans your PC, asks three quick questions and then sizes every setting for your hardware - on the safe side. Nothing changes until you press Finish.",
                11.5f);
            pcNameLabel = AddLabel(page, "What do you call this PC?", 11.5f, true);
            pcNameBox.Font = new Font("Segoe UI", 13f); pcNameBox.BackColor = Ui.TileBack; pcNameBox.ForeColor = IconFactory.TextColor; pcNameBox.BorderStyle = BorderStyle.FixedSingle; pcNameBox.Text = string.IsNullOrEmpty(engine.Cfg.Settings.PcName) ? Environment.MachineName : engine.Cfg.Settings.PcName;
            page.Controls.Add(pcNameBox);
            pcNameHint = AddLabel(page, "Shown in the title bar and in reports - e.g. \"Beast\", \"Sim rig\", \"Dad's PC\".", 10.5f, false, IconFactory.MutedText);
        }
        /// <summary>
        /// Stacks the welcome controls top to bottom, advancing y by each control's height plus a
        /// scaled gap.
        /// </summary>
        private void LayoutWelcome()
        {
            Panel page = pages[0];
            int width = page.ClientSize.Width - (int)(20f * scale);
            int y = (int)(20f * scale);
            welcomeTitle.SetBounds(0, y, width, (int)(48f * scale)); y += (int)(64f * scale);
            // Caps the paragraph width at 860 scaled pixels so lines stay readable on wide
            // windows; its height comes from TextHeight at that same width.
            welcomeText.SetBounds(0, y, Math.Min(width, (int)(860f * scale)), TextHeight(welcomeText, Math.Min(width, (int)(860f * scale)))); y += welcomeText.Height + (int)(30f * scale);
            pcNameLabel.SetBounds(0, y, width, (int)(30f * scale)); y += (int)(34f * scale);
            // Uses the text box's PreferredHeight so the box fits its 13 pt font.
            pcNameBox.SetBounds(0, y, (int)(360f * scale), pcNameBox.PreferredHeight); y += pcNameBox.Height + (int)(8f * scale);
            pcNameHint.SetBounds(0, y, width, (int)(28f * scale));
        }

        // STEP 2 
        private void BuildHardware()
        {
            Panel page = pages[1];
            hwTitle = AddLabel(page, "Your PC", 18f, true);
            hwStatus = AddLabel(page, "Scanning...", 11f, false, IconFactory.MutedText);
            rescanHwButton = new BigButton("Scan again", "↻") { Dock = DockStyle.None, FontPt = 10.5f, }; xtuButton = new BigButton("Get Intel XTU", "↗") { Dock = DockStyle.None, FontPt = 10.5f, Visible = false, }; specsButton = new BigButton("Enter / correct specs", "✎") { Dock = DockStyle.None, FontPt = 10.5f, };
            page.Controls.Add(rescanHwButton); page.Controls.Add(xtuButton); page.Controls.Add(specsButton);
            // Editing specs needs a finished scan; after the dialog returns OK the rows are
            // rebuilt from hw, which SpecsForm was given.
            specsButton.Click += delegate { if (hw == null) return; using (SpecsForm specs = new SpecsForm(hw)) { if (specs.ShowDialog(this) == DialogResult.OK) ShowHardware(); } };
            rescanHwButton.Click += delegate { StartHardwareScan(); };
            xtuButton.Click += delegate { Launcher.OpenUrl("https://www.intel.com/content/www/us/en/download/17881/intel-extreme-tuning-utility-intel-xtu.html"); };
            hwPanel.BackColor = IconFactory.Background; hwPanel.AutoScroll = true;
            page.Controls.Add(hwPanel);
        }
        /// <summary>
        /// Disables rescan until the worker reports back, so only one hardware scan runs at a time
        /// from this button.
        /// </summary>
        private void StartHardwareScan()
        {
            rescanHwButton.Enabled = false;
            hwStatus.Text = "Scanning your hardware...";
            hwStatus.ForeColor = IconFactory.MutedText;
            Thread thread = new Thread(ScanHardware) { IsBackground = true }; thread.Start();
        }
        /// <summary>
        /// Runs on a background thread: the scan result or the error message is captured here, and
        /// every control update happens inside the BeginInvoke callback on the UI thread.
        /// </summary>
        private void ScanHardware()
        {
            HwInfo found = null;
            string error = null;
            try { found = HardwareScan.Scan(engine.Gpu); }
            catch (Exception ex) { error = ex.Message; }
            try
            {
                // BeginInvoke throws if the form's handle is gone (for example after the dialog
                // was closed), and the empty catch below drops the result in that case.
                BeginInvoke((Action)delegate
                {
                    rescanHwButton.Enabled = true;
                    // On failure hw keeps its previous value, so a failed rescan after a good scan
                    // still allows moving on.
                    if (found == null)
                    {
                        hwStatus.Text = "Scan failed: " + error;
                        hwStatus.ForeColor = IconFactory.Danger;
                        return;
                    }
                    hw = found;
                    // Headset detection only pre-selects a choice on the first setup; on later
                    // runs the saved headset choice is kept.
                    bool firstRun = engine.Cfg.Settings.SetupVersion == 0;
                    // The first match wins in this order. For example, a PC with both SteamVR and
                    // Virtual Desktop gets "quest-vd", because Virtual Desktop is checked earlier.
                    if (hw.HasPimax && firstRun) headset = "pimax";
                    else if (hw.HasVarjo && firstRun) headset = "varjo";
                    else if (hw.HasPico && firstRun) headset = "pico";
                    else if (hw.HasVirtualDesktop && firstRun) headset = "quest-vd";
                    else if (hw.HasMetaLink && firstRun) headset = "quest-link";
                    else if (hw.HasSteamVR && firstRun) headset = "steamvr";
                    // Refreshes the headset buttons so an auto-detected choice shows as selected.
                    UpdateChoiceButtons();
                    ShowHardware();
                });
            }
            catch { }
        }
        /// <summary>
        /// Rebuilds the hardware rows from hw. It is called after a scan, after spec edits, and
        /// from LayoutHardware when the width changes noticeably.
        /// </summary>
        private void ShowHardware()
        {
            hwPanel.SuspendLayout();                                     // no per-row resize while we rebuild the list
            // Clearing alone does not dispose the old row labels, so each is disposed here with its
            // own font.
            foreach (Control old in hwPanel.Controls.Cast<Control>().ToArray()) { if (old is Label) old.Font.Dispose(); old.Dispose(); }
            hwPanel.Controls.Clear();
            hwStatus.Text = (hw.Manual ? "Scan + your corrections. " : "Here is what EveryRig™ found. ") + "Green = it can tune it, amber = limited or worth a look. Wrong or missing? Enter / correct specs.";
            // The XTU download link appears only for Intel CPUs of generation 10 to 14 that don't
            // already have XTU installed.
            xtuButton.Visible = hw.CpuVendor == "Intel" && hw.IntelGen >= 10 && hw.IntelGen <= 14 && !hw.XtuInstalled;

            // Each row is (name, value, note, note colour); green marks something the app can
            // tune, amber marks something limited, and muted marks something informational.
            SupportInfo support = Support.Check(hw);
            List<Tuple<string, string, string, Color>> rows = new List<Tuple<string, string, string, Color>>();
            rows.Add(Tuple.Create("Support", support.Level,
                support.Level == "Fully supported" ? "Everything EveryRig™ does is available on this PC." :
                support.Level == "Limited" ? "Some parts can't be tuned fully - see Processor and Graphics below." : "This PC's graphics card and CPU can't be tuned.",
                support.Level == "Fully supported" ? IconFactory.Good : support.Level == "Limited" ? IconFactory.Warning : IconFactory.Danger));
            rows.Add(Tuple.Create("Processor", hw.CpuName + "  (" + hw.Cores + " cores / " + hw.Threads + " threads)", hw.CpuTuningText, !hw.CpuTunable ? IconFactory.Warning : IconFactory.Good));
            // VRAM is shown only when it is above zero, so an unknown size leaves just the card
            // name.
            rows.Add(Tuple.Create("Graphics", hw.GpuName + (hw.GpuVramGB > 0 ? string.Format("  ({0:0} GB)", hw.GpuVramGB) : string.Empty), hw.GpuTuningText, !hw.GpuTuning ? IconFactory.Warning : IconFactory.Good));
            rows.Add(Tuple.Create("Motherboard", hw.Board, !hw.PawnIoInstalled ? "PawnIO driver missing: motherboard fans / some sensors off." : "Fans and sensors through LibreHardwareMonitor + PawnIO.", !hw.PawnIoInstalled ? IconFactory.Warning : IconFactory.Good));
            rows.Add(Tuple.Create("Memory", string.Format("{0:0} GB, {1} stick(s), {2} MHz", hw.RamGB, hw.RamSticks, hw.RamRunningMHz), !hw.XmpOff ? "OK" : "Running below its rated " + hw.RamRatedMHz + " MHz - turn on XMP / EXPO in the BIOS.", !hw.XmpOff ? IconFactory.Good : IconFactory.Warning));
            // A game on a hard disk gets an amber note; a hard disk that merely exists still
            // counts as OK (green) with an advice note.
            rows.Add(Tuple.Create("Storage", string.Join("\n", hw.Drives.ToArray()), !hw.HasHdd ? (hw.AnyHdd ? "Hard disk connected - keep games on the SSD." : "OK") : "A game is on a hard disk - keep games on the SSD.", !hw.HasHdd ? IconFactory.Good : IconFactory.Warning));
            rows.Add(Tuple.Create("Network", hw.NetLink.Length > 0 ? hw.NetLink : "not connected?", string.Empty, IconFactory.MutedText));
            rows.Add(Tuple.Create("Windows", hw.Os, "GPU scheduling " + (hw.Hags ? "on" : "off") + ", Game Mode " + (hw.GameMode ? "on" : "off"), !hw.Hags || !hw.GameMode ? IconFactory.Warning : IconFactory.Good));
            rows.Add(Tuple.Create("VR", hw.VrText(), string.Empty, IconFactory.MutedText));

            // Rows are at least 400 scaled pixels wide, so a very narrow panel scrolls sideways
            // instead of squeezing text. For example, at scale 1.5 the width is max(600, client
            // width − 36), with a 195-pixel name column.
            int minWidth = (int)(400f * scale), width = Math.Max(minWidth, hwPanel.ClientSize.Width - (int)(24f * scale));
            int nameWidth = (int)(130f * scale), y = 0;
            foreach (Tuple<string, string, string, Color> t in rows)
            {
                Label name = new Label();
                name.Text = t.Item1;
                name.ForeColor = IconFactory.MutedText;
                name.Font = new Font("Segoe UI", 10.5f);
                name.AutoSize = false;
                Label val = new Label();
                val.Text = t.Item2;
                val.ForeColor = IconFactory.TextColor;
                val.Font = new Font("Segoe UI Semibold", 11f);
                val.AutoSize = false;
                Label note = new Label();
                note.Text = t.Item3;
                note.ForeColor = t.Item4;
                note.Font = new Font("Segoe UI", 10.5f);
                note.AutoSize = false;
                // The value and note sit under each other in the right column, each as tall as its
                // wrapped text; an empty note takes no height.
                int valHeight = TextHeight(val, width - nameWidth);
                int noteHeight = t.Item3.Length > 0 ? TextHeight(note, width - nameWidth) : 0;
                name.SetBounds(0, y, nameWidth, (int)(26f * scale));
                val.SetBounds(nameWidth, y, width - nameWidth, valHeight);
                note.SetBounds(nameWidth, y + valHeight, width - nameWidth, noteHeight);
                hwPanel.Controls.Add(name); hwPanel.Controls.Add(val); hwPanel.Controls.Add(note);
                // The next row starts below this row's value and note plus a 12-pixel scaled gap,
                // so rows with multi-line values (such as several drives) push the later rows
                // down.
                y += valHeight + noteHeight + (int)(12f * scale);
            }
            List<string> tips = hw.Tips();
            // The tips header and bullets are added only when hw reports at least one tip.
            if (tips.Count > 0)
            {
                Label header = new Label
                {
                    Text = "Worth fixing (the app can't change these itself)",
                    ForeColor = IconFactory.TextColor,
                    Font = new Font("Segoe UI Semibold", 11.5f),
                    AutoSize = false
                };
                header.SetBounds(0, y + (int)(6f * scale), width, (int)(30f * scale));
                hwPanel.Controls.Add(header);
                y += (int)(40f * scale);
                foreach (string item in tips)
                {
                    Label tipL = new Label
                    {
                        Text = "•  " + item,
                        ForeColor = IconFactory.Warning,
                        Font = new Font("Segoe UI", 10.5f),
                        AutoSize = false
                    };
                    int hh = TextHeight(tipL, width);
                    tipL.SetBounds(0, y, width, hh);
                    hwPanel.Controls.Add(tipL);
                    y += hh + (int)(4f * scale);
                }
            }
            hwPanel.ResumeLayout();       // back to one layout pass for the row labels
        }
        /// <summary>
        /// Positions the header controls right-aligned: rescan at the far right, specs to its left
        /// (40 scaled pixels wider), and XTU to the left of specs.
        /// </summary>
        private void LayoutHardware()
        {
            Panel page = pages[1];
            int width = page.ClientSize.Width;
            int y = (int)(10f * scale);
            hwTitle.SetBounds(0, y, (int)(300f * scale), (int)(40f * scale));
            int btnW = (int)(170f * scale), btnH = (int)(38f * scale);
            rescanHwButton.SetBounds(width - btnW, y, btnW, btnH);
            specsButton.SetBounds(width - 2 * btnW - (int)(10f * scale) - (int)(40f * scale), y, btnW + (int)(40f * scale), btnH);
            xtuButton.SetBounds(specsButton.Left - btnW - (int)(10f * scale), y, btnW, btnH);
            y += (int)(46f * scale);
            hwStatus.SetBounds(0, y, width, (int)(28f * scale));
            y += (int)(36f * scale);
            int oldWidth = hwPanel.Width;
            hwPanel.SetBounds(0, y, width, page.ClientSize.Height - y);
            // Row heights depend on the width, so the rows are rebuilt when the panel width
            // changes by more than 20 pixels; smaller changes keep the existing rows so each
            // resize step doesn't rebuild them.
            if (hw != null && Math.Abs(oldWidth - hwPanel.Width) > 20) ShowHardware();     // wide <-> narrow -> reflow
        }

        // STEP 3
        private void BuildPlayStyle()
        {
            Panel page = pages[2];
            playTitle = AddLabel(page, "How you play", 18f, true);
            headsetLabel = AddLabel(page, "VR headset", 12f, true);
            headsetButtons = new BigButton[headsetKeys.Length];
            // Key is copied into a loop-local variable so that each click handler keeps its own
            // headset key.
            for (int i = 0; i < headsetKeys.Length; i++) { string key = headsetKeys[i]; headsetButtons[i] = new BigButton(headsetNames[i], string.Empty) { Dock = DockStyle.None, FontPt = 10f, }; headsetButtons[i].Click += delegate { headset = key; UpdateChoiceButtons(); }; page.Controls.Add(headsetButtons[i]); }
            levelLabel = AddLabel(page, "How bold should the tuning be?", 12f, true);
            levelButtons = new BigButton[3];
            for (int i = 0; i < 3; i++) { string key = levelKeys[i]; levelButtons[i] = new BigButton(levelNames[i], string.Empty) { Dock = DockStyle.None, FontPt = 11f, }; levelButtons[i].Click += delegate { tuneLevel = key; UpdateChoiceButtons(); }; page.Controls.Add(levelButtons[i]); }
            levelHint = AddLabel(page, string.Empty, 10.5f, false, IconFactory.MutedText);
            focusLabel = AddLabel(page, "What do you mostly play?", 12f, true);
            focusButtons = new BigButton[2];
            focusButtons[0] = new BigButton("Flight / racing sims (CPU-heavy)", string.Empty) { Dock = DockStyle.None, FontPt = 11f, };
            focusButtons[1] = new BigButton("Other games (GPU-heavy)", string.Empty) { Dock = DockStyle.None, FontPt = 11f, };
            focusButtons[0].Click += delegate { simsFocus = true; UpdateChoiceButtons(); };
            focusButtons[1].Click += delegate { simsFocus = false; UpdateChoiceButtons(); };
            page.Controls.Add(focusButtons[0]); page.Controls.Add(focusButtons[1]);
            // Sets the initial selection from the values loaded in the constructor.
            UpdateChoiceButtons();
        }
        /// <summary>
        /// These four arrays are parallel: index i of a Keys array is the stored value, and the
        /// same index in Names (and levelHints) is what the user sees.
        /// </summary>
        private static readonly string[] headsetKeys = { "none", "quest-vd", "quest-link", "quest-steamlink", "pico", "steamvr", "pimax", "varjo", "wmr" };
        private static readonly string[] headsetNames = { "No VR - monitor only", "Quest + Virtual Desktop", "Quest + Link / Air Link", "Quest + Steam Link", "Pico (PICO Connect)", "Index / Vive / Beyond / PS VR2", "Pimax (Pimax Play or PimaxXR)", "Varjo (Varjo Base)", "Windows Mixed Reality" };
        private static readonly string[] levelKeys = { "cautious", "balanced", "performance" };
        private static readonly string[] levelNames = { "Cautious", "Balanced (recommended)", "Performance" };
        private static readonly string[] levelHints = { "Half-size overclocks and undervolts, stock GPU power limit. For a PC that has crashed before, or if you just want quiet and cool.", "Tunes that nearly every card / CPU of your model runs stable, with the highest power limit the card allows in games.", "Bigger 'strong' / 'max-oc' stages and deeper undervolts. Test each game for a while - step back a stage if anything crashes." };

        /// <summary>
        /// Marks the button whose key equals the current field in each group and updates the level
        /// hint. A stored value that matches no key leaves no button selected and an empty hint.
        /// </summary>
        private void UpdateChoiceButtons()
        {
            // Returns until BuildPlayStyle has created the buttons, since the method is reachable
            // from the scan callback.
            if (headsetButtons == null) return;
            for (int i = 0; i < headsetButtons.Length; i++) { headsetButtons[i].Selected = (headsetKeys[i] == headset); headsetButtons[i].Invalidate(); }
            for (int i = 0; i < 3; i++) { levelButtons[i].Selected = (levelKeys[i] == tuneLevel); levelButtons[i].Invalidate(); }
            focusButtons[0].Selected = simsFocus;
            focusButtons[1].Selected = !simsFocus;
            focusButtons[0].Invalidate(); focusButtons[1].Invalidate();
            int level = Array.IndexOf(levelKeys, tuneLevel);
            levelHint.Text = level < 0 ? string.Empty : levelHints[level];
        }
        /// <summary>
        /// Lays out the play-style page: headsets in a three-column grid, levels in one row of
        /// three, and the focus choice in two halves.
        /// </summary>
        private void LayoutPlayStyle()
        {
            Panel page = pages[2];
            int width = page.ClientSize.Width - (int)(10f * scale);
            int y = (int)(10f * scale);
            int gap = (int)(10f * scale);
            int btnH = (int)(50f * scale);
            playTitle.SetBounds(0, y, width, (int)(40f * scale)); y += (int)(52f * scale);
            headsetLabel.SetBounds(0, y, width, (int)(30f * scale)); y += (int)(34f * scale);
            int half = (width - gap) / 2, third = (width - 2 * gap) / 3, rowH = (int)(38f * scale), rowGap = (int)(8f * scale);
            // Column is i % 3 and row is i / 3; for example, button 4 lands in column 1, row 1.
            for (int i = 0; i < headsetButtons.Length; i++) headsetButtons[i].SetBounds((i % 3) * (third + gap), y + (i / 3) * (rowH + rowGap), third, rowH);
            // (n + 2) / 3 is the row count rounded up; nine headset buttons give 3 rows.
            y += ((headsetButtons.Length + 2) / 3) * (rowH + rowGap) + (int)(12f * scale);
            levelLabel.SetBounds(0, y, width, (int)(30f * scale)); y += (int)(34f * scale);
            int levelW = (width - 2 * gap) / 3;
            for (int i = 0; i < 3; i++) levelButtons[i].SetBounds(i * (levelW + gap), y, levelW, btnH);
            y += btnH + (int)(6f * scale);
            levelHint.SetBounds(0, y, width, (int)(48f * scale)); y += (int)(58f * scale);
            focusLabel.SetBounds(0, y, width, (int)(30f * scale)); y += (int)(34f * scale);
            for (int i = 0; i < 2; i++) focusButtons[i].SetBounds(i * (half + gap), y, half, btnH);
        }

        // STEP 4
        private void BuildGames()
        {
            Panel page = pages[3];
            gamesTitle = AddLabel(page, "Your games", 18f, true);
            gamesText = AddLabel(page, "Each ticked game gets its own profile. Known sims start on 'sim', GPU-heavy games on 'strong', everything else on your default. The name in brackets is the program EveryRig™ watches for. Untick anything that isn't a game.", 10.5f, false, IconFactory.MutedText);
            gamesStatus = AddLabel(page, string.Empty, 11f, false, IconFactory.Accent);
            gameList.CheckOnClick = true;
            gameList.BackColor = Ui.TileBack; gameList.ForeColor = IconFactory.TextColor; gameList.BorderStyle = BorderStyle.None; gameList.IntegralHeight = false;
            gameList.Font = new Font("Segoe UI", 11f);
            page.Controls.Add(gameList);
            rescanGamesButton = new BigButton("Scan again", "⌕") { Dock = DockStyle.None, FontPt = 10.5f, }; addFolderButton = new BigButton("Add a games folder...", "➕") { Dock = DockStyle.None, FontPt = 10.5f, };
            page.Controls.Add(rescanGamesButton); page.Controls.Add(addFolderButton);
            rescanGamesButton.Click += delegate { ScanGames(); };
            addFolderButton.Click += delegate
            {
                using (FolderBrowserDialog fbd = new FolderBrowserDialog { Description = "Pick a folder that contains game folders (e.g. D:\\Games)" })
                {
                    if (fbd.ShowDialog(this) != DialogResult.OK) return;
                    // Folders that ScanFolders.TooBig rejects are explained to the user and not
                    // added.
                    if (ScanFolders.TooBig(fbd.SelectedPath))     // a drive root or fat share - adding it would hang the app
                    {
                        MessageBox.Show(this, ScanFolders.TooBigText(fbd.SelectedPath), "EveryRig™", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        return;
                    }
                    // A folder already in the list (exact string match) is ignored without
                    // rescanning.
                    if (!extraFolders.Contains(fbd.SelectedPath)) { extraFolders.Add(fbd.SelectedPath); ScanGames(); }
                }
            };
        }
        /// <summary>
        /// Starts a background game scan over the saved game folders plus the wizard's extra
        /// folders, then on the UI thread keeps only games that are new and refills the list, all
        /// ticked.
        /// </summary>
        private void ScanGames()
        {
            List<string> knownFolders = new List<string>(engine.Cfg.Settings.ExtraGameFolders ?? new List<string>());
            scanningGames = true;                                    // don't let "Next" race past a half-filled list
            // Next stays usable only if the wizard is on an earlier step; on the games or ready
            // step it waits for the scan.
            nextButton.Enabled = step < 3; nextButton.Invalidate();
            rescanGamesButton.Enabled = addFolderButton.Enabled = false;
            gamesStatus.Text = "Looking in Steam, Meta / Oculus, GOG, Epic, Xbox and your folders...";
            // A copy, so a folder added while the thread runs doesn't change the list the thread
            // reads.
            List<string> folders = new List<string>(extraFolders);        // the folders this pass is about
            Thread thread = new Thread(delegate ()
            {
                List<FoundGame> found = null;
                string error = null;
                try { found = GameScanner.Scan(knownFolders, folders, delegate (string msg) { engine.Log("Setup scan: " + msg); }); }
                catch (Exception ex) { error = ex.Message; }
                try
                {
                    BeginInvoke((Action)delegate
                    {
                        rescanGamesButton.Enabled = addFolderButton.Enabled = true;
                        // The flag and buttons are reset before the failure check, so a failed
                        // scan still re-enables Next and rescanning.
                        scanningGames = false;
                        nextButton.Enabled = true;
                        nextButton.Invalidate();
                        if (found == null) { gamesStatus.Text = "Scan failed: " + error; return; }

                        // Case-insensitive sets of the exe names and profile names that existing
                        // profiles already own.
                        HashSet<string> haveExes = new HashSet<string>(engine.Cfg.Profiles.SelectMany((Profile p) => p.Exes.Select((string v) => SystemOps.Norm(v))), StringComparer.OrdinalIgnoreCase);
                        HashSet<string> haveNames = new HashSet<string>(engine.Cfg.Profiles.Select((Profile p) => p.Name), StringComparer.OrdinalIgnoreCase);
                        foundGames = new List<FoundGame>();
                        foreach (FoundGame g in found)
                        {
                            // A game is skipped if its name or any of its exes is already taken;
                            // the new game's name and exes are then added to the sets, so a later
                            // duplicate within the same scan is dropped too.
                            if (haveNames.Contains(g.Name) || g.Exes.Any((string x) => haveExes.Contains(x))) continue;
                            foundGames.Add(g); haveNames.Add(g.Name); foreach (string x in g.Exes) haveExes.Add(x);
                        }
                        gameList.Items.Clear();
                        // Items are added in foundGames order and ticked by default, which keeps
                        // the index pairing that BuildConfig uses.
                        foreach (FoundGame g in foundGames) gameList.Items.Add(g.ToString(), true);
                        // One less than the profile count, the same one-profile baseline that
                        // BuildConfig and Finish compare against with Count > 1. For example, 4
                        // profiles show "plus 3 you already have".
                        int existing = engine.Cfg.Profiles.Count - 1;
                        gamesStatus.Text = foundGames.Count + " game(s) found" + (existing > 0 ? " (plus " + existing + " you already have - kept)" : string.Empty) + ".";
                    });
                }
                catch { }
            }) { IsBackground = true };
            thread.Start();
        }
        /// <summary>
        /// Puts the status text to the left of the two buttons on one row, and lets the list fill
        /// the rest of the page height.
        /// </summary>
        private void LayoutGames()
        {
            Panel page = pages[3];
            int width = page.ClientSize.Width - (int)(10f * scale);
            int y = (int)(10f * scale);
            gamesTitle.SetBounds(0, y, width, (int)(40f * scale)); y += (int)(48f * scale);
            gamesText.SetBounds(0, y, width, TextHeight(gamesText, width)); y += gamesText.Height + (int)(6f * scale);
            int btnW = (int)(220f * scale), btnH = (int)(40f * scale);
            gamesStatus.SetBounds(0, y, width - 2 * btnW - (int)(20f * scale), btnH);
            rescanGamesButton.SetBounds(width - 2 * btnW - (int)(10f * scale), y, btnW, btnH);
            addFolderButton.SetBounds(width - btnW, y, btnW, btnH);
            y += btnH + (int)(10f * scale);
            gameList.SetBounds(0, y, width, page.ClientSize.Height - y - (int)(4f * scale));
        }

        // STEP 5
        private void BuildReady()
        {
            Panel page = pages[4];
            readyTitle = AddLabel(page, "Ready", 18f, true);
            readyText = AddLabel(page, "This is the plan for your PC. Press Finish to save it; change anything later with Edit profiles, or run Setup again from the sidebar.", 10.5f, false, IconFactory.MutedText);
            planBox.Multiline = true; planBox.ReadOnly = true; planBox.ScrollBars = ScrollBars.Vertical; planBox.WordWrap = true; planBox.BackColor = Ui.TileBack; planBox.ForeColor = IconFactory.TextColor; planBox.BorderStyle = BorderStyle.None;
            planBox.Font = new Font("Consolas", 10.5f);
            page.Controls.Add(planBox);
            autostartBox.Text = "Start EveryRig™ with Windows (in the tray)"; autostartBox.Checked = true; autostartBox.AutoSize = true; autostartBox.ForeColor = IconFactory.TextColor;
            selfTestBox.Text = "Test every profile now (applies each one for a few seconds and checks it took - about 5 s per profile)"; selfTestBox.Checked = true; selfTestBox.AutoSize = false; selfTestBox.ForeColor = IconFactory.TextColor;
            page.Controls.Add(autostartBox); page.Controls.Add(selfTestBox);
        }
        /// <summary>
        /// Fills the recap by building a config from the current choices, so nothing is saved here.
        /// </summary>
        private void ShowPlan()
        {
            if (hw == null) return;
            AppConfig cfg = BuildConfig();
            StringBuilder sb = new StringBuilder();
            // Windows text boxes break lines only on CRLF, so the explanation's bare newlines are
            // converted.
            sb.AppendLine(Tuner.Explain(hw, cfg).Replace("\n", "\r\n"));
            // Everything except the desktop profile is listed as a game.
            List<Profile> games = cfg.Profiles.Where((Profile x) => x != cfg.Desktop).ToList();
            sb.AppendLine("\r\nGames (" + games.Count + "):");
            // Names are padded to 38 characters; in the fixed-width Consolas font this lines the
            // stage names up in one column.
            foreach (Profile p in games) sb.AppendLine("   " + p.Name.PadRight(38) + " " + p.Stage);
            planBox.Text = sb.ToString();
            // Puts the caret at the start with nothing selected.
            planBox.Select(0, 0);
        }

        /// <summary>
        /// Builds the new config from hw and the three choices, then adds a profile for each ticked
        /// game and gives those profiles their starting stages. Called by ShowPlan for the preview
        /// and by Finish for the result.
        /// </summary>
        private AppConfig BuildConfig()
        {
            // Treats the PC as already set up when a previous setup finished or profiles exist
            // beyond the first; only then is the current config passed to Tuner.Build, otherwise
            // null.
            bool added = engine.Cfg.Settings.SetupVersion > 0 || engine.Cfg.Profiles.Count > 1;
            AppConfig cfg = Tuner.Build(hw, new SetupChoices { Sims = simsFocus, Level = tuneLevel, Headset = headset, PcName = pcNameBox.Text.Trim() }, added ? engine.Cfg : null);
            cfg.Settings.ExtraLibraryFolders = new List<string>(extraFolders);
            List<Profile> sel = new List<Profile>();
            // Row i is tied to foundGames[i]; the loop stops at the shorter of the two counts.
            for (int i = 0; i < foundGames.Count && i < gameList.Items.Count; i++) if (gameList.GetItemChecked(i)) sel.Add(cfg.AddScannedGame(foundGames[i]));
            AppConfig.AssignRecommended(cfg, sel);     // each game its own starting stage
            return cfg;
        }

        /// <summary>
        /// Reserves an 84-pixel scaled strip at the bottom for the checkboxes; the plan box takes
        /// the remaining height.
        /// </summary>
        private void LayoutReady()
        {
            Panel page = pages[4];
            int width = page.ClientSize.Width - (int)(10f * scale);
            int y = (int)(10f * scale);
            readyTitle.SetBounds(0, y, width, (int)(40f * scale)); y += (int)(48f * scale);
            readyText.SetBounds(0, y, width, TextHeight(readyText, width)); y += readyText.Height + (int)(8f * scale);
            int bottomH = (int)(84f * scale);
            planBox.SetBounds(0, y, width, page.ClientSize.Height - y - bottomH);
            autostartBox.Location = new Point(0, page.ClientSize.Height - bottomH + (int)(10f * scale));
            selfTestBox.SetBounds(0, page.ClientSize.Height - bottomH + (int)(42f * scale), width, (int)(34f * scale));
        }

        /// <summary>
        /// Press of Finish: it refuses while the hardware scan is missing or a game scan is
        /// running, otherwise builds the final config and closes the dialog with OK.
        /// </summary>
        private void Finish()
        {
            if (hw == null) return;
            if (scanningGames) return;                      // a scan is still adding games - let it finish
            Result = BuildConfig();
            Autostart = autostartBox.Checked;
            // Self-test is requested only when the box is ticked, there is more than one profile,
            // and either the GPU or the CPU can be tuned.
            RunSelfTest = selfTestBox.Checked && Result.Profiles.Count > 1 && (hw.GpuTuning || hw.CpuTunable);
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
