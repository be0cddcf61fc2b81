/*
 * Builds a modal settings dialog over the engine's config. The constructor only registers toggle
 * rows (label, tooltip, getter, setter). OnLoad turns each row into a switch in two columns, adds
 * value rows, per-game frame-cap controls, the hotkey text and action buttons, then moves
 * everything into a scrolling panel above a fixed Save/Cancel strip. Edits stay on the controls
 * and in local copies (the caps dictionary and the hotkeys array) until Save runs SaveSettings,
 * which calls each changed toggle's setter, copies caps onto profiles, asks the engine to apply or
 * strip caps and persists the config. Import instead rewrites the config file on disk and closes
 * with Imported set, bypassing SaveSettings.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace BeastTuner
{
/// <summary>
/// Settings: the app's options as switches, plus a few values.
///   - Feature switches (auto-detect, RAM, hotkeys, frame caps, CPU and VR options).
///   - Global hotkeys and the voice phrases that confirm them in a headset.
///   - Export profiles / import profiles (the whole config as one JSON file).
///   - Tooltips on/off; temperature unit (°F / °C).
/// </summary>
public class SettingsForm : Form
{
    private readonly Engine engine;
    /// <summary>
    /// Order matters here: a toggle's index decides its column and row in OnLoad, and capsToggle is
    /// picked out by position right after it is added.
    /// </summary>
    private readonly List<Toggle> toggles = new List<Toggle>();
    /// <summary>
    /// Delays are in milliseconds, so long help texts stay up for 30 s; whether tips show at all is
    /// set from ShowTooltips at the end of OnLoad.
    /// </summary>
    private readonly ToolTip tips = new ToolTip { AutoPopDelay = 30000, InitialDelay = 450, ReshowDelay = 150 };
    private NumericUpDown gpuLimit, freeRamBelow, capFps;
    private ComboBox tempUnit, capGame;
    private Label capHint;
    private Toggle capsToggle;            // the "Frame caps" toggle - greys out the per-game cap controls
    /// <summary>
    /// Working copy of per-game frame caps, keyed by profile name and filled in OnLoad from every
    /// profile except Desktop. capFps edits it live, and SaveSettings copies it back onto profiles
    /// only on Save. Profiles sharing a name collapse to one entry (the last one read wins), and on
    /// Save all of them receive that value.
    /// </summary>
    private readonly Dictionary<string, int> caps = new Dictionary<string, int>();
    /// <summary>
    /// Set only by ImportProfiles after the config file on disk has been replaced, so a caller can
    /// tell an import-close from a Save-close; both end with DialogResult.OK.
    /// </summary>
    public bool Imported;
    private Label hotkeyLabel;
    /// <summary>
    /// Index order is fans, free RAM, stage down, stage up; ShowHotkeys and SaveSettings both rely
    /// on that order and on exactly four entries.
    /// </summary>
    private string[] hotkeys;             // the four VR hotkey strings, editable via Change
    /// <summary>
    /// Assigned from outside the form; the matching button does nothing while this is null.
    /// </summary>
    public Action ShowCpuList;            // opens the Intel CPU control list
    /// <summary>
    /// Set only after SaveSettings returns normally, just before the dialog closes with OK.
    /// </summary>
    public bool Saved;

    /// <summary>
    /// Only reads the current settings and registers toggles; no switches or rows exist until
    /// OnLoad, so the toggle list must be complete by then.
    /// </summary>
    public SettingsForm(Engine e)
    {
        Ui.FitToScreen(this, true);
        engine = e;
        // Every getter and setter lambda below closes over this same Settings object, so a
        // setter's change takes effect only when SaveSettings invokes it.
        var s = engine.Cfg.Settings;
        // A separate copy so that changing hotkeys in HotkeyForm doesn't touch settings until
        // Save.
        hotkeys = new[] { s.HotkeyFans, s.HotkeyFreeRam, s.HotkeyStageDown, s.HotkeyStageUp };
        Text = "TellaVan™ - Settings"; Icon = IconFactory.LoadAppIcon(0);
        AutoScaleMode = AutoScaleMode.None; FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false; MinimizeBox = false; StartPosition = FormStartPosition.CenterParent;
        BackColor = IconFactory.Background; ForeColor = IconFactory.TextColor;
        Font = new Font("Segoe UI", 11.5f);

        // Changing auto-detect also clears engine.Manual, whichever way the switch goes.
        AddToggle("Auto-detect games",
            "On: a game's profile turns on when the game starts and off when it closes. Off: nothing changes by itself.",
            () => s.AutoDetect, v => { s.AutoDetect = v; engine.Manual = false; });
        // Reads and writes autostart through SystemOps rather than the settings object, so its
        // state comes from the system each time the getter runs.
        AddToggle("Start with Windows",
            "Starts quietly in the tray when you sign in (Task Scheduler, no admin prompt).",
            SystemOps.AutostartEnabled, v => SystemOps.SetAutostart(v));
        AddToggle("Offer tunes for known programs",
            "When a video editor, audio program, streaming app or renderer that TellaVan™ knows runs for the first time, it asks whether to add a tune for it. Off: it never asks.",
            () => s.SuggestPrograms, v => s.SuggestPrograms = v);
        // Routed through engine.SetAutoFreeRam instead of assigning the field directly.
        AddToggle("Auto free RAM in games",
            "Empties Windows' standby memory at game start and when free RAM runs low in a game.",
            () => s.AutoFreeRam, v => engine.SetAutoFreeRam(v));
        // One switch drives both VrHotkeys and VoiceFeedback, but the getter reads only VrHotkeys,
        // so that value decides what the switch shows.
        AddToggle("VR hotkeys + voice",
            "Global keys (below) that work inside the game, confirmed by voice in the headset.",
            () => s.VrHotkeys, v => { s.VrHotkeys = v; s.VoiceFeedback = v; });
        // Toggles behind a capability check appear only on PCs where it holds, so the toggle
        // count, and with it the two-column split in OnLoad, varies per machine. Changing this one
        // also records ShareAsked either way.
        if (Learn.Available)
            AddToggle("Share session and tune data",
                "After each game session a short summary goes to tellavan.example: the game, your GPU and CPU model and driver, the tune, fps and 1% lows, temperatures, headset type and which mods ran. Claude tunes you import are sent too. No name, no files, no account info. It comes with this PC's machine code (a scrambled code from the PC's hardware), so one PC's results can be linked - private, but not fully anonymous. Off = nothing is sent.",
                () => s.ShareResults, v => { s.ShareResults = v; s.ShareAsked = true; });
        AddToggle("Session report after each game",
            "A short report in logs\\sessions after every game (2 min or longer): temperatures, clocks, bottleneck and a stage suggestion.",
            () => s.SessionReports, v => s.SessionReports = v);
        AddToggle("Network warning at game start",
            "Warns when Ethernet runs below 1 Gbps or a VPN is connected - both hurt Virtual Desktop / VR streaming.",
            () => s.NetworkWarning, v => s.NetworkWarning = v);
        AddToggle("1-second CSV logs",
            "Writes logs\\beastlog-<date>.csv (temperatures, clocks, power every second). Takes effect from the next start.",
            () => s.CsvLogging, v => s.CsvLogging = v);
        AddToggle("Show tooltips",
            "The help text that appears when you hover over buttons and readings.",
            () => s.ShowTooltips, v => s.ShowTooltips = v);
        AddToggle("Measure frame rate",
            "Real fps, 1% lows and stutter spikes while a game runs (Intel PresentMon, free and open source - downloaded once, about 1 MB, checked against Intel's release). Very light (about 1% of one CPU core, only while a game runs). Shown on the dashboard and in the session report. Not for anti-cheat games on 'hands-off'.",
            () => s.MeasureFps, v => s.MeasureFps = v);
        if (CpuTopology.IsHybrid)
            AddToggle("Pin games to the Performance cores",
                "Your CPU has both Performance and Efficiency cores. TellaVan™ pins a running game to the P-cores so the slower E-cores don't hold back the main thread - a real gain for CPU-bound sims.",
                () => s.CpuAffinity, v => s.CpuAffinity = v);
        AddToggle("Ease background apps in games (ProBalance)",
            "While a game runs, heavy background apps are nudged to below-normal priority so they don't steal CPU from the game, then put back when it stops. Never touches the game, Windows, recording / streaming apps, your camera software or TellaVan™. Off by default.",
            () => s.ProBalance, v => s.ProBalance = v);
        AddToggle("Keep a backup of your mod setup",
            "After a good session, TellaVan™ keeps a copy of each game's graphics-mod files (OptiScaler, ReShade, frame-gen mods - up to 600 MB per game). If a game update later breaks or removes them, it offers to put them back - always asks first, keeps what it replaces, never overwrites your own settings files. Never used for anti-cheat games.",
            () => s.KeepModBackups, v => s.KeepModBackups = v);
        // The getter needs both the saved flag and an actual install, so a flag left true without
        // the add-on present shows as off. Because SaveSettings calls the setter only when the
        // switch differs from the getter, install and uninstall happen on Save.
        if (XrLayer.Bundled)
            AddToggle("VR frame-rate add-on",
                "Shows the frame rate a VR game really sends to your headset on the dashboard (e.g. 'VR 45 fps', headset 90) while the VR light is lit. A small, signed OpenXR add-on that only counts frames - it changes nothing. On only while a tuned game without anti-cheat runs; never in anti-cheat games. Switching it off removes it.",
                () => s.VrFpsLayer && XrLayer.Installed,
                v =>
                {
                    if (v)
                    {
                        string note;
                        // The flag takes the install result, so a failed install leaves it false;
                        // the note is logged either way and shown to the user only on failure.
                        s.VrFpsLayer = XrLayer.Install(engine, out note);
                        engine.Log("VR frame-rate add-on: " + note);
                        if (!s.VrFpsLayer)
                            MessageBox.Show(this, "The VR frame-rate add-on couldn't be installed: " + note, "TellaVan™");
                    }
                    else { s.VrFpsLayer = false; XrLayer.Uninstall(engine); }
                });
        // The description drops the undervolt clause when HasCo is false and swaps the offset
        // range on X3D chips.
        if (RyzenTune.Supported)
            AddToggle("Ryzen tuning (beta)",
                "Per-game Ryzen tuning from each game's CPU preset: " +
                (!RyzenTune.HasCo ? "" : "a small Curve Optimizer undervolt (" + (!RyzenTune.X3D ? "-10 / -15" : "-5 / -10 on X3D chips") + ") so the cores boost higher and run cooler, and ") +
                "lower power limits for the cool 'undervolt' presets (never higher than your BIOS). Back to your BIOS settings when a game closes, when TellaVan™ exits and at every restart. Off = nothing is ever written to the CPU.",
                () => s.RyzenOptIn,
                v =>
                {
                    // The confirmation appears only when switching on; answering anything but Yes
                    // returns before any field is written, and switching off goes straight
                    // through.
                    if (v && MessageBox.Show(this,
                        "Ryzen tuning (beta) for your " + RyzenTune.Gen + (RyzenTune.X3D ? " X3D" : "") + ":\n\n" +
                        (!RyzenTune.HasCo ? "" : "• Each tuned game gets a small Curve Optimizer undervolt (" + (!RyzenTune.X3D ? "-10 or -15" : "-5 or -10") + "), so the cores boost higher and run cooler.\n") +
                        "• The cool 'undervolt' presets also lower the power limits (never above what your BIOS set).\n" +
                        "• Everything goes back to your BIOS settings when the game closes, when TellaVan™ exits, and at every restart. Your BIOS is never changed.\n" +
                        "• Every change is read back; if anything doesn't match, the CPU goes back to its BIOS settings and Ryzen tuning stops.\n\n" +
                        "It's a beta: an undervolt can make some CPUs unstable in some games. If a game crashes or the PC restarts, TellaVan™ goes back to stock (safe mode) - please send Settings > Report a problem so we can fix it.\n\nSwitch Ryzen tuning on?",
                        "TellaVan™", MessageBoxButtons.YesNo, MessageBoxIcon.Asterisk) != DialogResult.Yes)
                        return;
                    s.RyzenOptIn = v;
                    // Both the saved flag and RyzenTune.OptIn are set so the running tuner follows
                    // the choice at once, not only after the next load.
                    RyzenTune.OptIn = v;
                    engine.Log("Ryzen tuning (beta) " + (v ? "switched on in Settings." : "switched off in Settings - CPU back to its BIOS settings."));
                });
        AddToggle("Leave my OpenXR runtime alone",
            "Off (normal): when a game starts, TellaVan™ sets the OpenXR runtime your headset needs (Virtual Desktop, SteamVR, Meta, Pimax) and puts your own back when the game closes. Pimax keeps whichever Pimax runtime is active (PimaxXR or Pimax Play's). On: TellaVan™ never changes the OpenXR runtime - you pick it yourself (for example in the PimaxXR Control Center).",
            () => s.OpenXrLeave,
            v => { s.OpenXrLeave = v; engine.Log("OpenXR runtime: " + (v ? "left alone from now on (Settings)." : "set for the headset again (Settings).")); });
        AddToggle("Frame caps",
            "Lets you set a frame-rate limit per game (below). Off = no caps; switching it off removes the caps this app set. NVIDIA: the driver applies a cap the next time the game starts. AMD: Radeon Chill holds the cap while the game runs (Anti-Lag is off meanwhile) and your own AMD settings come back when it closes.",
            () => s.FrameCapsOn, v => s.FrameCapsOn = v);
        // Works only because "Frame caps" is the most recently added toggle at this point; adding
        // another toggle between the two calls would point capsToggle at the wrong row.
        capsToggle = toggles[toggles.Count - 1];      // the "Frame caps" toggle, for the cap controls to watch
        AddToggle("Games use the fast GPU",
            "PCs and laptops with two graphics chips: sets each game to the fast graphics card in Windows' own graphics settings (from the game's next start). Nothing happens on PCs with one graphics card.",
            () => s.ForceFastGpu, v => s.ForceFastGpu = v);
        AddToggle("Close Windows background apps while playing",
            "Closes the Windows programs you tick under 'Background apps' (Discord, Spotify, launchers...) when a game starts and reopens them when it closes - the game itself is never touched. Off by default; only apps you choose are closed, and game launchers, VR, graphics, audio, RGB and anti-virus software are never touched.",
            () => s.CloseBgApps, v => s.CloseBgApps = v);
        if (Power.HasBattery)
            AddToggle("Quiet tune on battery",
                "Laptops: while unplugged, games get the cooler 'undervolt' stage and the Balanced power plan - longer battery, less heat. Back to normal as soon as you plug in.",
                () => s.BatteryQuiet, v => s.BatteryQuiet = v);
    }

    /// <summary>
    /// Only records the row; the ToggleSwitch is created in OnLoad and stays null on the Toggle
    /// until then.
    /// </summary>
    public void AddToggle(string label, string tip, Func<bool> @get, Action<bool> @set)
        => toggles.Add(new Toggle { Name = label, Tip = tip, Get = @get, Set = @set });

    protected override void OnLoad(EventArgs ev)
    {
        // Paid flags below are matched on exact label text, so renaming one of those labels in the
        // constructor drops its paid marking; with licensing off every toggle gets Paid = false.
        base.OnLoad(ev);
        // with licensing on, these switches are paid features
        foreach (var it in toggles)
            if (it.Name == "VR hotkeys + voice" || it.Name == "Frame caps" ||
                it.Name == "Ryzen tuning (beta)" ||
                it.Name == "Games use the fast GPU" ||
                it.Name == "Quiet tune on battery")
                it.Paid = Brand.Licensing;
        float sc = Ui.DpiScale(this);
        // Scales design pixels by the DPI factor and truncates: at 1.5, S(430) = 645 and S(31) =
        // 46.
        Func<int, int> S = v => (int)(v * sc);

        // lw is the width of a switch or value row, c1 and c2 are the left and right column x, and
        // y is the running top. At scale 1, c2 = 24 + 430 + 26 = 480.
        int lw = S(430), c1 = S(24), c2 = c1 + lw + S(26), y = S(16);
        var s = engine.Cfg.Settings;
        if (Brand.Licensing)
        {
            // License status row + key box.
            var lic = new Label { AutoSize = false, TextAlign = ContentAlignment.MiddleLeft, Font = new Font("Segoe UI Semibold", 12f), Text = "License:  TellaVan™ " + License.Status };
            // Colour follows licence state: licensed uses the good colour, a trial with days left
            // the warning colour, anything else the normal text colour.
            lic.ForeColor = License.Licensed ? IconFactory.Good : (License.TrialDaysLeft > 0 ? IconFactory.Warning : IconFactory.TextColor);
            lic.SetBounds(c1, y, lw + S(200), S(34));
            Controls.Add(lic);
            var key = new BigButton("License...", "★") { Dock = DockStyle.None, FontPt = 11f };
            key.SetBounds(c2 + lw - S(200), y, S(200), S(36)); Controls.Add(key);
            tips.SetToolTip(key, "Enter a key or license code, see this PC's machine code, pick the Free games, or get Pro.");
            // Only the status text is refreshed after LicenseForm closes; the locked state of the
            // switches, worked out once below, is not recomputed.
            key.Click += (_, __) => { using (var lf = new LicenseForm(engine)) lf.ShowDialog(this); lic.Text = "License:  TellaVan™ " + License.Status; };
            y += S(48);
            AddSeparator(y - S(8));
        }
        // Two columns so the list doesn't run off the bottom of the dialog.
        int half = (toggles.Count + 1) / 2;
        // half is the rounded-up midpoint, so the left column takes the extra row: with 17
        // toggles, indices 0-8 fill left rows 0-8 and 9-16 fill right rows 0-7.
        for (int idx = 0; idx < toggles.Count; idx++)
        {
            var it = toggles[idx];
            // A locked switch shows off even when the stored value is on; SaveSettings skips such
            // toggles, so the stored value is kept.
            bool locked = it.Paid && !License.Pro;       // paid feature without Pro: switch is off here
            it.Switch = new ToggleSwitch(it.Name) { Dock = DockStyle.None };
            // a locked paid feature shows as off
            it.Switch.Checked = it.Get() && !locked;
            var capturedI = it;
            // Setting Checked back to false inside this handler raises CheckedChanged again, and
            // that second pass sees the switch off and does nothing. The add-on prompt fires only
            // when switching on while the getter reports it as not installed; the install itself
            // waits for Save.
            it.Switch.CheckedChanged += (_, __) =>
            {
                ((Control)_).Invalidate();
                // clicking ON a locked paid feature offers the unlock; declining keeps it off
                if (capturedI.Paid && capturedI.Switch.Checked && !License.Pro &&
                    !ProGate.Check(this, engine, "\"" + capturedI.Name + "\"")) capturedI.Switch.Checked = false;
                // switching the VR frame-rate add-on on asks first; it is installed on Save
                if (capturedI.Name == "VR frame-rate add-on" && capturedI.Switch.Checked && !capturedI.Get())
                {
                    if (MessageBox.Show(this, XrLayer.Explain() + "\r\n\r\nInstall it when you press Save?", "TellaVan™ - VR frame-rate add-on", MessageBoxButtons.YesNo, MessageBoxIcon.Asterisk) != DialogResult.Yes)
                        capturedI.Switch.Checked = false;
                }
            };
            // The first half of the list goes to the left column and the rest to the right, each
            // starting at row 0.
            int col = idx < half ? 0 : 1, row = idx < half ? idx : idx - half;
            it.Switch.SetBounds(col == 0 ? c1 : c2, y + row * S(31), lw, S(27));
            tips.SetToolTip(it.Switch, it.Tip);
            Controls.Add(it.Switch);
        }
        // The left column is always the taller, so its row count alone moves y past the switch
        // grid.
        y += half * S(31) + S(12);
        AddSeparator(y - S(8));
        int yr = y;                                   // the right column runs alongside the left one

        tempUnit = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, FlatStyle = FlatStyle.Flat, BackColor = IconFactory.Surface, ForeColor = IconFactory.TextColor };
        tempUnit.Items.AddRange(new object[] { "Fahrenheit (°F)", "Celsius (°C)" });
        // Index 0 is Fahrenheit; SaveSettings maps it back with SelectedIndex == 0, so the item
        // order must stay.
        tempUnit.SelectedIndex = s.Fahrenheit ? 0 : 1;
        y = AddRow("Temperatures shown in", tempUnit, S(170), c1, y, S(250), "Tray, dashboard and tooltips. Limits and logs always stay in °C.");

        // The stored limit is clamped into 65..90 first, because NumericUpDown rejects an
        // out-of-range Value; a stored 95 shows as 90 and is saved as 90.
        gpuLimit = new NumericUpDown { Minimum = 65, Maximum = 90, Value = Math.Max(65, Math.Min(90, s.GpuTempLimitC)), BackColor = IconFactory.Surface, ForeColor = IconFactory.TextColor };
        y = AddRow("GPU temperature limit (°C)", gpuLimit, S(90), c1, y, S(250), "Above this the app lowers the running game's GPU overclock step by step. 83 °C is a safe default.");

        // Same clamping into 1..32 GB; a stored 0 shows and saves as 1.
        freeRamBelow = new NumericUpDown { Minimum = 1, Maximum = 32, Value = Math.Max(1, Math.Min(32, s.FreeRamBelowGB)), BackColor = IconFactory.Surface, ForeColor = IconFactory.TextColor };
        y = AddRow("Free RAM when less than (GB)", freeRamBelow, S(90), c1, y, S(250), "In a game, Auto free RAM empties the standby memory when free RAM drops below this.");

        capGame = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, FlatStyle = FlatStyle.Flat, BackColor = IconFactory.Surface, ForeColor = IconFactory.TextColor };
        // The Desktop profile is skipped by reference, so it gets no cap entry and SaveSettings
        // never changes its cap.
        foreach (var p in engine.Cfg.Profiles)
            if (!ReferenceEquals(p, engine.Cfg.Desktop)) { capGame.Items.Add(p.Name); caps[p.Name] = p.FrameCapFps; }
        capFps = new NumericUpDown { Minimum = 0, Maximum = 500, BackColor = IconFactory.Surface, ForeColor = IconFactory.TextColor };
        yr = AddRow("Frame cap for game", capGame, S(250), c2, yr, S(170), "A frame-rate limit for one game - NVIDIA: set inside the driver (like the Max Frame Rate setting in the NVIDIA app); AMD: Radeon Chill. Only used when the 'Frame caps' switch is on. 0 = no cap. A cap a little under your average fps gives smoother, cooler, quieter play. NVIDIA: takes effect the next time the game starts. AMD: Radeon Chill holds the cap while the game runs.");
        yr = AddRow("Frame cap (fps, 0 = none)", capFps, S(90), c2, yr, S(250), "A frame-rate limit for one game - NVIDIA: set inside the driver (like the Max Frame Rate setting in the NVIDIA app); AMD: Radeon Chill. Only used when the 'Frame caps' switch is on. 0 = no cap. A cap a little under your average fps gives smoother, cooler, quieter play. NVIDIA: takes effect the next time the game starts. AMD: Radeon Chill holds the cap while the game runs.");
        capHint = new Label { AutoSize = false, ForeColor = IconFactory.MutedText, Font = new Font("Segoe UI", 9.5f) };
        capHint.SetBounds(c2, yr - S(4), lw, S(40));
        tips.SetToolTip(capHint, "A frame-rate limit for one game - NVIDIA: set inside the driver (like the Max Frame Rate setting in the NVIDIA app); AMD: Radeon Chill. Only used when the 'Frame caps' switch is on. 0 = no cap. A cap a little under your average fps gives smoother, cooler, quieter play. NVIDIA: takes effect the next time the game starts. AMD: Radeon Chill holds the cap while the game runs.");
        Controls.Add(capHint);
        // A running game's profile is preselected; IndexOf returns -1 when that name isn't listed,
        // and Math.Max turns that into the first item.
        string preselect = engine.Active != null && engine.IsGame ? engine.Active.Name : null;
        if (capGame.Items.Count > 0) capGame.SelectedIndex = Math.Max(0, preselect == null ? 0 : capGame.Items.IndexOf(preselect));
        // Stored caps are clamped into 0..500 for display; ValueChanged is not hooked yet, so this
        // first assignment doesn't write back into caps.
        if (capGame.SelectedItem != null) capFps.Value = Math.Min(500, Math.Max(0, caps[(string)capGame.SelectedItem]));
        // Switching games loads that game's cap; if the clamped value differs from what capFps
        // holds, the ValueChanged handler below stores the clamped value back for that game.
        capGame.SelectedIndexChanged += (_, __) => { if (capGame.SelectedItem != null) capFps.Value = Math.Min(500, Math.Max(0, caps[(string)capGame.SelectedItem])); };
        // Each edit is written straight into caps for the selected game, so edits to several games
        // survive switching between them until Save.
        capFps.ValueChanged += (_, __) => { if (capGame.SelectedItem != null) caps[(string)capGame.SelectedItem] = (int)capFps.Value; };
        // UpdateCapControls is hooked here rather than in the toggle loop because capGame, capFps and capHint
        // must exist before it runs.
        if (capsToggle != null) capsToggle.Switch.CheckedChanged += delegate { UpdateCapControls(); };
        // Sets the initial enabled state and hint before the user touches anything.
        UpdateCapControls();
        // Continues below whichever column ended lower, plus a gap.
        y = Math.Max(y, yr + S(36)) + S(8);
        AddSeparator(y - S(8));
        hotkeyLabel = new Label { AutoSize = false, ForeColor = IconFactory.MutedText, Font = new Font("Segoe UI", 10.5f) };
        hotkeyLabel.SetBounds(c1, y, lw, S(118)); Controls.Add(hotkeyLabel);
        ShowHotkeys();

        // Two buttons share one row of width lw with a 12-pixel gap between them.
        int bw = (lw - S(12)) / 2, bh = S(34);
        var btns = new List<BigButton>();
        // Creates a button with its tooltip and click action and queues it in btns; positions are
        // set only after all buttons exist, because the count depends on the conditional ones.
        Func<string, string, string, Action, BigButton> mk = (text, icon, tip, on) =>
        {
            var btn = new BigButton(text, icon) { Dock = DockStyle.None, FontPt = 9.75f };
            tips.SetToolTip(btn, tip); btn.Click += (_, __) => on();
            btns.Add(btn); Controls.Add(btn);
            return btn;
        };
        mk("Change VR hotkeys", "⌨", "Pick new key combinations for the four VR hotkeys.", () =>
        {
            using (var hf = new HotkeyForm(hotkeys))
                if (hf.ShowDialog(this) == DialogResult.OK && hf.Result != null) { hotkeys = hf.Result; ShowHotkeys(); }
        });
        mk("CPU control list", "▣", "Every Intel XTU CPU control and its current value, in Notepad (Intel K CPUs with XTU only).", () => { if (ShowCpuList != null) ShowCpuList(); });
        // Export and import each pass ProGate.Check before running.
        mk("Export profiles", "↑", "Saves all your games, stages, add-ons and settings to one file - to keep, or to move to a new PC. (The app also keeps a daily automatic backup of the last 14 days in the backups folder.)", () => { if (ProGate.Check(this, engine, "Export profiles")) ExportProfiles(); });
        mk("Import profiles", "↓", "Loads a file you exported earlier and replaces the current profiles and settings. The current ones are backed up first.", () => { if (ProGate.Check(this, engine, "Import profiles")) ImportProfiles(); });
        mk("Report a problem", "✉", "Sends a description and the app's logs to the TellaVan™ developer (you see exactly what's included first).", () => { using (var rf = new ReportForm(engine)) rf.ShowDialog(this); });
        if (Updater.Available)
            mk("Update to " + Updater.NewVersion, "↑", "Downloads the new version, checks it, closes TellaVan™ and starts the installer. Profiles are kept.", () => { if (TrayContext.Current != null) Updater.Install(this, TrayContext.Current.Shutdown); });
        mk("Background apps", "✕", "Choose which background apps (cloud sync, chat, browsers...) may be closed while you play. Known-safe ones are marked.", () => { using (var bf = new BgAppsForm(engine)) bf.ShowDialog(this); });
        // If no browser can be started, the error and the guide's address are shown instead.
        mk("How to use (website)", "?", "Opens the TellaVan™ user guide on tellavan.example - every button and setting explained, step by step.", () => { try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://tellavan.example/guide") { UseShellExecute = true }); } catch (Exception ex) { MessageBox.Show(this, "Couldn't open the browser: " + ex.Message + "\r\n\r\nThe guide is at tellavan.example/guide", "TellaVan™"); } });
        if (Readme.Exists)
            mk("Read me & terms", "ℹ", "What the app does, how to use it with Claude, and the terms of use.", () => Readme.Show(this, false));
        for (int i = 0; i < btns.Count; i++)
        {
            // Buttons fill the right column two per row: i = 3 goes to column 1, row 1.
            int col = i % 2, row = i / 2;
            btns[i].SetBounds(c2 + col * (bw + S(12)), y + row * (bh + S(8)), bw, bh);
        }
        // Advances by whichever is taller, the hotkey label's 118 or the button rows.
        y += Math.Max(S(118), ((btns.Count + 1) / 2) * (bh + S(8))) + S(10);
        if (Brand.CopyNotice.Length > 0)
        {
            var copy = new Label { Text = Brand.CopyNotice, AutoSize = false, ForeColor = IconFactory.MutedText, Font = new Font("Segoe UI", 10f) };
            copy.SetBounds(c1, y - S(6), lw * 2, S(26)); Controls.Add(copy); y += S(26);
        }
        // Save / Cancel live in a bottom panel that always shows the buttons,
        // whatever height the content above turned out to be.
        var save = new BigButton("Save", "✓") { Dock = DockStyle.None, Primary = true, FontPt = 12f };
        var cancel = new BigButton("Cancel", "") { Dock = DockStyle.None, FontPt = 12f };
        // Move existing content into a scrollable panel (the y values already accumulated above are reused as-is).
        var scroll = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = IconFactory.Background };
        // ToList takes a snapshot first, because moving a control out of Controls while
        // enumerating that same collection would change it mid-loop.
        foreach (Control ctl in Controls.Cast<Control>().ToList()) { Controls.Remove(ctl); scroll.Controls.Add(ctl); }
        // An empty label placed at the final y so the scroll extent includes the bottom margin.
        var tail = new Label { AutoSize = false, BackColor = IconFactory.Background };      // forces the bottom margin after the last content
        tail.SetBounds(c1, y, S(10), S(8));
        scroll.Controls.Add(tail);
        var bottom = new Panel { Dock = DockStyle.Bottom, Height = S(66), BackColor = IconFactory.Background };
        bottom.Controls.Add(save); bottom.Controls.Add(cancel);
        // Both buttons are pinned to the bottom panel's right edge on every layout, so resizing
        // keeps them in view.
        bottom.Layout += (_, __) =>
        {
            save.SetBounds(bottom.ClientSize.Width - S(356), S(10), S(160), S(46));
            cancel.SetBounds(bottom.ClientSize.Width - S(184), S(10), S(160), S(46));
        };
        AutoScroll = false;                                                    // scrolling lives in the panel now
        Controls.Add(scroll); Controls.Add(bottom);
        // Width runs to the right column's edge plus a margin; height is the content's y plus 76
        // for the 66-pixel bottom panel and a gap.
        ClientSize = new Size(c2 + lw + S(24), y + S(76));                     // content + bottom panel
        // SaveSettings runs first; only after it returns normally is Saved set and the dialog
        // closed with OK.
        save.Click += (_, __) => { SaveSettings(); Saved = true; DialogResult = DialogResult.OK; Close(); };
        cancel.Click += (_, __) => { DialogResult = DialogResult.Cancel; Close(); };
        tips.Active = s.ShowTooltips;
    }

    /// <summary>
    /// A one-pixel line at a fixed scaled x of 24 and width of 886, independent of lw.
    /// </summary>
    private void AddSeparator(int top)
    {
        float fs = Ui.DpiScale(this);
        Controls.Add(new Label { BackColor = Color.FromArgb(52, 56, 66), AutoSize = false, Bounds = new Rectangle((int)(24 * fs), top, (int)(886 * fs), 1) });
    }

    /// <summary>
    /// Cap controls are enabled only while the Frame caps switch is on. The hint is chosen by GPU
    /// vendor, compared case-insensitively: an unknown or missing GPU gets the hardware notice,
    /// otherwise the text depends on vendor and switch state.
    /// </summary>
    private void UpdateCapControls()
    {
        bool on = capsToggle != null && capsToggle.Switch.Checked;
        capGame.Enabled = on; capFps.Enabled = on;
        bool nv = engine.Gpu != null && string.Equals(engine.Gpu.Vendor, "NVIDIA", StringComparison.OrdinalIgnoreCase);
        bool amd = engine.Gpu != null && string.Equals(engine.Gpu.Vendor, "AMD", StringComparison.OrdinalIgnoreCase);
        capHint.Text = nv || amd ? (on ? (amd ? "AMD: set with Radeon Chill while the game runs (Anti-Lag off meanwhile)." : "Takes effect the next time that game starts.") : "Switch 'Frame caps' on to set a cap per game.") : "Frame caps need an NVIDIA or AMD Radeon card.";
    }

    /// <summary>
    /// Exports engine.Cfg as it currently stands, so unsaved edits in this dialog are not included;
    /// write errors are shown and the dialog stays open.
    /// </summary>
    private void ExportProfiles()
    {
        using (var dlg = new SaveFileDialog { Filter = "Profiles (*.json)|*.json", FileName = "TellaVan-profiles-" + DateTime.Now.ToString("yyyy-MM-dd") + ".json", InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal) })
        {
            if (dlg.ShowDialog(this) != DialogResult.OK) return;
            try { File.WriteAllText(dlg.FileName, Store.ExportJson(engine.Cfg)); engine.Log("Profiles exported to " + dlg.FileName); MessageBox.Show(this, "Saved:\n" + dlg.FileName, "TellaVan™"); }
            catch (Exception ex) { MessageBox.Show(this, "Could not save: " + ex.Message, "TellaVan™"); }
        }
    }

    /// <summary>
    /// Steps run in order: parse, confirm, force the telemetry overlay off, back up the current
    /// config, overwrite the config file, then close with Imported set. Any error along the way is
    /// shown and the dialog stays open; engine.Cfg in memory is not replaced here.
    /// </summary>
    private void ImportProfiles()
    {
        using (var dlg = new OpenFileDialog { Filter = "Profiles (*.json)|*.json|All files|*.*", InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal) })
        {
            if (dlg.ShowDialog(this) != DialogResult.OK) return;
            try
            {
                string text = File.ReadAllText(dlg.FileName); var imported = Store.ParseImport(text);
                if (!HardwareReview.ConfirmImport(this, engine, imported)) return;
                // an imported file never switches the telemetry overlay on
                if (imported.Settings != null) imported.Settings.TelemetryOverlay = false;
                string back = Path.Combine(Store.Dir, "backups"); Directory.CreateDirectory(back);
                // The backup name is stamped to the second and overwrite is allowed, so two
                // imports within the same second keep only the later backup.
                if (File.Exists(Store.ConfigPath)) File.Copy(Store.ConfigPath, Path.Combine(back, "profiles-before-import-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".json"), true);
                File.WriteAllText(Store.ConfigPath, Store.ExportJson(imported)); engine.Log("Profiles imported from " + dlg.FileName); Imported = true; DialogResult = DialogResult.OK; Close();
            }
            catch (Exception ex) { MessageBox.Show(this, "That file could not be imported: " + ex.Message, "TellaVan™"); }
        }
    }

    /// <summary>
    /// Puts a label and its control on one line, the control 8 pixels right of the label and 2
    /// pixels lower, and returns the next row's top, 42 scaled pixels below.
    /// </summary>
    private int AddRow(string text, Control control, int width, int x, int top, int labelWidth, string tip)
    {
        float fs = Ui.DpiScale(this);
        Label lb = new Label
        {
            Text = text,
            AutoSize = false,
            TextAlign = ContentAlignment.MiddleLeft
        };
        lb.SetBounds(x, top, labelWidth, (int)(34 * fs));
        control.Font = new Font("Segoe UI", 11.5f);
        control.SetBounds(x + labelWidth + (int)(8 * fs), top + (int)(2 * fs), width, (int)(30 * fs));
        tips.SetToolTip(lb, tip);
        tips.SetToolTip(control, tip);
        Controls.Add(lb);
        Controls.Add(control);
        return top + (int)(42 * fs);
    }

    private void ShowHotkeys()
    {
        // Reads exactly four entries, in the order the hotkeys field keeps.
        hotkeyLabel.Text = "VR hotkeys (defaults Ctrl+Shift+F9 / F10 / F11 / F12):\r\n   " + hotkeys[0] + "   Fans 100% on / off\r\n   " + hotkeys[1] + "   Free RAM\r\n   " + hotkeys[2] + "   Stage down (running game)\r\n   " + hotkeys[3] + "   Stage up (running game)";
    }

    private void SaveSettings()
    {
        // hadCaps is read before any setter runs, so it holds the Frame caps state from before
        // this Save.
        var s = engine.Cfg.Settings; bool hadCaps = s.FrameCapsOn;
        // snapshot each profile's cap before the per-game caps are copied over
        var capsBefore = new Dictionary<Profile, int>();
        // Snapshot taken before caps are copied onto profiles, so changed caps can be found by
        // comparison.
        foreach (var p in engine.Cfg.Profiles) capsBefore[p] = p.FrameCapFps;
        // commit the switch board (locked paid feature = leave it alone)
        foreach (var it in toggles)
            if (!it.Paid || License.Pro)
                if (it.Switch.Checked != it.Get()) it.Set(it.Switch.Checked);
        // per-game frame caps live on each profile
        foreach (var p in engine.Cfg.Profiles)
            if (caps.TryGetValue(p.Name, out int v)) p.FrameCapFps = v;
        // Profiles whose cap differs from the snapshot.
        var affected = engine.Cfg.Profiles.Where(p => capsBefore.ContainsKey(p) && capsBefore[p] != p.FrameCapFps).ToList();
        // Three cases: switched on applies every cap above 0; switched off strips profiles with a
        // cap now or before; still on reapplies only the changed ones. Still off does nothing.
        if (s.FrameCapsOn && !hadCaps) engine.ApplyFrameCapsAsync(engine.Cfg.Profiles.Where(p => p.FrameCapFps > 0), true);          // caps switched on: apply every set cap
        else if (!s.FrameCapsOn && hadCaps) engine.ApplyFrameCapsAsync(engine.Cfg.Profiles.Where(p => p.FrameCapFps > 0 || capsBefore[p] > 0), false);      // caps off: strip the ones this app set (off-thread)
        else if (s.FrameCapsOn && affected.Count > 0) engine.ApplyFrameCapsAsync(affected, true);                                    // only the ones that actually changed
        // misc settings
        s.Fahrenheit = tempUnit.SelectedIndex == 0;
        // Both casts are exact, because the controls allow no decimal places by default.
        s.GpuTempLimitC = (int)gpuLimit.Value;
        s.FreeRamBelowGB = (int)freeRamBelow.Value;
        s.HotkeyFans = hotkeys[0]; s.HotkeyFreeRam = hotkeys[1]; s.HotkeyStageDown = hotkeys[2]; s.HotkeyStageUp = hotkeys[3];
        // The config is written once, after every field is set; the Background apps picker opens
        // after that.
        Store.SaveConfig(engine.Cfg);
        // first time Background apps is switched on without any chosen: let
        // you pick the list right away instead of discovering it later
        if (s.CloseBgApps && (s.CloseInGames == null || s.CloseInGames.Count == 0))
            using (var bf = new BgAppsForm(engine)) bf.ShowDialog(this);
        // Logs every switch as shown, including locked paid ones, which appear off whatever is
        // stored.
        engine.Log("Settings saved: " + string.Join(", ", toggles.Select(t => t.Name + " " + (!t.Switch.Checked ? "off" : "on"))) + "; " + (!s.Fahrenheit ? "°C" : "°F") + ", GPU limit " + s.GpuTempLimitC + " C, free RAM below " + s.FreeRamBelowGB + " GB, hotkeys " + string.Join(" / ", hotkeys));
    }

    /// <summary>
    /// One switch row: its label, help text, how to read and write the setting, its switch (null
    /// until OnLoad), and whether it is a paid feature.
    /// </summary>
    private class Toggle
    {
        public string Name;

        public string Tip;

        public Func<bool> Get;

        public Action<bool> Set;

        public ToggleSwitch Switch;

        public bool Paid;
    }
}
}
