/*
 * Main window of a tray app that tunes graphics card and CPU settings for each game or program.
 * The left column shows live GPU and CPU gauges, refreshed from the engine's Sampled event, above
 * a log box fed by its Logged event. The right column holds the profile picker, the stage grid and
 * the launch, utility and toggle buttons. A stage or setting chosen here is written to the
 * selected profile in eng.Cfg, saved with Store.SaveConfig, and pushed to the engine when that
 * profile is active. Slow work (resolving launch paths, scanning, building reports, reading the
 * startup task) runs on background threads and returns via BeginInvoke, while the loading flag
 * keeps change handlers quiet as ReloadProfiles rewrites controls.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Management;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace BeastTuner
{
    /// <summary>
    /// The form keeps view state only: which profile row is picked, whether the grid edits the
    /// monitor or VR stage, and flags for work in flight. Profile data and most settings live in
    /// eng.Cfg and are persisted through Store.SaveConfig.
    /// </summary>
    public class Dashboard : Form
    {
        /// <summary>
        /// Engine behind nearly every button: it owns the config, the active profile, sampling,
        /// logging and the apply / revert calls.
        /// </summary>
        readonly Engine eng;
        readonly TrayContext tray;
        /// <summary>
        /// True while ReloadProfiles or ReadAutostart sets controls from code. The toggle and combo
        /// handlers check it so values loaded into the controls are not saved back or applied
        /// again.
        /// </summary>
        bool loading;

        CardLabel gpuCard, gpuLimit, cpuCard, cpuPreset, headCard;
        CardLabel stageLine, safeLine;
        Label hdrMode;
        /// <summary>
        /// Gauges draw a value against a maximum plus a text and colour (Set takes value, max,
        /// text, colour). Tiles only show a text in a colour.
        /// </summary>
        Gauge gHot, gLoad, gPwr, cHot, cLoad, cThread;
        Tile tClk, tMem, tFan, tVram, tFps, tCClk, tCPwr, tRam, tLimit, tCpuFan;
        DarkCombo combo;
        /// <summary>
        /// One button per stage name, in the order RefreshStageButtons builds. Each button's Tag
        /// holds its stage name, and the first one is always "auto".
        /// </summary>
        readonly List<BigButton> stageButtons = new List<BigButton>();
        BigButton monitorBtn, vrBtn;
        CardLabel stageHdr;
        /// <summary>
        /// Whether the stage grid currently shows and edits the VR stage (true) or the monitor
        /// stage (false) of the selected game.
        /// </summary>
        bool vrModeUi;
        ButtonGrid stageGrid;
        BigButton launchBtn, addonsBtn, apply, fansBtn, overlayBtn;

        TelemetryOverlay overlay;
        VStack actVStack;

        ToggleSwitch tDetect, tAuto, tFreeRam, tVr, tRgb;
        BigButton testBtn, safeResetBtn, helpBtn;
        TextBox logBox;
        string cpuModel = "CPU";
        /// <summary>
        /// Set by the Resize handler once the startup bounds are placed, and applied again on the
        /// first Shown. Public so the owner can read or preset it.
        /// </summary>
        public bool PreferMaximized = true;
        /// <summary>
        /// Index of the last real profile row that was selected. Heading rows never get stored
        /// here, and the heading-skip logic uses it to tell the direction of travel.
        /// </summary>
        int lastSel;
        /// <summary>
        /// True only for the message in which a key press or wheel turn changed the selection;
        /// MarkKeyNav sets it and a queued EndKeyNav clears it.
        /// </summary>
        bool keyNav;
        /// <summary>
        /// Runs parallel to combo.Items, index for index. A null entry marks a group heading row,
        /// so every index into the combo maps straight to a profile or to null.
        /// </summary>
        readonly List<Profile> selectItems = new List<Profile>();
        BigButton updateBtn;
        /// <summary>
        /// Visibility last given to the update row: -1 means not yet set, 0 hidden, 1 shown. The
        /// first RefreshUpdateButton call therefore always applies a state.
        /// </summary>
        int updateShown = -1;
        readonly ToolTip tip = new ToolTip { AutoPopDelay = 30000, InitialDelay = 450, ReshowDelay = 150 };
        Action showCpuList;             // the Settings window's "CPU list" button
        /// <summary>
        /// Last state read from or written to the startup task. autostartKnown stays false until a
        /// read or write succeeds, and until then ReloadProfiles leaves the switch alone.
        /// </summary>
        bool autostartOn, autostartKnown;
        /// <summary>
        /// Set while the launch path is being looked up and while the engine reports a countdown
        /// label. It blocks a second launch and stops UpdateTuneButtons from overwriting the
        /// countdown text.
        /// </summary>
        bool launchInProgress;
        /// <summary>
        /// Kept so a Retry result from either scan dialog can start the same scan again with the
        /// same button.
        /// </summary>
        Button scanButton;
        /// <summary>
        /// Public help-topic list, reused by the help button's tooltip and by the message shown
        /// once the report zip is ready.
        /// </summary>
        public const string ClaudeHelpTopics =
            "  • Stutter or low fps in a game - which stage and in-game settings to change\n" +
            "  • Crashes or driver resets - what to back off\n" +
            "  • Running hot or loud - a cooler stage or fan setting\n" +
            "  • Whether your GPU / CPU can safely go further\n" +
            "  • Best settings for VR and sims (Quest, Virtual Desktop, SteamVR)\n" +
            "  • Your PC check and session reports, in plain words\n";
        /// <summary>
        /// Name of the active profile at the last OnProfileChanged call. It starts null, so the
        /// first call always counts as a change.
        /// </summary>
        string shownProfile;

        /// <summary>
        /// Builds the whole layout, wires every handler and subscribes to engine and static events.
        /// The Disposed handler below undoes those subscriptions, so any new subscription needs a
        /// matching removal there.
        /// </summary>
        public Dashboard(Engine e, TrayContext t)
        {
            eng = e; tray = t;
            // Window title is the branded PC name plus the assembly version cut to three parts
            // (major.minor.build). The same expression is repeated after a license change and
            // after Reload.
            Text = Brand.Title(eng.Cfg.Settings.PcName) + "   " + Assembly.GetExecutingAssembly().GetName().Version.ToString(3);
            Icon = IconFactory.LoadAppIcon(0);
            AutoScaleDimensions = new SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;
            // Design size in 96-DPI units; with AutoScaleMode.Dpi it is scaled on larger DPI
            // settings, and MinimumSize keeps the two-column layout from collapsing.
            ClientSize = new Size(1120, 810);
            MinimumSize = new Size(960, 640);
            // Start maximized; once shown, the normal bounds are an inset of the working area.
            WindowState = FormWindowState.Maximized;
            // Captured by the Shown handler so the inset bounds are placed only once, even if the
            // form is shown again after being hidden to the tray.
            bool startupBoundsDone = false;
            Shown += delegate
            {
                if (startupBoundsDone) return;
                startupBoundsDone = true;
                // Uses the working area of the screen the form is on, so the taskbar is excluded.
                Rectangle wa = Screen.FromControl(this).WorkingArea;
                StartPosition = FormStartPosition.Manual;
                // 3/40 (7.5 %) margin on each side plus 85 % size centres the window: for a 1920 x
                // 1040 working area this gives left 144, top 78, width 1632, height 884.
                Bounds = new Rectangle(wa.Left + wa.Width * 3 / 40,
                                       wa.Top + wa.Height * 3 / 40,
                                       wa.Width * 85 / 100,
                                       wa.Height * 85 / 100);
                // Assigning Bounds leaves the form in the normal state, so maximizing again keeps
                // the inset rectangle as the restore size while honouring the saved preference.
                if (PreferMaximized) WindowState = FormWindowState.Maximized;
            };
            Resize += delegate
            {
                // Records the user's maximized / normal choice, but only after startup placement
                // and while visible and not minimized, so the startup resize and minimizing do not
                // overwrite it.
                if (startupBoundsDone && Visible && WindowState != FormWindowState.Minimized)
                    PreferMaximized = WindowState == FormWindowState.Maximized;
            };
            BackColor = IconFactory.Background; ForeColor = IconFactory.TextColor;
            Font = new Font("Segoe UI", 9.5F);

            // Runs one WMI query during construction; the result only feeds the CPU card title.
            cpuModel = DetectCpuModel();

            // Two columns: the left one takes the remaining width, the right one is an absolute
            // width that the Layout handler below keeps adjusted.
            TableLayoutPanel root = new TableLayoutPanel
            {
                Dock = DockStyle.Fill, Padding = new Padding(10), BackColor = IconFactory.Background,
                ColumnCount = 2, RowCount = 1
            };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 340));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            Controls.Add(root);

            // Keep the controls column about a third of the form width, between 300 and 360 px (scaled).
            root.Layout += delegate
            {
                // Example: at 150 % scaling with a root 1200 px wide, 34 % is 408, clamped between
                // 450 and 540, so the column becomes 450 px. At 100 % and 1000 px the 340 px share
                // sits inside 300-360 and is used as is.
                float s = Ui.DpiScale(this);
                float col = Math.Max(300 * s, Math.Min(360 * s, root.ClientSize.Width * 0.34F));
                if (Math.Abs(root.ColumnStyles[1].Width - col) <= 1F)
                    return;

                // Only assign when it really changed, so the layout does not keep re-running.
                root.ColumnStyles[1].Width = col;
            };

            TableLayoutPanel left = new TableLayoutPanel
            {
                Dock = DockStyle.Fill, Margin = new Padding(0),
                ColumnCount = 1, RowCount = 3, BackColor = IconFactory.Background
            };
            // GPU card, CPU card and log share the left column 39 / 39 / 22 percent of its height.
            left.RowStyles.Add(new RowStyle(SizeType.Percent, 39F));
            left.RowStyles.Add(new RowStyle(SizeType.Percent, 39F));
            left.RowStyles.Add(new RowStyle(SizeType.Percent, 22F));
            root.Controls.Add(left, 0, 0);

            gHot = new Gauge { Caption = "Temperature", Color = IconFactory.TopRowColor };
            gLoad = new Gauge { Caption = "Load", Color = IconFactory.TopRowColor };
            gPwr = new Gauge { Caption = "Power", Color = IconFactory.TopRowColor };
            tClk = new Tile { Caption = "Core clock" }; tMem = new Tile { Caption = "Memory clock" }; tFan = new Tile { Caption = "Fan" };
            tVram = new Tile { Caption = "VRAM used" }; tFps = new Tile { Caption = "Frame rate" };
            gpuCard = new CardLabel("●  GPU", 13F, true, IconFactory.TopRowColor);
            gpuLimit = new CardLabel("", 10F, false, IconFactory.MutedText);
            // GaugeCard takes a title line, a subtitle line, three gauges and five tiles; the
            // subtitle here is the "held back by" text set in OnSample.
            GaugeCard gpuCardPanel = new GaugeCard(gpuCard, gpuLimit, new[] { gHot, gLoad, gPwr },
                                                   new[] { tClk, tMem, tFan, tVram, tFps });
            gpuCardPanel.Dock = DockStyle.Fill; gpuCardPanel.Margin = new Padding(0, 0, 5, 5);
            left.Controls.Add(gpuCardPanel, 0, 0);

            cHot = new Gauge { Caption = "Temperature", Color = IconFactory.BottomRowColor };
            cLoad = new Gauge { Caption = "Busy", Color = IconFactory.BottomRowColor };
            cThread = new Gauge { Caption = "Busiest thread", Color = IconFactory.BottomRowColor };
            tCClk = new Tile { Caption = "Clock (effective)" }; tCPwr = new Tile { Caption = "CPU power" }; tRam = new Tile { Caption = "RAM used" };
            tLimit = new Tile { Caption = "Bottleneck" }; tCpuFan = new Tile { Caption = "Fan / pump rpm" };
            // The model is appended only when DetectCpuModel found a name; with its "CPU" fallback
            // the title stays plain.
            cpuCard = new CardLabel("●  CPU" + (cpuModel != "CPU" ? "  ·  " + cpuModel : ""),
                                    13F, true, IconFactory.BottomRowColor);
            cpuPreset = new CardLabel("", 10F, false, IconFactory.MutedText);
            GaugeCard cpuCardPanel = new GaugeCard(cpuCard, cpuPreset, new[] { cHot, cLoad, cThread },
                                                   new[] { tCClk, tCPwr, tRam, tCpuFan, tLimit });
            cpuCardPanel.Dock = DockStyle.Fill; cpuCardPanel.Margin = new Padding(0, 5, 5, 5);
            left.Controls.Add(cpuCardPanel, 0, 1);

            RoundPanel logPanel = new RoundPanel();
            logPanel.Dock = DockStyle.Fill; logPanel.Padding = new Padding(12, 10, 6, 10); logPanel.Margin = new Padding(0, 5, 5, 0);
            logPanel.Fill = Color.FromArgb(0x10, 0x11, 0x15);
            // Read-only and filled only by code: the backlog copied at the end of the constructor
            // plus each line passed to AppendLogLine.
            logBox = new TextBox
            {
                Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill,
                BackColor = Color.FromArgb(0x10, 0x11, 0x15), ForeColor = Color.FromArgb(0xAF, 0xB4, 0xC0),
                Font = new Font("Consolas", 9F), BorderStyle = BorderStyle.None
            };
            logPanel.Controls.Add(logBox);
            left.Controls.Add(logPanel, 0, 2);

            RoundPanel rightPanel = new RoundPanel();
            rightPanel.Dock = DockStyle.Fill;
            rightPanel.Padding = new Padding(16, 16, 12, 12);
            rightPanel.Margin = new Padding(5, 0, 0, 0);
            root.Controls.Add(rightPanel, 1, 0);

            // Rows are added to this stack in display order. The field is kept because
            // ReloadProfiles, RefreshUpdateButton and RefreshStageButtons later show, hide or
            // resize rows by control.
            actVStack = new VStack { Dock = DockStyle.Fill };
            VStack v = actVStack;
            rightPanel.Controls.Add(v);

            hdrMode = new Label { Font = new Font("Segoe UI Semibold", 9.5F), Padding = new Padding(8, 0, 8, 0) };
            headCard = new CardLabel("Desktop", 16F, true, IconFactory.TextColor);
            stageLine = new CardLabel("", 9.5F, false, IconFactory.MutedText);
            safeLine = new CardLabel("", 9.5F, false, IconFactory.Warning);

            updateBtn = new BigButton("Update available", "⬇");
            updateBtn.FontPt = 10.5F; updateBtn.Primary = true;
            updateBtn.FillColor = Color.FromArgb(0x26, 0x84, 0x4A);
            updateBtn.Click += delegate
            {
                // Runs only when a tray context exists; the installer is handed the tray's
                // Shutdown so the app can close for the install.
                if (TrayContext.Current != null) Updater.Install(this, TrayContext.Current.Shutdown);
            };

            safeResetBtn = new BigButton("Allow overclocks again", "⚠");
            safeResetBtn.FontPt = 10.5F;
            safeResetBtn.Click += delegate
            {
                // Leaving safe mode needs an explicit Yes. After it, the tray icon, profile list
                // (which hides the safe-mode rows) and header are refreshed in that order.
                if (MessageBox.Show(this,
                        "Only do this once you know why the PC rebooted (see the log / CSV). Re-enable overclocks?",
                        "TellaVan™", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
                eng.SetSafeMode(false);
                tray.RefreshIcon();
                ReloadProfiles();
                UpdateHeader(eng.Last);
            };

            combo = new DarkCombo { Font = new Font("Segoe UI", 12F) };
            // Row height and drop-down width follow DPI: at 150 % scaling they become 42 and 510
            // px.
            combo.ItemHeight = (int)(28 * Ui.DpiScale(this));
            combo.DropDownWidth = (int)(340 * Ui.DpiScale(this));

            stageGrid = new ButtonGrid { Columns = 3, RowH = 34 };

            launchBtn = new BigButton("Launch game", "▶");
            launchBtn.Primary = true; launchBtn.FontPt = 12.5F;
            launchBtn.Click += delegate
            {
                // Both flags are needed. launchInProgress alone also covers the background path
                // lookup, when the engine has nothing to cancel; such a click falls through to
                // LaunchSelected, which returns at once.
                if (launchInProgress && eng.LaunchPending)
                {
                    eng.CancelLaunch();
                    launchInProgress = false;
                    UpdateTuneButtons();
                    return;
                }
                LaunchSelected(false);
            };
            // Right-click skips the automatic lookup and asks for the game file first.
            launchBtn.MouseUp += delegate(object s, MouseEventArgs ev) { if (ev.Button == MouseButtons.Right) LaunchSelected(true); };
            apply = new BigButton("No tune", "▷");
            apply.FontPt = 11F;
            apply.Click += delegate
            {
                // The button has two roles. During a stock (untuned) run it switches the tune on
                // in the running game; otherwise it starts the selected game untuned, unless a
                // launch is already under way.
                if (eng.StockRunActive)
                {
                    eng.ApplyTuneNow("'Apply tune' clicked");
                    UpdateTuneButtons();
                    return;
                }
                if (!launchInProgress)
                    LaunchSelected(false, true);
            };
            addonsBtn = new BigButton("Add-ons", "➕");
            addonsBtn.FontPt = 11F;
            addonsBtn.Click += delegate
            {
                Profile p = Selected();
                // The Desktop profile has no game to start, so it gets no add-ons; the feature
                // also goes through the Pro gate.
                if (p == null || p == eng.Cfg.Desktop) return;
                if (!ProGate.Check(this, eng, "Launching a game with its add-ons")) return;
                new AddonsForm(eng, p).ShowDialog(this);
                UpdateTuneButtons();
            };
            SetTip(addonsBtn, "Mods and tools that start with this game - TeamSpeak, map tools, mods, anything. Each gets its own timer (before or after the game) and can close with the game.");
            SetTip(apply, "Starts the selected game ONCE with nothing tuned: graphics card and CPU at stock clocks, voltages and power limits (fans, monitoring and the heat guard keep working). Use it when a game crashes at start-up with its tune. Once the game has loaded, this button turns into 'Apply tune' - click it (best in the game's menu) to switch the tune on without restarting the game.");
            SetTip(launchBtn, "Starts the selected game plus its add-ons, as the normal user (Steam, Microsoft Store, DCS or its folder). Its profile turns on when the game starts. While it counts down, click again to cancel. Right-click: pick a different game file.");
            AcceptButton = launchBtn;   // plain Enter (while no other button has keyboard focus) launches the game

            BigButton desktopBtn = new BigButton("Back to desktop", "⌂");
            desktopBtn.FontPt = 11F;
            fansBtn = new BigButton("Fans 100%", "❄");
            fansBtn.FontPt = 11F;
            BigButton scanBtn = Btn("Scan games", "⌕");
            BigButton addBtn = Btn("Add game / app", "⊕");
            testBtn = Btn("Test all", "✓");
            BigButton pcCheckBtn = Btn("PC check", "⚙");
            BigButton logsBtn = Btn("Logs", "☰");
            BigButton historyBtn = Btn("Tune history", "◷");
            BigButton editProfilesBtn = Btn("Edit profiles", "✎");
            BigButton reloadBtn = Btn("Reload", "↻");
            BigButton cpuListBtn = Btn("CPU list", "▣");
            overlayBtn = Btn("Overlay", "▣");
            BigButton settingsBtn = Btn("Settings", "☸");
            BigButton deleteBtn = Btn("Delete profile", "✕");
            tDetect = new ToggleSwitch("Auto-detect games");
            tAuto = new ToggleSwitch("Start with Windows");
            tFreeRam = new ToggleSwitch("Auto free RAM in games");
            tVr = new ToggleSwitch("VR hotkeys + voice");
            tRgb = new ToggleSwitch("Pause RGB in games");
            BigButton bFree = Btn("Free RAM", "♻");
            BigButton memBtn = Btn("VRAM & cache", "▤");
            BigButton setupBtn = Btn("Setup", "⚒");
            helpBtn = Btn("Help from Claude", "✉");

            // Each row's first number is a height in logical (96-DPI) units; the combo row divides
            // the combo's real pixel height by the DPI scale to get back to that unit, then adds
            // 2.
            v.AddLead(34, 0, hdrMode, headCard);
            v.Add(20, 2, stageLine);
            v.Add(38, 8, safeLine);
            v.Add(38, 4, safeResetBtn);
            v.Add(38, 6, updateBtn);
            v.AddSplit((int)(combo.Height / Ui.DpiScale(this)) + 2, 10, combo, addonsBtn, 100);
            v.SetFixed(combo);
            v.AddSplit(42, 6, launchBtn, apply, 100);

            stageHdr = new CardLabel("Overclock stage  (GPU + CPU)", 10F, false, IconFactory.MutedText);
            monitorBtn = new BigButton("Monitor", "");
            monitorBtn.FontPt = 9F;
            vrBtn = new BigButton("VR", "");
            vrBtn.FontPt = 9F;
            monitorBtn.Click += delegate { SetVrMode(false); };
            vrBtn.Click += delegate { SetVrMode(true); };
            SetTip(monitorBtn,
                "Show and edit the monitor tune. On the game that's running now, this also " +
                "switches it to the monitor tune - until you put a headset on or take it off; " +
                "then the app switches by itself again.");
            SetTip(vrBtn,
                "Show and edit the VR tune (headset on). On the game that's running now, this " +
                "also switches it to the VR tune - until the headset state changes; then the " +
                "app switches by itself again. The app normally does this by itself about 10 s " +
                "after the headset connects.");
            // Header text shares its row with the Monitor / VR switches, which only work for game
            // profiles (see RefreshStageButtons).
            v.AddSplit(26, 10, stageHdr, monitorBtn, vrBtn, 74);
            // Starting height only; RefreshStageButtons sets the grid row to the grid's
            // LogicalHeight whenever the set of stage buttons changes.
            v.Add(114, 4, stageGrid);
            v.Add(38, 10, desktopBtn, fansBtn);
            v.Add(30, 10, scanBtn, addBtn);
            v.Add(30, 4, testBtn, pcCheckBtn);
            v.Add(30, 4, logsBtn, historyBtn);
            v.Add(30, 4, editProfilesBtn, overlayBtn);
            v.Add(30, 4, reloadBtn, settingsBtn);
            v.Add(30, 4, deleteBtn, bFree);
            v.Add(30, 4, memBtn, setupBtn);
            v.Add(30, 4, helpBtn);
            v.Add(24, 8, tDetect);
            v.Add(24, 2, tAuto);
            v.Add(24, 2, tFreeRam);
            v.Add(24, 2, tVr);

            // Picking a heading row never selects a profile: the handler moves the selection to a
            // real row and returns, and that second change runs this handler again.
            combo.SelectedIndexChanged += delegate
            {
                int i = combo.SelectedIndex;
                // Heading rows are the null entries in selectItems; any other index is a real
                // profile.
                if (i >= 0 && i < selectItems.Count && selectItems[i] == null)
                {
                    // A group heading was picked: move on to a real row.
                    if (!keyNav)
                    {
                        // Mouse pick: go to the row under the heading, else back to the last real
                        // row. Example with rows [Desktop, heading, GameA, GameB, heading, ProgX]:
                        // clicking index 1 selects 2 (GameA).
                        int to = i + 1 < selectItems.Count && selectItems[i + 1] != null
                            ? i + 1
                            : Math.Max(0, Math.Min(lastSel, selectItems.Count - 1));
                        // Guards against landing on the same heading again, which would loop back
                        // into this branch.
                        if (to == i) to = Math.Max(0, i - 1);
                        combo.SelectedIndex = to;
                        return;
                    }
                    // Keyboard or wheel: keep moving the way the user was going. Same rows: from
                    // GameB (lastSel 3) down to index 4 continues to 5 (ProgX); from ProgX
                    // (lastSel 5) up to 4 continues to 3 (GameB).
                    bool up = i < lastSel && i > 0;
                    combo.SelectedIndex = up ? i - 1 : (i + 1 < selectItems.Count ? i + 1 : Math.Max(0, i - 1));
                    return;
                }
                lastSel = i;
                // While loading, ReloadProfiles calls RefreshStageButtons itself after the list is
                // complete, so it is skipped here.
                if (!loading) RefreshStageButtons();
                UpdateTuneButtons();
            };
            // Both events flag the selection change they lead to as keyboard or wheel travel; see
            // MarkKeyNav for how long the flag lasts.
            combo.KeyDown += delegate { MarkKeyNav(); };
            combo.MouseWheel += delegate { MarkKeyNav(); };
            // Reloading with keepSelection true moves the picker to whatever profile is active
            // after the switch.
            desktopBtn.Click += delegate { eng.UserBackToDesktop(); tray.RefreshIcon(); ReloadProfiles(true); };
            // Toggles the engine's fan override, then repaints the button from eng.FansMax rather
            // than from the click.
            fansBtn.Click += delegate { eng.SetFansMax(!eng.FansMax); RefreshFans(); };
            SetTip(fansBtn, "All fans to 100%: GPU fans + every motherboard / AIO fan TellaVan™ can control. Click again to hand them back to their curves.");
            tDetect.CheckedChanged += delegate
            {
                // Repaints even while loading, since the switch is drawn by hand; only the user
                // path below saves settings.
                tDetect.Invalidate();
                if (loading) return;
                eng.Cfg.Settings.AutoDetect = tDetect.Checked;
                // A user change to auto-detect also clears the engine's Manual flag before the
                // config is saved.
                eng.Manual = false;
                Store.SaveConfig(eng.Cfg);
                eng.Log("Auto-detect " + (tDetect.Checked ? "ON" : "OFF"));
            };
            tAuto.CheckedChanged += delegate
            {
                tAuto.Invalidate();
                if (loading) return;
                // SetAutostart returns success. On success the new state is remembered; on failure
                // the real task state is read back, so the switch does not show a state that was
                // not set.
                bool ok = SystemOps.SetAutostart(tAuto.Checked);
                eng.Log(!ok ? "Could not change the startup task."
                            : "Start with Windows " + (tAuto.Checked ? "enabled (Task Scheduler, runs as admin without a prompt)." : "disabled."));
                if (ok) { autostartOn = tAuto.Checked; autostartKnown = true; }
                else RefreshAutostart();
            };
            // First read of the startup task happens on Load, off the UI thread (see
            // RefreshAutostart).
            Load += delegate { RefreshAutostart(); };
            bFree.Click += delegate
            {
                // The button is disabled until the engine's callback arrives, so repeated clicks
                // cannot start overlapping frees.
                if (!bFree.Enabled) return;
                bFree.Enabled = false;
                eng.FreeRamAsync("button", delegate(string msg)
                {
                    // The callback is marshalled to the UI thread to re-enable the button; if
                    // BeginInvoke throws, for example when the form's handle is gone, the result
                    // is still shown through the tray.
                    try { BeginInvoke((Action)(delegate { bFree.Enabled = true; tray.ShowFreeRamResult(msg); })); }
                    catch { tray.ShowFreeRamResult(msg); }
                });
            };
            SetTip(bFree, "Empty Windows' standby cache now - running programs keep their memory. The result is shown when it's done and goes to the log.");
            memBtn.Click += delegate
            {
                using (MemoryForm f = new MemoryForm(eng)) f.ShowDialog(this);
            };
            SetTip(memBtn, "See which programs use GPU memory, free RAM, clear the shader cache.");
            tFreeRam.CheckedChanged += delegate { tFreeRam.Invalidate(); if (!loading) eng.SetAutoFreeRam(tFreeRam.Checked); };
            tRgb.CheckedChanged += delegate
            {
                tRgb.Invalidate();
                if (!loading) eng.SetPauseRgb(tRgb.Checked);
            };
            SetTip(tRgb, "While a game runs, stop the Razer (Synapse / Chroma) and MSI Mystic Light lighting software, and start it again when you are back on the desktop. Mouse, keyboard and DPI keep working; Synapse-only macros are off while paused. Tray menu: pause / resume by hand.");
            tVr.CheckedChanged += delegate
            {
                tVr.Invalidate();
                if (loading) return;
                // One switch drives two settings: hotkeys and spoken replies are turned on and off
                // together, then saved and registered through the tray.
                eng.Cfg.Settings.VrHotkeys = tVr.Checked;
                // One switch for hands-free use; while it is on the app answers each hotkey by voice.
                eng.Cfg.Settings.VoiceFeedback = tVr.Checked;
                Store.SaveConfig(eng.Cfg);
                tray.SetHotkeys(tVr.Checked);
                if (tVr.Checked) eng.Speak("V R hotkeys on.", true); else eng.Log("VR hotkeys + voice: OFF");
            };
            SetTip(tVr, HotkeyTip());
            settingsBtn.Click += delegate { OpenSettings(); };
            SetTip(settingsBtn, "All options in one place: switches (frame-rate measuring, frame caps, laptop battery, fast GPU, tooltips...), temperature unit and limit, free-RAM level, VR hotkeys, per-game frame cap, export / import profiles, read me & terms.");
            // Refreshes the control dump file when the eng.Xtu connection reports Ok, then opens
            // whatever dump exists (possibly one written earlier); with no file at all it explains
            // instead. Errors while writing or opening are swallowed.
            showCpuList = delegate
            {
                string path = Path.Combine(Store.LogDir, "xtu-controls.txt");
                if (eng.Xtu != null && eng.Xtu.Ok)
                {
                    try
                    {
                        eng.Xtu.Refresh();
                        File.WriteAllText(path, eng.Xtu.Dump());
                    }
                    catch { }
                }
                if (File.Exists(path))
                {
                    try { Process.Start("notepad.exe", "\"" + path + "\""); } catch { }
                }
                else
                    MessageBox.Show(this, "Intel XTU isn't connected, so there's no CPU control list yet.", "TellaVan™");
            };
            pcCheckBtn.Click += delegate
            {
                using (PcHealthForm f = new PcHealthForm(eng)) f.ShowDialog(this);
            };
            setupBtn.Click += delegate { tray.RunSetup(this); };
            helpBtn.Click += delegate { SendReportToClaude(); };
            SetTip(setupBtn, "Run the setup wizard again: rescan the hardware and re-size every stage for it. Your games, add-ons and launch settings are kept.");
            SetTip(helpBtn, "Saves one zip on your desktop (hardware scan, profiles, session reports, logs and each game's settings files). Upload it at claude.ai (free plan works) and ask about:\n" + ClaudeHelpTopics);
            SetTip(hdrMode, "What is on right now: DESKTOP = stock, PLAYING = a game's profile is on, RUNNING = a program's profile is on (Add game / app), TESTING = self-test, SAFE MODE = overclocks off after a problem.");
            SetTip(headCard, "The profile that is on right now.");
            SetTip(combo, "Pick a game to launch it or to change its stage and add-ons. It jumps to the running game by itself.");
            SetTip(stageHdr, "Click a stage to save it for the selected game - applied at once if that game is running. Start low; go one step up after a few clean sessions. Hover a stage to see what it does.\n\nWhile the game runs this line says which tune is on and why: 'Headset: ...' = a headset session was found (VR tune), 'No headset seen' = monitor tune, 'Picked by you' = you pressed Monitor or VR (automatic again when the headset is put on or taken off).");
            SetTip(desktopBtn, "Stock settings now, even while a game runs. That game is not re-applied until you close it and start it again.");
            SetTip(scanBtn, "Finds installed games (Steam, Epic, Microsoft Store, GOG, Meta, DCS) and adds a profile for each one you tick.");
            SetTip(testBtn, "Self-test: applies every profile, checks the GPU / CPU really took each setting, then goes back to stock. About a minute - don't play meanwhile.");
            SetTip(pcCheckBtn, "Checks this PC for the things that cost more speed than any overclock: monitor below its best refresh rate, XMP off, old BIOS or graphics driver, full drive, background CPU hogs, slow network link, Windows gaming settings. Only looks - fix buttons open the right Windows page. Windows tweaks are in there too.");
            SetTip(logsBtn, "Opens the logs folder: events.log (everything the app did), a session report after every game, and 1-second CSV logs.");
            SetTip(historyBtn, "Browse per-game session reports and compare two saved runs side by side. Recommendations are informational and never change a profile.");
            SetTip(editProfilesBtn, "Opens profiles.json in Notepad - every setting the app uses. Save it, then press Reload. Claude's suggested edits go here.");
            SetTip(reloadBtn, "Reads profiles.json again after you edited it.");
            SetTip(cpuListBtn, "Lists every Intel XTU CPU control and its current value (Intel K CPUs with XTU only).");
            SetTip(overlayBtn, "Optional, non-injected desktop telemetry window. It stays off unless enabled, hides for hands-off / tune-safe games, and may not appear in exclusive fullscreen. Protected-game compatibility is not guaranteed.");
            SetTip(deleteBtn, "Deletes the selected game's profile - not the game. Scan games can add it back.");
            SetTip(tDetect, "On: a game's profile turns on when the game starts and off when it closes, however you start it. Off: nothing changes by itself.");
            SetTip(tAuto, "Starts TellaVan™ quietly in the tray when you sign in to Windows (no admin prompt).");
            // Tooltips that quote settings values (free-RAM level, temperature limit) are built
            // here and rebuilt after the Settings dialog closes.
            UpdateSettingTips();
            SetTip(gLoad, "How busy the GPU is. Near 100% in a game = GPU-bound: a higher stage or a lighter upscaler mode helps.");
            SetTip(gPwr, "GPU power draw and its power limit. Sitting at the limit = the undervolt stage gives more speed for the same power.");
            SetTip(tClk, "GPU core clock right now (the overclock is added on top of the card's own boost).");
            SetTip(tMem, "GPU memory clock right now.");
            SetTip(tFan, "GPU fan speed.");
            SetTip(tFps, "Real frames per second of the running game, measured with Intel PresentMon (Settings: Measure frame rate). After each game the session report adds 1% lows and stutter spikes. VR games that draw straight into the headset show '-' - with the VR frame-rate add-on on (Settings) and the VR light lit, the big number is the rate your headset shows (the same as Virtual Desktop's counter) and the line above it is what the game itself renders - the headset fills in the difference (reprojection / motion smoothing).");
            SetTip(tVram, "Graphics memory in use. Close to the card's total = stutter or crashes: lower textures or remove heavy mods / injectors.");
            SetTip(cHot, "CPU temperature.");
            SetTip(cLoad, "Average load over all CPU threads - usually low in games even when the CPU is the limit.");
            SetTip(cThread, "Load of the busiest single thread. Near 100% while the GPU is not full = CPU-bound (typical in sims): use 'sim' and lower CPU-heavy game settings (LOD, traffic, shadows).");
            SetTip(tCClk, "Real average CPU clock right now.");
            SetTip(tCPwr, "CPU power draw.");
            SetTip(tRam, "System memory in use.");
            SetTip(tCpuFan, "Fastest motherboard fan / pump speed (needs the PawnIO driver).");
            SetTip(tLimit, "What limits the frame rate right now: GPU, CPU, power limit, heat or VRAM. The session report after each game sums it up.");
            SetTip(gpuLimit, "What is holding the GPU back right now.");
            // All tooltips go through one ToolTip, so this one flag turns every hint on or off.
            tip.Active = eng.Cfg.Settings.ShowTooltips;
            editProfilesBtn.Click += OpenProfilesInNotepad;
            reloadBtn.Click += delegate { Reload(); };
            historyBtn.Click += delegate
            {
                using (SessionHistoryForm f = new SessionHistoryForm()) f.ShowDialog(this);
            };
            overlayBtn.Click += delegate { ToggleOverlay(); };
            scanBtn.Click += delegate { ScanForNewGames(scanBtn); };
            addBtn.Click += delegate { AddGameByHand(); };
            SetTip(addBtn, "Add one game or program by hand - pick its .exe. Known titles are sorted for you (Games or Programs) and start on their researched tune; for anything else you say which it is. It gets its own tune (stage) that switches on whenever it runs and off when it closes.");
            deleteBtn.Click += delegate { DeleteSelected(); };
            logsBtn.Click += OpenLogs;
            testBtn.Click += delegate { ConfirmSelfTest(); };

            // These engine subscriptions, plus the two static ones below, are removed in the
            // Disposed handler.
            eng.Sampled += OnSample;
            eng.Logged += AppendLogLine;
            eng.ProfileChanged += OnProfileChanged;
            // The license event's handler queues its work with BeginInvoke, and swallows the
            // exception BeginInvoke throws when the form has no handle yet or has been destroyed.
            Action licenseChanged = delegate
            {
                try
                {
                    BeginInvoke((Action)delegate
                    {
                        Text = Brand.Title(eng.Cfg.Settings.PcName) + "   " + Assembly.GetExecutingAssembly().GetName().Version.ToString(3);
                        // License changes can alter which stages are allowed, so the stage buttons
                        // and hotkeys are refreshed along with the title.
                        RefreshStageButtons();
                        tray.SetHotkeys(eng.Cfg.Settings.VrHotkeys);
                    });
                }
                catch { }
            };
            License.Changed += licenseChanged;
            // Closing the window only hides it; the app keeps running in the tray.
            FormClosing += delegate(object s, FormClosingEventArgs ev)
            {
                // Only a user close is turned into a hide; closes for other reasons, such as
                // Windows shutting down or the app exiting, go through.
                if (ev.CloseReason == CloseReason.UserClosing)
                {
                    ev.Cancel = true;
                    Hide();
                }
            };
            // Updater.Found and License.Changed are static events; without the removal below they
            // would keep calling into a disposed form.
            Updater.Found += OnUpdateFound;
            Disposed += delegate
            {
                eng.Sampled -= OnSample;
                eng.Logged -= AppendLogLine;
                eng.ProfileChanged -= OnProfileChanged;
                Updater.Found -= OnUpdateFound;
                License.Changed -= licenseChanged;
                // The overlay is a separate window, so it is closed and disposed with the
                // dashboard.
                if (overlay != null) { overlay.Close(); overlay.Dispose(); overlay = null; }
            };
            // Copies the engine's log backlog while holding the lock on that list; later lines
            // arrive one at a time through AppendLogLine.
            lock (eng.LogLines) logBox.Lines = eng.LogLines.ToArray();
            // Fills the picker, stage grid, switches and safe-mode rows before first show, then
            // syncs the overlay with the saved setting.
            ReloadProfiles();
            overlayBtn.Text = eng.Cfg.Settings.TelemetryOverlay ? "Overlay on" : "Overlay";
            RefreshOverlay();

            Shown += delegate
            {
                // Paints the latest sample at once instead of waiting for the next sampling tick,
                // and scrolls the log to its newest line.
                OnSample(eng.Last);
                logBox.SelectionStart = logBox.TextLength;
                logBox.ScrollToCaret();
                // After a detected hardware change, tunes stay off until Setup runs; the prompt
                // defaults to running it now.
                if (eng.State.HardwareReviewPending &&
                    MessageBox.Show(this,
                        "Your CPU or graphics card changed since TellaVan™ last ran. Tunes stay off (safe mode) until Setup is run again - it re-sizes every stage for the new hardware. Your games and settings are kept.\n\nRun Setup now?",
                        "TellaVan™", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1) == DialogResult.Yes)
                    tray.RunSetup(this);
            };
        }

        BigButton Btn(string text, string glyph)
        {
            // Secondary buttons: smaller font with left-aligned text, unlike the large centred
            // action buttons.
            BigButton b = new BigButton(text, glyph);
            b.FontPt = 10.5F; b.LeftAlign = true;
            return b;
        }

        /// <summary>
        /// Takes the first processor that has a non-empty name: returns the short model the regex
        /// finds, otherwise the raw name cut to 28 characters. With no WMI result or any exception
        /// it returns "CPU", which the CPU card treats as "no model".
        /// </summary>
        static string DetectCpuModel()
        {
            try
            {
                using (ManagementObjectSearcher s = new ManagementObjectSearcher("SELECT Name FROM Win32_Processor"))
                foreach (ManagementObject o in s.Get())
                {
                    string n = (o["Name"] as string ?? "").Trim();
                    // "Intel(R) Core(TM) i5-12400F CPU @ 2.50GHz" -> "i5-12400F";
                    // "Intel(R) Core(TM) Ultra 7 258V" -> "Ultra 7 258V"; "Ryzen 7 7800X3D 8-Core ..." -> "Ryzen 7 7800X3D".
                    Match m = Regex.Match(n, @"(i[3579]-\d{4,5}\w*|Ultra \d \d{3}\w*|Ryzen \d+ (PRO )?\d{4}\w*)");
                    if (m.Success) return m.Value;
                    // A 40-character name with no regex match shows as its first 28 characters.
                    if (n.Length > 0) return n.Length <= 28 ? n : n.Substring(0, 28);
                }
            }
            catch { }
            return "CPU";
        }

        static string ShortGpu(string gpuName)
        {
            // An empty or "?" name shows as plain "GPU"; any other name keeps everything except
            // the two removed words.
            if (string.IsNullOrEmpty(gpuName) || gpuName == "?") return "GPU";
            // "NVIDIA GeForce RTX 3070 Ti" -> "RTX 3070 Ti"
            return gpuName.Replace("NVIDIA ", "").Replace("GeForce ", "");
        }

        // Keyboard / wheel selection in the game list: group headings are skipped in the direction of travel.
        void MarkKeyNav()
        {
            // The queued EndKeyNav runs only after the current message is handled, so the
            // selection change caused by this key or wheel turn still sees keyNav true. If
            // BeginInvoke throws, the flag is dropped at once instead of staying stuck on.
            keyNav = true;
            try { combo.BeginInvoke(new Action(EndKeyNav)); }
            catch { keyNav = false; }
        }

        void EndKeyNav() { keyNav = false; }

        // ---- Profiles ----

        Profile Selected()
        {
            // Null for no selection, an out-of-range index, or a group heading row.
            int i = combo.SelectedIndex;
            return (i < 0 || i >= selectItems.Count) ? null : selectItems[i];
        }

        void ReloadProfiles() { ReloadProfiles(false); }

        /// <summary>
        /// Rebuilds the picker from the config and resyncs every switch and the safe-mode and
        /// update rows. With keepSelection the active profile is reselected; otherwise the previous
        /// pick, falling back to the active profile; the name is matched after the rebuild.
        /// </summary>
        void ReloadProfiles(bool keepSelection)
        {
            loading = true;
            Profile prev = Selected();
            string keep = keepSelection && eng.Active != null ? eng.Active.Name
                          : (prev == null ? (eng.Active == null ? "" : eng.Active.Name) : prev.Name);

            combo.Items.Clear(); selectItems.Clear();
            Profile desktop = eng.Cfg.Desktop;
            // Desktop and null entries are left out of the sorted list; the sort is culture-aware
            // and ignores case, so games and programs each appear A-Z.
            List<Profile> sorted = eng.Cfg.Profiles.Where(q => q != null && q != desktop)
                                      .OrderBy(q => q.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
            List<Profile> games = sorted.Where(q => !q.IsApp).ToList();
            List<Profile> programs = sorted.Where(q => q.IsApp).ToList();
            // Desktop is always the first row when it exists; a group heading is added only for a
            // non-empty group and shows its count, for example "Games (12)".
            if (desktop != null) { selectItems.Add(desktop); combo.Items.Add(desktop.Name); }
            if (games.Count > 0)
            {
                // The null keeps selectItems aligned with the heading item in combo.Items.
                selectItems.Add(null);
                combo.Items.Add(new ComboHeader("Games (" + games.Count + ")"));
                foreach (Profile q in games) { selectItems.Add(q); combo.Items.Add(q.Name); }
            }
            if (programs.Count > 0)
            {
                selectItems.Add(null);
                combo.Items.Add(new ComboHeader("Programs (" + programs.Count + ")"));
                foreach (Profile q in programs) { selectItems.Add(q); combo.Items.Add(q.Name); }
            }
            int sel = 0;
            // The last row whose name matches wins; with no match index 0 is used, which is
            // Desktop when it exists.
            for (int i = 0; i < selectItems.Count; i++) if (selectItems[i] != null && selectItems[i].Name == keep) sel = i;
            // Setting the index fires SelectedIndexChanged; since loading is true there, the stage
            // buttons are refreshed once on the next line instead.
            if (combo.Items.Count > 0) combo.SelectedIndex = sel;
            RefreshStageButtons();
            tDetect.Checked = eng.Cfg.Settings.AutoDetect;
            // Left untouched until the background read has reported the real startup-task state.
            if (autostartKnown) tAuto.Checked = autostartOn;
            tFreeRam.Checked = eng.Cfg.Settings.AutoFreeRam; tVr.Checked = eng.Cfg.Settings.VrHotkeys;
            tRgb.Checked = eng.Cfg.Settings.PauseRgbInGames;
            // Safe mode shows its reason line and the "Allow overclocks again" button; both rows
            // are hidden otherwise.
            safeLine.Text = !eng.State.SafeMode ? "" : "Overclocks are off. " + eng.State.SafeModeReason;
            actVStack.SetShown(safeLine, eng.State.SafeMode);
            actVStack.SetShown(safeResetBtn, eng.State.SafeMode);
            RefreshUpdateButton();
            UpdateTuneButtons();
            // Cleared before the overlay refresh, after all switches have been set.
            loading = false;
            overlayBtn.Text = eng.Cfg.Settings.TelemetryOverlay ? "Overlay on" : "Overlay";
            RefreshOverlay();
        }

        void RefreshOverlay()
        {
            // Overlay off: the window is closed and dropped. Overlay on: a new one is made if none
            // exists or the old one was disposed, then refreshed from the engine.
            if (!eng.Cfg.Settings.TelemetryOverlay)
            {
                if (overlay != null) { overlay.Close(); overlay.Dispose(); overlay = null; }
                return;
            }
            if (overlay == null || overlay.IsDisposed) overlay = new TelemetryOverlay(eng);
            overlay.RefreshFromEngine();
        }

        void ToggleOverlay()
        {
            // Turning the overlay on needs a confirmation that defaults to No; turning it off is
            // immediate. Either way the setting is saved before the window is created or removed.
            if (!eng.Cfg.Settings.TelemetryOverlay)
            {
                if (MessageBox.Show(this,
                        "Enable the optional desktop telemetry overlay?\n\nIt uses a separate, click-through window and does not inject into games. It is hidden for hands-off and tune-safe profiles, may not show in exclusive fullscreen, and compatibility with protected games is not guaranteed. Turn it off before using a game that disallows overlays.\n\nEnable it?",
                        "TellaVan™", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
                eng.Cfg.Settings.TelemetryOverlay = true;
            }
            else
                eng.Cfg.Settings.TelemetryOverlay = false;
            Store.SaveConfig(eng.Cfg);
            RefreshOverlay();
            overlayBtn.Text = eng.Cfg.Settings.TelemetryOverlay ? "Overlay on" : "Overlay";
            eng.Log(eng.Cfg.Settings.TelemetryOverlay ? "Telemetry overlay enabled (external, non-injected window)." : "Telemetry overlay disabled.");
        }

        // ---- Stage buttons ----

        void RefreshStageButtons()
        {
            // Order of the stage buttons: auto, then each built-in stage the config defines, in
            // this fixed order, then any other presets in config order, then custom at the end.
            List<string> names = new List<string> { "auto" };
            foreach (string s in new string[] { "stock", "mild", "sim", "strong", "undervolt", "max-oc", "hands-off" })
                if (eng.Cfg.FindStage(s) != null) names.Add(s);
            foreach (StagePreset st in eng.Cfg.Stages)
                if (!names.Contains(st.Name)) names.Add(st.Name);
            names.Add("custom");

            // The buttons are rebuilt only when the name list differs from the existing buttons'
            // Tags, so routine refreshes just update highlights and tooltips instead of recreating
            // controls.
            bool same = names.Count == stageButtons.Count;
            for (int i = 0; same && i < names.Count; i++)
                if (!names[i].Equals(stageButtons[i].Tag)) same = false;
            if (!same)
            {
                stageGrid.SuspendLayout();
                stageGrid.Controls.Clear();
                // Old buttons are disposed after leaving the grid so their handles and click
                // handlers are released.
                foreach (BigButton old in stageButtons) old.Dispose();
                stageButtons.Clear();
                foreach (string name in names)
                {
                    string stage = name;
                    BigButton b = new BigButton(stage, "");
                    b.FontPt = 11.5F; b.Dock = DockStyle.None; b.Tag = stage;
                    b.Click += delegate { PickStage(stage); };
                    stageButtons.Add(b);
                    stageGrid.Controls.Add(b);
                }
                stageGrid.ResumeLayout();
                // The grid's row height follows the new button count (three per row).
                actVStack.SetHeight(stageGrid, stageGrid.LogicalHeight);
            }

            Profile p = Selected();
            // Only game profiles have separate monitor and VR stages; Desktop and programs always
            // show the monitor stage with both mode buttons disabled.
            bool canEdit = p != null && p != eng.Cfg.Desktop && !p.IsApp;
            if (!canEdit) vrModeUi = false;
            else if (eng.IsGame && eng.Active == p) vrModeUi = eng.VrMode(p);
            monitorBtn.Enabled = vrBtn.Enabled = canEdit;
            // Each button is repainted only when its selected state actually changes.
            if (monitorBtn.Selected != (canEdit && !vrModeUi)) { monitorBtn.Selected = canEdit && !vrModeUi; monitorBtn.Invalidate(); }
            if (vrBtn.Selected != (canEdit && vrModeUi)) { vrBtn.Selected = canEdit && vrModeUi; vrBtn.Invalidate(); }
            stageHdr.Text = canEdit ? StageHeaderText(p) : "Overclock stage  (GPU + CPU)";
            string monitorStage = p == null ? "" : p.Stage;
            string vrStage = p == null ? "" : Engine.VrStageOf(p);
            foreach (BigButton b in stageButtons)
            {
                if ("auto".Equals(b.Tag))
                {
                    // The auto button is never lit; an outline and the "(on)" text show that auto
                    // is on for the stage being viewed (VrStageAuto in VR view, StageAuto
                    // otherwise).
                    bool pick = p != null && p != eng.Cfg.Desktop &&
                                 (vrModeUi ? p.VrStageAuto : p.StageAuto);
                    string newText = !pick ? "auto" : "auto (on)";
                    if (b.Selected || b.Outline != pick || b.Text != newText)
                    { b.Selected = false; b.Outline = pick; b.Text = newText; b.Invalidate(); }
                    b.Enabled = p != null && p != eng.Cfg.Desktop;
                    // The tooltip names the cached recommended stage, "hands-off" for that policy,
                    // or says it arrives on first start while the base tune is pending.
                    TuneEntry t = p == null ? null : BaseTune.Cached(p);
                    SetTip(b, "Recommended tune (auto): puts this game back on the starting tune TellaVan™ picks for it" +
                        (t == null || !t.found
                            ? (p == null || !p.BaseTunePending ? "" : " (it arrives the first time the game starts)")
                            : " (" + (t.policy == "hands-off" ? "hands-off" : t.stage) + ")") +
                        ". 'auto (on)' with an outline = the app chose the lit-up stage and may adjust it once after a long session. Picking a stage yourself turns auto off.");
                    continue;
                }
                // Lit when the button text equals the viewed stage, ignoring case; non-auto
                // buttons keep their stage name as their text.
                bool activeStage = p != null && string.Equals(vrModeUi ? vrStage : monitorStage, b.Text,
                                                               StringComparison.OrdinalIgnoreCase);
                if (b.Selected != activeStage)
                {
                    b.Selected = activeStage;
                    b.Invalidate();
                }

                StagePreset sp = eng.Cfg.FindStage(b.Text);
                // A name with no preset (custom) gets the profiles.json hint; others get the
                // preset's description plus its CPU preset unless CPU presets are hidden for this
                // hardware.
                SetTip(b, sp == null
                    ? "Your own numbers from profiles.json (Edit profiles)"
                    : sp.Description + (HardwareScan.CpuPresetsHidden() ? ""
                        : "  CPU: " + (sp.CpuPreset ?? "stock") + (RyzenTune.On ? " (" + RyzenTune.Describe(sp.CpuPreset) + ")" : "")));
            }
        }

        void OnUpdateFound()
        {
            try
            {
                // Updater.Found can be raised before the handle exists or after disposal, so it is
                // checked first and BeginInvoke errors are swallowed.
                if (IsHandleCreated && !IsDisposed) BeginInvoke(new Action(RefreshUpdateButton));
            }
            catch { }
        }

        void RefreshUpdateButton()
        {
            // With an update the button text and tooltip carry the new version and notes; the row
            // itself is shown or hidden only when its visibility actually changes.
            bool available = Updater.Available;
            if (available)
            {
                string text = "Update to " + Updater.NewVersion + " - click to install";
                if (updateBtn.Text != text) { updateBtn.Text = text; updateBtn.Invalidate(); }
                SetTip(updateBtn, "TellaVan™ " + Updater.NewVersion + " is out." +
                       (Updater.Notes.Length <= 0 ? "" : "\n\nWhat's new:\n" + Updater.Notes) +
                       "\n\nClick to download and install it: TellaVan™ closes, the installer opens (I accept, then Update) and TellaVan™ starts again by itself - if it doesn't, start it from the Start menu. Your profiles are kept; GPU and CPU are at stock while it installs.");
            }
            int shown = available ? 1 : 0;
            if (updateShown != shown)
            {
                updateShown = shown;
                actVStack.SetShown(updateBtn, available);
            }
        }

        string StageHeaderText(Profile p)
        {
            // Order of checks: a game that is not running shows which stage is being edited; for
            // the running game a user override wins, then a detected headset session (or "last
            // choice" with no runtime name), else monitor.
            if (!eng.IsGame || eng.Active != p)
                return vrModeUi ? "VR stage  (headset on)" : "Monitor stage";
            if (eng.VrOverride.HasValue) return "Picked by you";
            if (eng.VrMode(p))
                return eng.VrRuntime.Length <= 0 ? "VR (last choice)" : "Headset: " + eng.VrRuntime;
            return "No headset seen";
        }

        void OpenSettings()
        {
            // Cancel changes nothing. After an import the whole config is reloaded and the rest is
            // skipped, since Reload already rebuilds the list. Otherwise settings-driven tooltips,
            // the startup switch, hotkeys, profile list and tray icon are refreshed.
            using (SettingsForm form = new SettingsForm(eng))
            {
                form.ShowCpuList = ShowCpuList;
                if (form.ShowDialog(this) != DialogResult.OK) return;

                if (form.Imported)
                {
                    Reload();
                    return;
                }
            }

            tip.Active = eng.Cfg.Settings.ShowTooltips;
            SetTip(tVr, HotkeyTip());
            UpdateSettingTips();
            RefreshAutostart();
            // SetHotkeys returns the key combinations Windows refused; the settings are saved
            // either way and the user is told which to change.
            List<string> keyFail = tray.SetHotkeys(eng.Cfg.Settings.VrHotkeys);
            if (keyFail.Count > 0)
                MessageBox.Show(this,
                    "Saved, but Windows would not give these keys to the app:\n\n" +
                    string.Join("\n", keyFail.ToArray()) + "\n\nPick another combination in Settings.",
                    "TellaVan™");
            ReloadProfiles(false);
            tray.RefreshIcon();
        }

        void UpdateSettingTips()
        {
            AppSettings s = eng.Cfg.Settings;
            // Numbers in these tooltips come from current settings, so they are rebuilt here
            // whenever settings may have changed.
            SetTip(tFreeRam, "Empties Windows' standby memory when a game starts and whenever free RAM drops below " + s.FreeRamBelowGB + " GB in a game - helps against stutter. Programs keep their memory.");
            SetTip(gHot, "GPU temperature. Above the limit (" + IconFactory.FormatTemperature(s.GpuTempLimitC, s.Fahrenheit) + ") the app lowers that game's GPU overclock step by step.");
        }

        public void RefreshAutostart()
        {
            // The startup task is read on a background thread so the UI does not wait on it;
            // ReadAutostart hands the result back with BeginInvoke.
            Thread worker = new Thread(ReadAutostart);
            worker.IsBackground = true;
            worker.Start();
        }

        void ReadAutostart()
        {
            // If the read throws, known is false and the queued callback changes nothing, so the
            // last known state stays.
            bool on = false, known = true;
            try { on = SystemOps.AutostartEnabled(); }
            catch { known = false; }
            try
            {
                BeginInvoke((Action)delegate
                {
                    if (!known || IsDisposed) return;
                    autostartOn = on;
                    autostartKnown = true;
                    if (tAuto.Checked != on)
                    {
                        // loading is raised while the switch is set so its handler does not write
                        // the same state back to the startup task; the previous value is restored
                        // afterwards.
                        bool was = loading;
                        loading = true;
                        tAuto.Checked = on;
                        loading = was;
                    }
                });
            }
            catch { }
        }

        void SetTip(Control c, string text)
        {
            // Every tooltip is word-wrapped to 72 columns before being set.
            tip.SetToolTip(c, Wrap(text, 72));
        }

        // Word-wraps a tooltip; indented lines (bullets) continue with a hanging indent.
        static string Wrap(string text, int width)
        {
            // Each input line is wrapped on its own; a word that would pass the width starts a new
            // line, and the first word of a line is never moved, so a word longer than the width
            // stays whole.
            StringBuilder sb = new StringBuilder();
            foreach (string line in text.Replace("\r", "").Split('\n'))
            {
                // Leading spaces are the indent. Wrapped parts of an indented line get that indent
                // plus four spaces: a bullet line "  • ..." continues with six spaces, under the
                // bullet text.
                string indent = line.Substring(0, line.Length - line.TrimStart(' ').Length);
                string hang = indent.Length <= 0 ? "" : indent + "    ";
                sb.Append(indent);
                int col = indent.Length;
                foreach (string word in line.TrimStart(' ').Split(' '))
                {
                    // Example at width 72: with col at 68, a 5-letter word would need 68 + 1 + 5 =
                    // 74 columns, so it moves to a new line; a 3-letter word fits at 72.
                    if (col > indent.Length && col + 1 + word.Length > width)
                    {
                        sb.Append("\n" + hang);
                        col = hang.Length;
                    }
                    else if (col > indent.Length)
                    {
                        sb.Append(' ');
                        col++;
                    }
                    sb.Append(word);
                    col += word.Length;
                }
                sb.Append('\n');
            }
            // Each line adds a trailing newline; the ones at the end are trimmed so the tooltip
            // has no empty last row.
            return sb.ToString().TrimEnd('\n');
        }

        string HotkeyTip()
        {
            AppSettings s = eng.Cfg.Settings;
            // Built from the configured key names, so it is set again after Settings changes them.
            return "Keys that work everywhere - also inside the game with the headset on - and the app answers by voice:\n  " +
                   s.HotkeyFans + " = Fans 100% on / off\n  " +
                   s.HotkeyFreeRam + " = Free RAM\n  " +
                   s.HotkeyStageDown + " = Stage down for the running game\n  " +
                   s.HotkeyStageUp + " = Stage up for the running game\nChange them in Settings.";
        }

        void SetVrMode(bool vr)
        {
            Profile p = Selected();
            // Desktop and programs have no VR stage, so the click does nothing for them.
            if (p == null || p == eng.Cfg.Desktop || p.IsApp) return;
            // The engine override is set only when the running game's current mode differs from
            // the click; otherwise the click just switches which stage the grid shows and edits.
            if (eng.IsGame && eng.Active == p && eng.VrMode(p) != vr) eng.SetVrOverride(vr);
            vrModeUi = vr;
            RefreshStageButtons();
        }

        void PickStage(string stage)
        {
            Profile p = Selected();
            if (p == null) return;
            // "auto" restores the recommended tune; in VR view a game's stage click goes to the VR
            // stage. The rest sets the monitor stage.
            if (stage == "auto") { PickRecommended(p); return; }
            if (vrModeUi && p != eng.Cfg.Desktop && !p.IsApp) { PickVrStage(p, stage); return; }
            // Clicking the stage that is already saved does not change it, but pins it: auto and
            // start-untuned are cleared so the app stops changing it, and during a stock run the
            // tune is applied at once.
            if (stage == p.Stage)
            {
                if (p.StageAuto || p.StartUntuned)
                {
                    p.StageAuto = false;
                    p.StartUntuned = false;
                    p.QuickExits = 0;
                    Store.SaveConfig(eng.Cfg);
                    eng.Log("Profile '" + p.Name + "' keeps stage " + stage + " - picked by you now (auto off; the app won't change it).");
                }
                if (eng.StockRunActive && eng.Active == p) eng.ApplyTuneNow("stage button '" + stage + "'");
                RefreshStageButtons();
                UpdateTuneButtons();
                return;
            }
            // Stages outside the license need the Pro gate; on refusal the grid is refreshed so no
            // button stays lit for the refused stage.
            if (!License.StageAllowed(stage) && !ProGate.Check(this, eng, "The '" + stage + "' stage"))
            {
                RefreshStageButtons();
                return;
            }
            StagePreset preset = eng.Cfg.FindStage(stage);
            // A profile with unexpected reboots on record asks before any stage other than stock;
            // No leaves the stage unchanged.
            if (stage != "stock" && p.UncleanShutdowns > 0 &&
                MessageBox.Show(this,
                    "'" + p.Name + "' has had " + p.UncleanShutdowns + " unexpected reboot(s). Raising clocks before that is solved can make it worse. Continue?",
                    "TellaVan™", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
            {
                RefreshStageButtons();
                return;
            }
            // custom uses the profile's own numbers, so they are pre-filled with the engine's
            // current targets for this profile before the user edits profiles.json.
            if (stage == "custom")
            {
                int core, mem, max;
                eng.Targets(p, out core, out mem, out max);
                p.CoreOffsetMHz = core; p.MemOffsetMHz = mem; p.MaxClockMHz = max;
                MessageBox.Show(this,
                    "Custom uses CoreOffsetMHz / MemOffsetMHz / MaxClockMHz from profiles.json for this profile (pre-filled with the current values). Use 'Edit profiles', then 'Reload'.",
                    "TellaVan™");
            }
            p.Stage = stage;
            p.StageAuto = false;
            p.StartUntuned = false;
            p.QuickExits = 0;
            // A built-in stage clears the driver-reset backoff and the profile's own CPU preset;
            // custom keeps both, since its numbers are the user's own.
            if (stage != "custom")
            {
                p.ResetBackoff = "";
                p.CpuPreset = "";
            }
            Store.SaveConfig(eng.Cfg);
            eng.Log("Profile '" + p.Name + "' stage -> " + stage + (preset == null ? "" : " (" + preset.Description + ")") + "  CPU: " + eng.Cfg.EffectiveCpu(p));
            RefreshStageButtons();
            // Only the running profile is applied at once: during a stock run the tune is switched
            // on, otherwise the current tune is reapplied with the new stage.
            if (eng.Active == p)
            {
                if (eng.StockRunActive) eng.ApplyTuneNow("stage '" + stage + "' picked");
                else eng.ReapplyCurrent();
            }
            UpdateTuneButtons();
        }

        void PickVrStage(Profile p, string stage)
        {
            // Returns early only when the VR stage is already this one, set explicitly and not
            // under auto; a click on an auto-chosen stage pins it.
            if (string.Equals(Engine.VrStageOf(p), stage, StringComparison.OrdinalIgnoreCase) &&
                !string.IsNullOrEmpty(p.VrStage) && !p.VrStageAuto) return;
            if (!License.StageAllowed(stage) && !ProGate.Check(this, eng, "The '" + stage + "' stage"))
            {
                RefreshStageButtons();
                return;
            }
            if (stage != "stock" && p.UncleanShutdowns > 0 &&
                MessageBox.Show(this,
                    "'" + p.Name + "' has had " + p.UncleanShutdowns + " unexpected reboot(s). Raising clocks before that is solved can make it worse. Continue?",
                    "TellaVan™", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
            {
                RefreshStageButtons();
                return;
            }
            p.VrStage = stage;
            p.VrStageAuto = false;
            p.VrResetBackoff = "";
            Store.SaveConfig(eng.Cfg);
            StagePreset preset = eng.Cfg.FindStage(stage);
            eng.Log("Profile '" + p.Name + "' VR stage -> " + stage + (preset == null ? "" : " (" + preset.Description + ")") + " - used while a headset session runs.");
            RefreshStageButtons();
            // The VR stage is applied only when this game is running and currently in VR mode; in
            // monitor mode it waits for the next headset session.
            if (eng.Active == p && eng.VrMode(p))
            {
                if (eng.StockRunActive) eng.ApplyTuneNow("VR stage '" + stage + "' picked");
                else eng.ReapplyCurrent();
            }
            UpdateTuneButtons();
        }

        void PickRecommended(Profile p)
        {
            // Desktop has no recommended tune.
            if (p == eng.Cfg.Desktop) return;
            if (!License.StageAllowed("auto") && !ProGate.Check(this, eng, "the recommended tune"))
            {
                RefreshStageButtons();
                return;
            }
            // A monitor backoff counts only while the profile sits on custom, the stage where the
            // lowered clocks are stored; any VR backoff counts.
            bool monitorBackoff = !string.IsNullOrEmpty(p.ResetBackoff) && string.Equals(p.Stage, "custom", StringComparison.OrdinalIgnoreCase);
            bool vrBackoff = !string.IsNullOrEmpty(p.VrResetBackoff);
            bool keepLower = false;
            // Current custom numbers and VR stage are saved before the recommendation overwrites
            // them, so "keep lower" can put them back.
            int core = p.CoreOffsetMHz;
            int mem = p.MemOffsetMHz;
            int max = p.MaxClockMHz;
            string oldVrStage = p.VrStage;
            if (monitorBackoff || vrBackoff)
            {
                // The dialog offers three answers: Cancel aborts with nothing changed, Yes keeps
                // the lower clocks, No restores the higher ones.
                using (BackoffDialog d = new BackoffDialog(p.Name, monitorBackoff ? p.ResetBackoff : p.VrResetBackoff))
                {
                    DialogResult r = d.ShowDialog(this);
                    if (r == DialogResult.Cancel)
                    {
                        RefreshStageButtons();
                        return;
                    }
                    keepLower = r == DialogResult.Yes;
                }
            }
            string oldStage = p.Stage;
            // custom is moved to mild before the recommendation is assigned, so the profile no
            // longer sits on custom; oldStage still logs the stage it came from.
            if (string.Equals(p.Stage, "custom", StringComparison.OrdinalIgnoreCase)) p.Stage = "mild";
            // Programs get their tune from the title database with the base tune marked pending;
            // games go through the recommendation for game profiles.
            if (p.IsApp)
            {
                p.StageAuto = true;
                BaseTune.MarkPending(eng.Cfg, p);
                GameDb.Apply(eng.Cfg, p, true);
            }
            else
                AppConfig.AssignRecommended(eng.Cfg, new Profile[] { p });
            // Both modes go back to automatic stage picking with their once-per-session auto
            // adjustments not yet done, and the untuned-start and quick-exit counters are cleared.
            p.StageAuto = true;
            p.AutoStageDone = false;
            p.VrStageAuto = true;
            p.VrAutoDoneFlag = false;
            p.StartUntuned = false;
            p.QuickExits = 0;
            string note = "";
            if (keepLower)
            {
                if (monitorBackoff)
                {
                    StagePreset sp = eng.Cfg.FindStage(p.Stage);
                    string cpu = eng.Cfg.EffectiveCpu(p);
                    // Keeps the lowered clocks only if the recommended preset would be higher:
                    // saved core 100 with a preset core of 150 brings back custom with core 100,
                    // memory and max clock as they were.
                    if (sp != null && (sp.CoreOffsetMHz > core || sp.MemOffsetMHz > mem))
                    {
                        p.Stage = "custom";
                        p.StageAuto = false;
                        p.CpuPreset = cpu;
                        p.CoreOffsetMHz = core;
                        p.MemOffsetMHz = mem;
                        p.MaxClockMHz = max;
                    }
                }
                // The VR stage chosen before is restored and pinned, so auto will not raise it
                // again.
                if (vrBackoff && !string.IsNullOrEmpty(oldVrStage))
                {
                    p.VrStage = oldVrStage;
                    p.VrStageAuto = false;
                }
                note = "  (kept the lower graphics card clocks set after the driver reset)";
            }
            else
            {
                // Dropping the lower clocks also clears both backoff markers, so the question is
                // not asked again next time.
                p.ResetBackoff = "";
                p.VrResetBackoff = "";
                if (monitorBackoff || vrBackoff)
                    note = "  (higher graphics card clocks put back after the driver reset - your choice)";
            }
            Store.SaveConfig(eng.Cfg);
            eng.Log("Profile '" + p.Name + "' back to the recommended tune: stage " + oldStage + " -> " + p.Stage +
                    "  CPU: " + eng.Cfg.EffectiveCpu(p) +
                    (!string.IsNullOrEmpty(p.VrStage) ? "  VR stage: " + p.VrStage : "") + note);
            RefreshStageButtons();
            if (eng.Active == p)
            {
                if (eng.StockRunActive) eng.ApplyTuneNow("recommended tune picked");
                else eng.ReapplyCurrent();
            }
            UpdateTuneButtons();
        }

        // ---- Buttons ----

        void UpdateTuneButtons()
        {
            // Does nothing before the launch button exists or while a launch label is showing, so
            // a countdown is not overwritten.
            if (launchBtn == null || launchInProgress) return;
            Profile p = Selected();
            bool canLaunch = p != null && p != eng.Cfg.Desktop;
            launchBtn.Enabled = canLaunch;
            int n = 0;
            // The launch label counts enabled add-ons: a profile with two enabled shows "Launch
            // Name  +2".
            if (canLaunch) { foreach (Addon ad in p.Addons) if (ad.Enabled) n++; }
            launchBtn.Text = !canLaunch ? "Pick a game above to launch it"
                           : "Launch " + p.Name + (n <= 0 ? "" : "  +" + n);
            launchBtn.Invalidate();
            addonsBtn.Enabled = canLaunch;
            addonsBtn.Text = "Add-ons";
            addonsBtn.Invalidate();

            bool stockRun = eng.StockRunActive;
            string applyN = !stockRun ? "No tune" : "Apply tune";
            // Enabled for any launchable pick, or whenever a stock run is active so the tune can
            // be applied even with Desktop selected.
            apply.Enabled = canLaunch || stockRun;
            // Text, primary style and glyph change together, and only when the stock-run state
            // flips.
            if (apply.Text != applyN || apply.Primary != stockRun)
            {
                apply.Text = applyN;
                apply.Primary = stockRun;
                apply.Glyph = !stockRun ? "▷" : "↑";
            }
            apply.Invalidate();
        }

        void RefreshFans()
        {
            bool max = eng.FansMax;
            // Text and selected look follow the engine's fan state; the button is repainted only
            // when either differs.
            string txt = max ? "Fans 100% ON" : "Fans 100%";
            if (fansBtn.Selected != max || fansBtn.Text != txt)
            {
                fansBtn.Selected = max; fansBtn.Text = txt;
                fansBtn.Invalidate();
            }
        }

        // ---- Launch ----

        void LaunchSelected(bool pickFile) { LaunchSelected(pickFile, false); }

        void LaunchSelected(bool pickFile, bool noTune)
        {
            Profile p = Selected();
            // Desktop, no selection or a launch already in progress start nothing.
            if (p == null || p == eng.Cfg.Desktop || launchInProgress) return;
            if (pickFile)                  // right-click: pick the game file, then launch
            {
                if (PickExe(p)) DoLaunch(p, p.Launch, "your file");
                return;
            }
            // The lookup may touch several launch sources, so it runs on a background thread while
            // the button shows "Finding ...".
            launchInProgress = true;
            launchBtn.Text = "Finding " + p.Name + "..." + (!noTune ? "" : "  (no tune)");
            launchBtn.Invalidate();
            Thread worker = new Thread(delegate()
            {
                string path = null; string origin = "";
                // Any exception from Resolve is treated like "not found" (path stays null).
                try { path = Launcher.Resolve(p, out origin); } catch { origin = ""; }
                try
                {
                    BeginInvoke((Action)delegate
                    {
                        launchInProgress = false;
                        UpdateTuneButtons();
                        // Not found: the user may pick the .exe or shortcut once; it is saved as
                        // the profile's launch path for next time.
                        if (path == null)
                        {
                            if (MessageBox.Show(this,
                                    "TellaVan™ couldn't find how to start " + p.Name + ".\n\n" +
                                    "Pick its .exe (or a desktop shortcut) once and it will remember it.",
                                    "Launch game", MessageBoxButtons.OKCancel) == DialogResult.OK)
                            {
                                if (PickExe(p)) DoLaunch(p, p.Launch, "your file", noTune);
                            }
                        }
                        else
                        {
                            // A resolved path that differs from the stored one is saved before
                            // launching, so the next lookup starts from it.
                            if (p.Launch != path) { p.Launch = path; Store.SaveConfig(eng.Cfg); }
                            DoLaunch(p, path, origin, noTune);
                        }
                    });
                }
                catch { launchInProgress = false; }
            });
            worker.IsBackground = true;
            worker.Start();
        }

        bool PickExe(Profile p)
        {
            using (OpenFileDialog d = new OpenFileDialog())
            {
                d.Title = "Where is " + p.Name + "?  Pick its .exe or a shortcut";
                d.Filter = "All files (*.*)|*.*|Programs and shortcuts (*.exe;*.lnk;*.url)|*.exe;*.lnk;*.url";
                // Opens in the folder of the current launch file when that file still exists.
                if (!string.IsNullOrEmpty(p.Launch) && File.Exists(p.Launch)) d.InitialDirectory = Path.GetDirectoryName(p.Launch);
                if (d.ShowDialog(this) != DialogResult.OK) return false;
                // The chosen file becomes the profile's launch path and is saved at once.
                p.Launch = d.FileName; Store.SaveConfig(eng.Cfg);
                eng.Log("Launch for '" + p.Name + "' set to " + d.FileName);
                return true;
            }
        }

        void DoLaunch(Profile p, string launchPath, string origin) { DoLaunch(p, launchPath, origin, false); }

        void DoLaunch(Profile p, string launchPath, string origin, bool noTune)
        {
            // The engine calls back with a label while it counts down or starts the game, and with
            // null when it is done or cancelled; null unlocks the buttons again.
            eng.LaunchGame(p, launchPath, origin, delegate(string label)
            {
                if (label == null) { launchInProgress = false; UpdateTuneButtons(); }
                else { launchInProgress = true; launchBtn.Text = label + (!noTune ? "" : "  (no tune)"); launchBtn.Invalidate(); }
            }, noTune);
        }

        // ---- Self-test ----

        void ConfirmSelfTest()
        {
            eng.Log("Test all clicked - asking to confirm.");
            if (MessageBox.Show(this,
                    "Apply every profile's overclock in turn, check it, and return to desktop after each one? Takes about " +
                    (eng.Cfg.Profiles.Count * 5 / 60 + 1) + " minute(s). Don't start a game while it runs.",
                    "TellaVan™", MessageBoxButtons.YesNo) != DialogResult.Yes) return;
            List<string> closeFirst = null;
            try
            {
                // Offered for closing: running background apps that are marked safe to close or
                // that the user listed in CloseInGames; names compare ignoring case.
                HashSet<string> closeInGames = new HashSet<string>(eng.Cfg.Settings.CloseInGames ?? new List<string>(),
                                                                   StringComparer.OrdinalIgnoreCase);
                List<BgApp> running = BgApps.Candidates(eng)
                    .Where(a => a.Running && (a.Safe || closeInGames.Contains(a.Name))).ToList();
                if (running.Count > 0)
                {
                    DialogResult r = MessageBox.Show(this,
                        "These background apps are running:\n\n" +
                        string.Join("\n", running.Select(a => a.Title).ToArray()) +
                        "\n\nClose them while the test runs? They are reopened when it finishes. (Other open programs aren't touched - close them yourself if you like.)",
                        "TellaVan™", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
                    // Cancel stops the test; No runs it with nothing closed; Yes passes the app
                    // names on.
                    if (r == DialogResult.Cancel) return;
                    if (r == DialogResult.Yes) closeFirst = running.Select(a => a.Name).ToList();
                }
            }
            catch { }
            RunSelfTest(true, closeFirst);
        }

        public void RunSelfTest(bool openReport)
        {
            RunSelfTest(openReport, null);
        }

        public async void RunSelfTest(bool openReport, List<string> closeFirst)
        {
            // A second call while a test runs is ignored; the button stays disabled until the test
            // ends.
            if (eng.Testing) return;
            testBtn.Enabled = false;
            eng.Log("Self-test started: every profile will be applied, checked and reverted.");
            List<ClosedApp> closed = null;
            try
            {
                if (closeFirst != null && closeFirst.Count > 0)
                {
                    testBtn.Text = "Closing apps...";
                    // Apps are closed on the thread pool. Their log lines say "for the test", and
                    // only names in BgApps.Safe are allowed to be closed that way.
                    closed = await Task.Run(() => SystemOps.CloseApps(closeFirst,
                        delegate(string msg) { eng.Log(msg.Replace("while playing", "for the test")); },
                        delegate(string name) { return BgApps.Safe.ContainsKey(name); }));
                }
                // The progress callback writes "Testing done/total" on the button and the profile
                // name on the header card; UpdateHeader leaves that card alone while testing.
                string report = await SelfTest.Run(eng, delegate(int done, int total, string name)
                {
                    testBtn.Text = "Testing " + done + "/" + total;
                    headCard.Text = "Testing: " + name;
                });
                if (openReport)
                {
                    // The report is opened only when asked for; a failure to start Notepad is
                    // ignored.
                    try { Process.Start("notepad.exe", "\"" + report + "\""); } catch { }
                }
            }
            catch (Exception ex)
            {
                eng.Log("Self-test error: " + ex.Message);
            }
            // Closed apps are reopened after the test, even when the test threw, since the
            // exception is caught above.
            if (closed != null && closed.Count > 0)
            {
                try { SystemOps.ReopenApps(closed, eng.Log); } catch { }
            }
            testBtn.Text = "Test all";
            testBtn.Enabled = true;
            tray.RefreshIcon();
            // Profiles may have changed during the test, so the list, icon and header are rebuilt
            // from the engine.
            ReloadProfiles();
            UpdateHeader(eng.Last);
        }

        // ---- Game list ----

        void ScanForNewGames(Button btn)
        {
            // Kept for the Retry path in OnScanDone, so a repeated scan uses the same button.
            scanButton = btn;
            btn.Enabled = false;
            btn.Text = "Scanning...";
            eng.Log("Scanning Steam, Epic, GOG, Microsoft Store, Meta/Oculus, DCS and extra folders for games...");
            // Copies of the extra folder lists are taken on the UI thread; the worker only sees
            // these copies.
            List<string> gameFolders = new List<string>(eng.Cfg.Settings.ExtraGameFolders);
            List<string> libraryFolders = new List<string>(eng.Cfg.Settings.ExtraLibraryFolders);
            Thread worker = new Thread(delegate()
            {
                List<FoundGame> found = null; string err = null;
                try { found = GameScanner.Scan(gameFolders, libraryFolders, delegate(string msg) { eng.Log(msg); }); }
                catch (Exception ex) { err = ex.Message; }
                try
                {
                    // The scan result is returned to the UI thread; the button is restored there
                    // before the dialogs open.
                    BeginInvoke((Action)delegate
                    {
                        btn.Enabled = true;
                        btn.Text = "Scan games";
                        OnScanDone(found, err);
                    });
                }
                catch { }
            });
            worker.IsBackground = true;
            worker.Start();
        }

        void OnScanDone(List<FoundGame> found, string err)
        {
            // A thrown error or a null result only logs the failure; no dialog is shown.
            if (err != null || found == null)
            {
                eng.Log("Scan failed: " + err);
                return;
            }
            HashSet<string> knownExes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            HashSet<string> knownNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // A found game counts as known when its name or any of its executables matches an
            // existing profile, both ignoring case; profile executables are normalised first.
            foreach (Profile q in eng.Cfg.Profiles)
            {
                knownNames.Add(q.Name);
                foreach (string x in q.Exes) knownExes.Add(SystemOps.Norm(x));
            }
            List<FoundGame> fresh = new List<FoundGame>();
            int already = 0;
            foreach (FoundGame g in found)
            {
                bool known = knownNames.Contains(g.Name);
                foreach (string x in g.Exes) if (knownExes.Contains(x)) known = true;
                if (known) { already++; continue; }
                fresh.Add(g);
                // New finds are added to the known sets too, so the same game found twice in one
                // scan is offered only once.
                foreach (string x in g.Exes) knownExes.Add(x);
                knownNames.Add(g.Name);
            }
            eng.Log("Scan found " + found.Count + " games: " + fresh.Count + " new, " + already + " already have a profile.");
            if (fresh.Count == 0)
            {
                // With nothing new the user may rescan (Retry) or close; no profiles are added.
                using (NoNewGamesDialog d = new NoNewGamesDialog(already, eng.Cfg, eng.Log))
                {
                    if (d.ShowDialog(this) == DialogResult.Retry && scanButton != null) ScanForNewGames(scanButton);
                }
                return;
            }
            using (ScanDialog d = new ScanDialog(fresh, already, eng.Cfg, eng.Log))
            {
                DialogResult r = d.ShowDialog(this);
                if (r == DialogResult.Retry)
                {
                    if (scanButton != null) ScanForNewGames(scanButton);
                    return;
                }
                if (r != DialogResult.OK) return;
                int games = 0, programs = 0;
                // Each ticked game becomes a profile; AddScannedGame decides whether it is a game
                // or a program, and the counts in the log follow that.
                foreach (FoundGame g in d.Selected)
                {
                    Profile added = eng.Cfg.AddScannedGame(g);
                    if (added.IsApp) programs++; else games++;
                }
                Store.SaveConfig(eng.Cfg);
                eng.Log("Added " + games + " game(s) and " + programs + " program(s), each on its recommended starting tune - change a stage any time ('auto' brings the recommended one back).");
                ReloadProfiles();
            }
        }

        void AddGameByHand()
        {
            string path;
            using (OpenFileDialog d = new OpenFileDialog())
            {
                d.Title = "Pick the game or program to tune (its .exe)";
                d.Filter = "Games and programs (*.exe)|*.exe";
                try { d.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles); } catch { }
                if (d.ShowDialog(this) != DialogResult.OK) return;
                path = d.FileName;
            }
            // The picked executable's name without extension, normalised the same way profile
            // executables are compared.
            string exe = SystemOps.Norm(Path.GetFileNameWithoutExtension(path));
            // The app's own executables get a separate message from other never-tuned launchers
            // and helpers.
            if (exe.StartsWith("tellavan", StringComparison.OrdinalIgnoreCase) && GameScanner.NeverGame.Contains(exe))
            {
                MessageBox.Show(this, Path.GetFileName(path) + " is TellaVan™ itself, so it can't have its own tune. Pick the game or program you want to tune.", "TellaVan™");
                return;
            }
            if (GameScanner.NeverGame.Contains(exe))
            {
                MessageBox.Show(this, Path.GetFileName(path) + " is a launcher / Windows helper that runs all the time, so it can't have its own tune. Pick the program itself.", "TellaVan™");
                return;
            }
            // An executable already used by a profile is not added twice; that profile is selected
            // instead.
            Profile existing = eng.Cfg.Profiles.FirstOrDefault(q =>
                q.Exes.Any(x => string.Equals(SystemOps.Norm(x), exe, StringComparison.OrdinalIgnoreCase)));
            if (existing != null)
            {
                MessageBox.Show(this, "'" + existing.Name + "' already uses " + Path.GetFileName(path) + ".", "TellaVan™");
                SelectProfile(existing);
                return;
            }
            string name = "";
            try
            {
                // Display name: the product name, else the file description, else the file name; a
                // value is used only if it is 1-40 characters long.
                FileVersionInfo vi = FileVersionInfo.GetVersionInfo(path);
                name = (vi.ProductName ?? "").Trim();
                if (name.Length == 0 || name.Length > 40) name = (vi.FileDescription ?? "").Trim();
            }
            catch { }
            if (name.Length == 0 || name.Length > 40) name = Path.GetFileNameWithoutExtension(path);
            string baseName = name;
            // A taken name gets a counter: "Sim" becomes "Sim (2)", then "Sim (3)" if that is
            // taken too.
            int n = 2;
            while (eng.Cfg.Find(name) != null) name = baseName + " (" + n++ + ")";
            bool exact;
            // The lookup key is the executable plus "folder|name"; only an exact match replaces
            // the display name, and uniqueness is checked again for the new name.
            DbTitle title = GameDb.Find(new string[] { exe }, Path.GetDirectoryName(path) + "|" + name, out exact);
            if (title != null && exact) name = title.name;
            baseName = name;
            n = 2;
            while (eng.Cfg.Find(name) != null) name = baseName + " (" + n++ + ")";
            bool isGame;
            // A database hit decides Games or Programs by itself; otherwise the user answers, and
            // Cancel adds nothing.
            if (title != null)
                isGame = !GameDb.IsProgram(title);
            else
            {
                DialogResult r = MessageBox.Show(this,
                    "Is '" + name + "' a game?\n\nYes = it goes under Games.\nNo = it's a program (video editing, audio, 3D / render, streaming or AI tools) and goes under Programs.",
                    "TellaVan™", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
                if (r == DialogResult.Cancel) return;
                isGame = r == DialogResult.Yes;
            }
            Profile added = isGame ? eng.Cfg.AddManualGame(name, path) : eng.Cfg.AddProgram(name, path);
            Store.SaveConfig(eng.Cfg);
            string group = isGame ? "Games" : "Programs";
            eng.Log((isGame ? "Game" : "Program") + " added under " + group + ": '" + added.Name + "' (" + Path.GetFileName(path) +
                    ") on the '" + added.Stage + "' stage" + (title == null ? "" : " (its researched starting tune)") + " - it is tuned whenever it runs.");
            ReloadProfiles();
            SelectProfile(added);
            MessageBox.Show(this,
                "'" + added.Name + "' was added under " + group + ".\n\nWhenever it runs it gets the '" + added.Stage + "' tune" +
                (title == null ? "" : " (its researched starting tune)") +
                ", and everything goes back to normal when it closes. Pick a different stage on the right any time - 'stock' leaves it untuned, 'auto' brings back the recommended one.",
                "TellaVan™", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        void SelectProfile(Profile p)
        {
            // Reference lookup in the parallel list, so it works for any profile the last rebuild
            // placed in the picker.
            int i = selectItems.IndexOf(p);
            if (i >= 0 && i < combo.Items.Count) combo.SelectedIndex = i;
        }

        void DeleteSelected()
        {
            Profile p = Selected();
            if (p == null) return;
            if (p == eng.Cfg.Desktop)
            {
                MessageBox.Show(this, "The Desktop profile can't be deleted.", "TellaVan™");
                return;
            }
            if (MessageBox.Show(this, "Delete the profile '" + p.Name + "'?", "TellaVan™",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            // The active profile is reverted to desktop first, so its tune is not left applied
            // after the profile is gone.
            if (eng.Active == p) eng.RevertToDesktop();
            eng.Cfg.Profiles.Remove(p);
            Store.SaveConfig(eng.Cfg);
            eng.Log("Deleted profile '" + p.Name + "'.");
            ReloadProfiles();
        }

        // Tray-initiated actions
        public void HelpFromClaude() { SendReportToClaude(); }

        void SendReportToClaude()
        {
            // The button stays disabled while a report is being built, so a tray request cannot
            // start a second one.
            if (!helpBtn.Enabled) return;
            if (MessageBox.Show(this,
                    "The report holds only what Claude needs to help with your tune:\n" +
                    "  • your hardware, importable profile settings, logs and session reports\n" +
                    "  • each game's graphics settings files and which mods / upscalers are installed\n" +
                    "  • Windows gaming settings, VR settings (Virtual Desktop, SteamVR) and your\n" +
                    "     games' NVIDIA driver settings (AMD: the card's game settings)\n" +
                    "  • the names of your MSFS Community add-ons\n\n" +
                    "No personal files or browsing data. Passwords, login tokens, e-mail addresses and your Windows user name are removed - game settings files can still hold other text you typed, so have a look before you share the zip.\n\n" +
                    "The zip stays on your PC - TellaVan™ doesn't send it anywhere; you choose whether to give it to Claude.\n\n" +
                    "Make the report now?",
                    "TellaVan™ - Help from Claude", MessageBoxButtons.YesNo, MessageBoxIcon.Information) != DialogResult.Yes) return;
            // The second question is asked only when licensing is on; declining still makes the
            // report, just without the helper link.
            bool wantLink = Brand.Licensing &&
                   MessageBox.Show(this,
                       "TellaVan™ can add a helper link on tunelink.example so your AI assistant can give better advice for your games. To make it, the app sends tunelink.example this PC's machine code, your license, the names of your games and your CPU / GPU model - the report zip itself is never uploaded.\n\n" +
                       "Include the link?",
                       "TellaVan™ - Help from Claude", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;
            helpBtn.Enabled = false; helpBtn.Text = "Making the report...";
            helpBtn.Invalidate();
            Thread worker = new Thread(delegate ()
            {
                string zip = null; Exception err = null;
                // Building the zip runs on a background thread; a failure or a null path is
                // reported once back on the UI thread.
                try { zip = ClaudeReport.Create(eng, wantLink); }
                catch (Exception ex) { err = ex; }
                try
                {
                    BeginInvoke((Action)(delegate ()
                    {
                        helpBtn.Enabled = true; helpBtn.Text = "Help from Claude"; helpBtn.Invalidate();
                        if (err != null || zip == null)
                        { MessageBox.Show(this, "Could not create the report: " + (err == null ? "unknown error" : err.Message), "TellaVan™"); return; }
                        eng.Log("Report for Claude saved: " + zip);
                        ClaudeReport.ShowInExplorer(zip);
                        bool copied = false;
                        // Clipboard access happens inside the BeginInvoke callback on the UI
                        // thread; if it fails, the final message leaves out the paste hint.
                        try { Clipboard.SetText(ClaudeReport.StarterMessage()); copied = true; }
                        catch { }
                        try { Launcher.OpenUrl("https://claude.ai/new"); } catch { }
                        // The closing message adapts: it mentions the copied first message, the
                        // helper link or why none was made, and the tune-import route only when
                        // that feature is available.
                        MessageBox.Show(this,
                            "Saved to your desktop:\n" + Path.GetFileName(zip) +
                            "\n\nWe've opened Claude in your browser. Attach this file there" +
                            (copied ? " and paste (Ctrl+V) the first message we copied for you" +
                                      (ClaudeReport.LastLink == null ? "." : " - it includes your helper link.") : ".") +
                            ((!wantLink || ClaudeReport.LastLink != null) ? "" :
                                 "\n\n(No helper link this time: " + ClaudeReport.LastLinkWhy + ". Claude can still read the report.)") +
                            (!Learn.Available ? "" :
                                 "\n\nWhen Claude gives you a tune, ask for its EVERYRIG-TUNE block: download it, or click Copy and then tray icon > Import tune from Claude - TellaVan™ asks before applying it.") +
                            "\n\nGood things to ask about:\n" + ClaudeHelpTopics +
                            "\nClaude replies with the stage, in-game and Windows changes to make.",
                            "TellaVan™");
                    }));
                }
                catch { }
            });
            worker.IsBackground = true;
            worker.Start();
        }

        public bool Reload()
        {
            string er;
            // A config that fails to load is not applied: the error is shown, the current config
            // stays, and false is returned.
            AppConfig fresh = Store.LoadConfig(out er);
            if (er != null)
            {
                MessageBox.Show(this, er, "TellaVan™", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
            // The active profile is matched by name in the new config; if it is gone or is Desktop
            // the engine reverts to desktop, otherwise the new copy becomes active and its tune is
            // reapplied.
            string activeName = eng.Active == null ? "" : eng.Active.Name;
            eng.Cfg = fresh;
            Text = Brand.Title(fresh.Settings.PcName) + "   " + Assembly.GetExecutingAssembly().GetName().Version.ToString(3);
            Profile match = fresh.Find(activeName);
            if (match == null || match == fresh.Desktop) eng.RevertToDesktop();
            else
            {
                eng.Active = match;
                eng.ReapplyCurrent();
            }
            eng.Log("Profiles reloaded (" + fresh.Profiles.Count + " profiles).");
            // CurveFixed is a one-shot message left by the loader: it is read, cleared so it is
            // shown only once, then logged and explained to the user.
            string fc = Store.CurveFixed;
            if (fc != null)
            {
                Store.CurveFixed = null;
                eng.Log("CPU fan curve '" + fc + "' doesn't reach 100% by " + eng.Temp(90) + " - back to the default curve.");
                MessageBox.Show(this,
                    "The CPU fan curve in profiles.json (" + fc + ") doesn't reach full speed by " + eng.Temp(90) + ", so it was put back to the default (52:70, 57:80, 62:90, 67:100).\n\n" +
                    "For quieter fans use a gentler curve that still reaches 100% by " + eng.Temp(90) + ". The CPU fan curve can't be switched off - it protects your CPU.",
                    "TellaVan™", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            ReloadProfiles();
            return true;
        }

        void OnProfileChanged()
        {
            if (IsDisposed) return;
            string now = eng.Active == null ? "" : eng.Active.Name;
            // Only a change of the active profile moves the picker to it; other notifications keep
            // the user's current pick.
            bool changed = now != shownProfile;
            shownProfile = now;
            ReloadProfiles(changed);
            UpdateHeader(eng.Last);
        }

        void AppendLogLine(string line)
        {
            if (IsDisposed) return;
            // Log lines can arrive from any thread; they are re-posted to the UI thread before
            // touching the text box.
            if (InvokeRequired)
            {
                BeginInvoke(new Action<string>(AppendLogLine), line);
                return;
            }
            // A newline goes in front of every line except the first, so the box never ends with
            // an empty line.
            logBox.AppendText((logBox.TextLength <= 0 ? "" : Environment.NewLine) + line);
        }

        // ---- Live values ----

        void UpdateHeader(Snapshot s)
        {
            RefreshFans();
            string mode;
            Color fg, bg;
            // Header priority: testing, then safe mode, then a running game or program, then
            // desktop.
            if (eng.Testing)
            {
                mode = "●  TESTING";
                fg = IconFactory.Accent;
                bg = Color.FromArgb(19, 48, 61);
            }
            else if (eng.State.SafeMode)
            {
                mode = "⚠  SAFE MODE";
                fg = IconFactory.Warning;
                bg = Color.FromArgb(64, 44, 14);
            }
            else if (eng.IsGame)
            {
                mode = eng.Active.IsApp ? "●  RUNNING" : (eng.VrMode(eng.Active) ? "●  PLAYING · VR" : "●  PLAYING");
                fg = Ui.Accent;
                bg = Color.FromArgb(58, 50, 18);
            }
            else
            {
                mode = "●  DESKTOP";
                fg = IconFactory.MutedText;
                bg = Color.FromArgb(44, 48, 57);
            }
            // Colours are reset only when the mode text changes, which avoids repainting the label
            // on every sample.
            if (hdrMode.Text != mode)
            {
                hdrMode.Text = mode;
                hdrMode.ForeColor = fg;
                hdrMode.BackColor = bg;
            }
            // During a test the header card shows the profile under test, written by the self-test
            // progress callback.
            if (!eng.Testing)
            {
                string name = eng.Active != null ? eng.Active.Name : "Desktop";
                if (headCard.Text != name) headCard.Text = name;
            }
            if (s != null)
            {
                // Offsets are shown with a sign except zero: core 150 and memory -50 read "GPU
                // +150 / -50"; a lock of 1900 MHz adds " (cap 1900)" and heat backoff adds its
                // step count.
                string line = string.Format("Stage {0}  ·  GPU {1:+0;-0;0} / {2:+0;-0;0}{3}  ·  CPU {4}{5}",
                    s.Stage.Length <= 0 ? "stock" : s.Stage,
                    s.CoreOff, s.MemOff,
                    s.LockMHz <= 0 ? "" : " (cap " + s.LockMHz + ")",
                    HardwareScan.CpuPresetsHidden() ? "AMD (stock)" : (string.IsNullOrEmpty(s.CpuPreset) ? "n/a" : s.CpuPreset),
                    s.TempSteps <= 0 ? "" : "  ·  heat backoff -" + s.TempSteps);
                if (stageLine.Text != line) stageLine.Text = line;
            }
        }

        void OnSample(Snapshot s)
        {
            // Samples are ignored while the form is hidden in the tray or disposed, and when no
            // GPU sample is present.
            if (IsDisposed || !Visible) return;
            if (s == null || s.Gpu == null) return;
            UpdateHeader(s);
            // The apply button is refreshed only when the stock-run state no longer matches its
            // primary style.
            if (eng.StockRunActive != apply.Primary) UpdateTuneButtons();

            bool fahrenheit = eng.Cfg.Settings.Fahrenheit;
            string unit = fahrenheit ? "°F" : "°C";
            GpuSample g = s.Gpu;
            if (g.Ok)
            {
                string title = "●  GPU  ·  " + ShortGpu(eng.Gpu.Name);
                if (gpuCard.Text != title) gpuCard.Text = title;
                int limit = eng.Cfg.Settings.GpuTempLimitC;
                // The gauge tops out 5 degrees above the limit. With a limit of 83: 74 is normal,
                // 75-82 is the warning colour, 83 and up is danger.
                gHot.Set(g.TempC, limit + 5, IconFactory.ToDisplayTemperature(g.TempC, fahrenheit) + unit,
                         g.TempC < limit ? (g.TempC < limit - 8 ? IconFactory.TopRowColor : IconFactory.Warning) : IconFactory.Danger);
                gLoad.Set(g.UtilPct, 100, g.UtilPct + "%", IconFactory.TopRowColor);
                bool hasLimit = g.PowerLimitW > 0;
                // Without a known power limit the gauge is drawn empty (0 of 1) and only the watts
                // text is shown.
                double powerMax = hasLimit ? g.PowerLimitW : 1;
                if (hasLimit)
                    gPwr.Set(g.PowerW, powerMax, string.Format("{0:0} W", g.PowerW), g.PowerW >= powerMax * 0.97 ? IconFactory.Warning : IconFactory.TopRowColor);
                else
                    gPwr.Set(0, 1, string.Format("{0:0} W", g.PowerW), IconFactory.TopRowColor);
                string powerCap = hasLimit ? string.Format("Power of {0:0} W", g.PowerLimitW) : "Power limit unknown";
                if (gPwr.Caption != powerCap) { gPwr.Caption = powerCap; gPwr.Invalidate(); }
                tClk.Set(g.CoreMHz + " MHz", IconFactory.TextColor);
                tMem.Set(g.MemMHz + " MHz", IconFactory.TextColor);
                // Fan shows percent when known, otherwise rpm, otherwise "-".
                tFan.Set(g.FanPct < 0 ? (g.FanRpm < 0 ? "-" : g.FanRpm + " rpm") : g.FanPct + " %", IconFactory.TextColor);
                double vramTotal = eng.Gpu == null ? 0 : eng.Gpu.VramGB;
                // VRAM warns above 90 % of the card's total (7.2 GB on an 8 GB card), or above 15
                // GB when the total is unknown.
                double vramWarn = vramTotal > 0 ? vramTotal * 0.9 : 15;
                tVram.Set(string.Format("{0:0.0} GB", g.VramUsedGB), g.VramUsedGB > vramWarn ? IconFactory.Warning : IconFactory.TextColor);
                // With the VR frame-rate layer on during VR, the big number is the headset rate
                // and the caption shows the game's own rate; with only one value that value is
                // shown, otherwise "not measured".
                if (s.InVr && eng.Cfg.Settings.VrFpsLayer)
                {
                    bool both = s.VrHz > 0 && s.VrFps > 0;
                    string cap = both ? string.Format("Headset  ·  game renders {0:0}", s.VrFps) : "VR frame rate";
                    if (tFps.Caption != cap) { tFps.Caption = cap; tFps.Invalidate(); }
                    tFps.Set(both ? string.Format("VR {0:0} fps", s.VrHz)
                                  : (s.VrFps > 0 ? string.Format("VR {0:0} fps", s.VrFps) : "not measured"), IconFactory.TextColor);
                }
                else
                {
                    if (tFps.Caption != "Frame rate") { tFps.Caption = "Frame rate"; tFps.Invalidate(); }
                    tFps.Set(s.Fps >= 0 ? string.Format("{0:0} fps", s.Fps) : "-", IconFactory.TextColor);
                }
                string why = g.LimitText;
                string held = "held back by: " + why;
                if (gpuLimit.Text != held) gpuLimit.Text = held;
                // Limit text mentioning thermal or brake shows in the danger colour, power in
                // warning, anything else muted.
                gpuLimit.ForeColor = why.Contains("thermal") || why.Contains("brake") ? IconFactory.Danger
                                   : why.Contains("power") ? IconFactory.Warning : IconFactory.MutedText;
            }
            else
            {
                gpuLimit.Text = "GPU control unavailable";
                gpuLimit.ForeColor = IconFactory.Danger;
            }

            // A negative CPU temperature means no reading and shows "-". Readings of 85 and up use
            // the warning colour, 95 and up danger, on a 0-100 scale.
            if (s.CpuTempC >= 0)
                cHot.Set(s.CpuTempC, 100, IconFactory.ToDisplayTemperature(s.CpuTempC, fahrenheit) + unit,
                         s.CpuTempC >= 95 ? IconFactory.Danger : (s.CpuTempC >= 85 ? IconFactory.Warning : IconFactory.BottomRowColor));
            else
                cHot.Set(0, 100, "-", IconFactory.BottomRowColor);
            cLoad.Set(s.CpuBusyPct, 100, string.Format("{0:0}%", s.CpuBusyPct), IconFactory.BottomRowColor);
            // A busiest thread at 90 % or more is flagged, since a single full thread can limit
            // the frame rate while the average stays low.
            cThread.Set(s.BusiestCorePct, 100, string.Format("{0:0}%", s.BusiestCorePct), s.BusiestCorePct >= 90 ? IconFactory.Warning : IconFactory.BottomRowColor);
            // Below 1000 MHz the value stays in MHz; 4800 shows as "4.80 GHz".
            tCClk.Set(s.CpuMHz < 1000 ? s.CpuMHz + " MHz" : string.Format("{0:0.00} GHz", s.CpuMHz / 1000d), IconFactory.TextColor);
            tCPwr.Set(s.CpuPowerW < 0 ? "-" : string.Format("{0:0} W", s.CpuPowerW), IconFactory.TextColor);
            tRam.Set(string.Format("{0:0.0} GB", s.RamUsedGB), IconFactory.TextColor);
            // Shows case fan and pump rpm as "fan / pump", "-" for a missing one and plain "-"
            // when neither is known; the accent colour marks fans forced to 100 %.
            tCpuFan.Set(s.CaseFanRpm >= 0 || s.PumpRpm >= 0
                            ? (s.CaseFanRpm >= 0 ? s.CaseFanRpm.ToString() : "-") + " / " + (s.PumpRpm >= 0 ? s.PumpRpm.ToString() : "-")
                            : "-",
                        eng.FansMax ? IconFactory.Accent : IconFactory.TextColor);
            tLimit.Set(s.Bottleneck.Length != 0 ? s.Bottleneck : "-", s.Bottleneck.StartsWith("CPU") ? IconFactory.Warning : IconFactory.TextColor);
            // When CPU presets are hidden only the AMD note is shown, mentioning the beta Ryzen
            // tuning when it is supported but off; otherwise the current preset, plus what Ryzen
            // tuning applied when it is on.
            string cpuText = HardwareScan.CpuPresetsHidden()
                ? "CPU preset: n/a (AMD" + (RyzenTune.Supported ? " - Ryzen tuning (beta) is off in Settings)" : ")")
                : "CPU preset: " + (string.IsNullOrEmpty(s.CpuPreset) ? "n/a" : s.CpuPreset) +
                  (RyzenTune.On && RyzenTune.Applied.Length > 0 ? " (" + RyzenTune.Describe(RyzenTune.Applied) + ")" : "");
            if (cpuPreset.Text != cpuText) cpuPreset.Text = cpuText;
        }

        static void OpenProfilesInNotepad(object sender, EventArgs e)
        {
            // Opens profiles.json in Notepad; launch errors are ignored.
            try { Process.Start("notepad.exe", "\"" + Store.ConfigPath + "\""); } catch { }
        }

        static void OpenLogs(object sender, EventArgs e)
        {
            // Opens the log folder in Explorer; launch errors are ignored.
            try { Process.Start("explorer.exe", "\"" + Store.LogDir + "\""); } catch { }
        }

        void ShowCpuList()
        {
            // Passed to the Settings dialog so its CPU list button runs the same delegate that the
            // constructor set up.
            if (showCpuList != null) showCpuList();
        }
    }
}
