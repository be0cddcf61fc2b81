/*
 * Runs the application from the notification area. It sets up two tray icons that are repainted
 * from engine samples, a context menu rebuilt each time it opens, the dashboard window, and a
 * chain of one-shot WinForms timers that stagger the startup prompts. Engine events (samples,
 * notices, found programs, quick exits, mod restore offers) arrive here and become icon repaints,
 * balloons or message boxes, most of them deferred through a short timer so the dialog opens after
 * the raising handler has returned. User answers are written back into engine.Cfg and saved
 * through Store.SaveConfig straight away. Shutdown is guarded so it runs once, and ends the
 * message loop through ExitThread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Drawing;
using System.Windows.Forms;
using System.Reflection;
using System.Globalization;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using Timer = System.Windows.Forms.Timer;

namespace BeastTuner {
    // Owns the tray icons (GPU temperature and CPU temperature), the right-click menu,
    // the dashboard window and the background engine. Left-click opens the dashboard.

    public class TrayContext : ApplicationContext {

        /// <summary>
        /// Created with the field, before the constructor body runs; all its events are subscribed
        /// in the constructor before engine.Start(), so the first samples and notices already reach
        /// their handlers.
        /// </summary>
        private Engine engine = new Engine();
        /// <summary>
        /// Created lazily by ShowDashboard and recreated once disposed; every other use checks null
        /// and IsDisposed first, and dialogs take it as owner only when it is also visible.
        /// </summary>
        private Dashboard dashboard;
        /// <summary>
        /// The GPU icon is made visible in the constructor; the CPU icon stays hidden until
        /// OnSampleArt has drawn its first picture.
        /// </summary>
        private NotifyIcon tray = new NotifyIcon();
        private NotifyIcon trayCpu = new NotifyIcon();
        /// <summary>
        /// Shared by both tray icons and cleared and refilled by BuildMenu on every Opening, so
        /// checks and labels always reflect the current state.
        /// </summary>
        private ContextMenuStrip menu = new ContextMenuStrip();
        /// <summary>
        /// All three are set to the same loaded app icon in the constructor; UpdateArt picks among
        /// them only until the first good GPU sample arrives.
        /// </summary>
        private Icon iconNormal;
        private Icon iconActive;
        private Icon iconSafe;
        /// <summary>
        /// Set by the constructor so other code can reach the running instance, for example to call
        /// RefreshIcon or SetHotkeys.
        /// </summary>
        public static TrayContext Current;
        private UpdateForm updateForm;
        /// <summary>
        /// The last release version shown in an update window; starting empty, any non-empty new
        /// version differs from it, and each version is offered at most once per run.
        /// </summary>
        private string offeredVersion = string.Empty;

        // GPU-art state: a new icon only when a temperature or the mode changes.
        private int artTemp = int.MinValue, artCpu = int.MinValue;
        /// <summary>
        /// Holds the mode and the active profile name joined together, for example "idle" plus
        /// "Desktop" gives "idleDesktop"; UpdateArt empties it to force the next repaint.
        /// </summary>
        private string artMode = string.Empty;
        /// <summary>
        /// The currently shown drawn icons; each is disposed only after its replacement has been
        /// assigned to the tray.
        /// </summary>
        private Icon artTempIcon;
        private Icon artCpuIcon;

        /// <summary>
        /// Static, so RunSetup can see an open wizard and raise it instead of opening a second one.
        /// </summary>
        private static SetupWizard setupForm;
        /// <summary>
        /// Stops ShowTrialEnded from opening a second trial window while one is already showing,
        /// for example when the lock-watch timer ticks during the dialog.
        /// </summary>
        private bool warnShowingNow = false;
        /// <summary>
        /// The named event a second start sets; kept for the lifetime of the process so it stays
        /// open.
        /// </summary>
        private EventWaitHandle showSignal;
        /// <summary>
        /// Marked volatile so the reset made from the FreeRamAsync callback is seen when the menu
        /// is next rebuilt or the next request is made.
        /// </summary>
        private volatile bool freeRamBusy = false;
        /// <summary>
        /// Shutdown can be reached from the menu, the trial window, the session ending and the
        /// updater; this flag makes only the first call do the work.
        /// </summary>
        private bool shuttingDown = false;

        /// <summary>
        /// startHidden decides whether the dashboard opens at the end; a first run or a self-test
        /// flag overrides it.
        /// </summary>
        public TrayContext(bool startHidden) {
            Current = this;
            // Opened first so a second start is picked up even while the rest of the setup runs.
            ListenForSecondStart();
            // Sized to the system small-icon width, which is the size the tray uses.
            iconNormal = iconActive = iconSafe = IconFactory.LoadAppIcon(SystemInformation.SmallIconSize.Width);
            tray.Icon = iconNormal;
            tray.Text = "EveryRig™";
            tray.Visible = true;
            tray.ContextMenuStrip = menu;
            // Double-click and left-click both open the dashboard; a right-click falls through to
            // the context menu.
            tray.DoubleClick += OnDoubleClick;
            tray.MouseClick += OnMouseClick;

            // Second tray icon: the CPU temperature.
            trayCpu.Text = "EveryRig™ - CPU";
            trayCpu.ContextMenuStrip = menu;
            trayCpu.DoubleClick += OnTrayCpuActivate;
            trayCpu.MouseClick += OnTrayCpuClick;

            // Rebuilding on Opening means the menu never has to be kept in sync with engine
            // changes.
            menu.Opening += OnMenuOpening;
            engine.Notify += ShowBalloon;
            engine.ModRestoreOffer += OnModRestoreOffer;

            Updater.Found += OnUpdateFound;
            // Sampled has two handlers: this one checks for an update to offer, OnSampleArt
            // repaints the icons.
            engine.Sampled += OnSample;

            License.Purchased += OnFirstPurchase;
            License.ResumePendingBuy();           // finish a purchase cut short by a restart
            engine.ProgramFound += OnProgramFound;
            engine.QuickExitTwice += OnQuickExitTwice;
            // A profile switch forces a repaint, because the profile name is part of artMode and
            // of the tooltips.
            engine.ProfileChanged += UpdateArt;
            engine.Sampled += OnSampleArt;
            // Started only after every handler is attached.
            engine.Start();

            {
                // accept tunes downloaded from Claude, and ask once about sharing results
                if (Learn.Available) {
                    // The context passed along is the current thread's, or a new WindowsForms one
                    // created here on the UI thread when none is installed yet.
                    Learn.WatchDownloads(engine, SynchronizationContext.Current ?? new WindowsFormsSynchronizationContext(),
                        t => AutoTryOffered(t), imp => OnLearnProfilesImported(imp));
                    // Asked only when it has never been asked, setup has completed at least once
                    // and the license is not locked; the question waits 20 seconds after start.
                    if (!engine.Cfg.Settings.ShareAsked && engine.Cfg.Settings.SetupVersion > 0 && !License.Locked) {
                        // One-shot timer pattern used throughout: the tick stops and disposes its
                        // own timer before doing the work, so the work runs once.
                        var askTimer = new Timer();
                        askTimer.Interval = 20000;
                        askTimer.Tick += delegate {
                            askTimer.Stop();
                            askTimer.Dispose();
                            AskShareConsent();
                        };
                        askTimer.Start();
                    }
                }
                // Binds the gamer hotkeys from the saved settings; with the setting off, or
                // without Pro, any earlier binding is only released.
                SetHotkeys(engine.Cfg.Settings.VrHotkeys);     // global gamer keys
                UpdateArt();
                // Counts as a first run when the store says so, or when setup never completed and
                // at most one profile exists, for example a config holding only the desktop
                // profile.
                if (!License.Locked && (Store.FirstRun || (engine.Cfg.Settings.SetupVersion == 0
                                      && engine.Cfg.Profiles.Count <= 1))) {
                    // The wizard opens 600 ms later, after the constructor has returned and the
                    // message loop is running.
                    var firstRunTimer = new Timer();      // let the tray icon appear first
                    firstRunTimer.Interval = 600;
                    firstRunTimer.Tick += delegate { firstRunTimer.Stop(); firstRunTimer.Dispose(); RunSetup(null); };
                    firstRunTimer.Start();
                    // Forcing startHidden skips the normal dashboard open below, unless a
                    // self-test flag is present.
                    startHidden = true;                   // the wizard comes up instead
                }

                // A Windows logoff or shutdown goes through the same Shutdown path as the Exit
                // menu item.
                Microsoft.Win32.SystemEvents.SessionEnding += OnWindowsEnding;

                // a self-test requested from the menu runs once the dashboard is up
                {
                    // The flag is deleted before the test runs so it runs only once; if the delete
                    // fails, the test runs again on the next start.
                    string selfTestFlag = Path.Combine(Store.Dir, "run-selftest.flag");
                    if (File.Exists(selfTestFlag)) {
                        try { File.Delete(selfTestFlag); } catch { }
                        // Opens the dashboard even when startHidden is set, since the test needs
                        // it.
                        ShowDashboard();
                        Timer selfTestTimer = new Timer();
                        selfTestTimer.Interval = 4000;
                        // A locked start shows the trial window instead, and without a key no
                        // dashboard opens to run the test on.
                        selfTestTimer.Tick += delegate { selfTestTimer.Stop(); selfTestTimer.Dispose();
                            // Rechecked on the tick because ShowDashboard may have shown the trial
                            // window instead, leaving no dashboard.
                            if (dashboard != null && !dashboard.IsDisposed) dashboard.RunSelfTest(false); };
                        selfTestTimer.Start();
                    } else if (!startHidden) {
                        ShowDashboard();
                    }

                    // when the license locks while the dashboard is open, show the trial-ended window
                    if (Brand.Licensing) { bool wasLocked = License.Locked;
                        var trialTimer = new Timer();
                        trialTimer.Interval = 5000;
                        trialTimer.Tick += delegate {
                            bool locked = License.Locked;
                            if (locked && !wasLocked && dashboard != null && !dashboard.IsDisposed && dashboard.Visible) ShowTrialEnded();
                            wasLocked = locked; };
                        trialTimer.Start(); }

                    // after an install or update, offer the full PC inspection once per version
                    if (!License.Locked && !Store.FirstRun && (engine.Cfg.Settings.SetupVersion != 0 || engine.Cfg.Profiles.Count > 1)) {
                        try {
                            // ToString(2) gives major.minor, so version 3.4.1 gives the marker
                            // name "inspection-offered-3.4.flag"; a patch release inside the same
                            // minor version does not offer again.
                            string ver = Assembly.GetExecutingAssembly().GetName().Version.ToString(2);
                            string offeredFlag = Path.Combine(Store.Dir, "inspection-offered-" + ver + ".flag");
                            if (!File.Exists(offeredFlag)) {
                                // The marker is written before the prompt is scheduled, so the
                                // offer is not repeated even if showing it fails;
                                // ShowPcInspection(int) checks the same file name.
                                try { File.WriteAllText(offeredFlag, DateTime.Now.ToString("s")); } catch { }
                                Timer inspectTimer = new Timer();
                                inspectTimer.Interval = 3000;
                                inspectTimer.Tick += delegate { inspectTimer.Stop(); inspectTimer.Dispose(); ShowPcInspection(); };
                                inspectTimer.Start();
                            }
                        } catch { }
                    }

                    // soon after launch: check whether a BIOS setting changed since the last run
                    if (!License.Locked) {
                        // Runs 9 seconds after start; CheckAndUpdate returns a description when a
                        // setting changed and null otherwise, and the dashboard is opened so the
                        // message box has an owner.
                        var biosTimer = new Timer();
                        biosTimer.Interval = 9000;
                        biosTimer.Tick += delegate {
                            biosTimer.Stop(); biosTimer.Dispose();
                            try {
                                string changed = AtSpecWatch.CheckAndUpdate(engine.Gpu, engine.Log);
                                if (changed != null) {
                                    if (dashboard == null || dashboard.IsDisposed) ShowDashboard();
                                    MessageBox.Show(dashboard, changed, "EveryRig™ - a BIOS setting changed", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                                }
                            } catch { }
                        };
                        biosTimer.Start();
                    }
                }
            }

        }

        // A newly discovered release: one update window per version.
        // Deferred while a game runs.
        private void OfferUpdateIfIdle() {
            // Called on every sample, so an offer held back by a running game appears on the first
            // sample after the game ends.
            try {
                // Returns early when no update is known or this version was already offered.
                if (!Updater.Available || Updater.NewVersion == offeredVersion) return;
                // Only one update window at a time; OnUpdateFormClosed clears the field when it
                // closes.
                if (updateForm != null && !updateForm.IsDisposed) return;
                if (engine.IsGame) return;
                // Recorded before the window is built, so if UpdateForm throws, this version is
                // not offered again during this run.
                offeredVersion = Updater.NewVersion;
                updateForm = new UpdateForm(engine, DoUpdate);
                updateForm.FormClosed += OnUpdateFormClosed;
                updateForm.Show();
                updateForm.Activate();
            } catch { }
        }

        private void UpdateArt() {
            // Empty artMode never equals mode plus profile, so OnSampleArt passes its unchanged
            // check and repaints.
            artMode = string.Empty;
            if (engine.Last != null && engine.Last.Gpu != null && engine.Last.Gpu.Ok) {
                OnSampleArt(engine.Last);                   // repaints the icons
            } else {
                // before the first sample
                tray.Icon = engine.State.SafeMode ? iconSafe : (engine.IsGame ? iconActive : iconNormal);
                string tip = "EveryRig™ - " + (engine.Active != null ? engine.Active.Name : string.Empty);
                // NotifyIcon text is limited to 63 characters, hence the cut at every tooltip
                // assignment.
                tray.Text = tip.Length <= 63 ? tip : tip.Substring(0, 63);
            }
        }

        // a game's mod setup looks broken after an update: ask on the dashboard whether to put it back
        private void OnModRestoreOffer(string what, string gameName, System.Action restore, System.Action skip) {
            // Waits 400 ms so the question opens from the UI timer and not inside the engine's
            // raising call.
            var offer = new Timer();
            offer.Interval = 400;
            offer.Tick += delegate {
                offer.Stop(); offer.Dispose();
                try {
                    // The dashboard is opened so the question has an owner window.
                    if (dashboard == null || dashboard.IsDisposed) ShowDashboard();
                    bool put = MessageBox.Show(dashboard,
                        what + " looks like it updated, and part of your mod setup is missing or was replaced:\n\n" + gameName +
                        "\n\nEveryRig™ kept a copy of your working setup from an earlier good session. Put it back now?\n\nAnything it replaces is kept in a backup folder, and your own settings files are never overwritten. If you removed these mods on purpose, choose No - it won't ask again for this.",
                        "EveryRig™ - mod rollback", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;
                    // Exactly one of the two callbacks runs on a normal answer; if the dialog
                    // throws, the exception is swallowed and neither runs.
                    if (put) restore(); else skip();
                } catch { }
            };
            offer.Start();
        }

        private void OnSample(Snapshot s) { OfferUpdateIfIdle(); }

        // every complete read: repaint both tray icons and their tooltips (max 63 characters)
        private void OnSampleArt(Snapshot s) {
            // Only a sample with a good GPU read repaints; other samples leave the last picture in
            // place.
            if (s == null || s.Gpu == null || !s.Gpu.Ok) return;
            bool fahrenheit = engine.Cfg.Settings.Fahrenheit;
            int artTempNow = IconFactory.ToDisplayTemperature(s.Gpu.TempC, fahrenheit);
            // A negative CPU reading becomes -1, which is drawn as the icon value and shown as
            // "--" in the tooltip.
            int cpu = !(s.CpuTempC < 0) ? IconFactory.ToDisplayTemperature(s.CpuTempC, fahrenheit) : -1;
            string mode = engine.State.SafeMode ? "safe" : (engine.IsGame ? "game" : "idle");
            string profileNow = engine.Active != null ? engine.Active.Name : string.Empty;
            // With GPU 65, CPU 58, idle mode and profile "Desktop" unchanged since the last
            // sample, nothing is redrawn.
            if (artTempNow == artTemp && cpu == artCpu && mode + profileNow == artMode) return;
            // Stored before drawing, so if drawing throws the same values are not retried until
            // one of them changes.
            artTemp = artTempNow; artCpu = cpu; artMode = mode + profileNow;
            try {
                int sz = SystemInformation.SmallIconSize.Width;
                // The corner mark shows the mode: the warning colour in safe mode, amber while a
                // game runs, none when idle.
                Color corner = mode == "safe" ? IconFactory.Warning : mode == "game" ? Color.FromArgb(255, 205, 60) : Color.Empty;
                Icon g = IconFactory.DrawValueIcon(sz, artTempNow, IconFactory.TopRowColor, corner);
                // The new icon is assigned before the old one is disposed, so the tray never holds
                // a disposed icon.
                tray.Icon = g;
                if (artTempIcon != null) artTempIcon.Dispose();
                artTempIcon = g;
                Icon c = IconFactory.DrawValueIcon(sz, cpu, IconFactory.BottomRowColor, corner);
                trayCpu.Icon = c;
                if (artCpuIcon != null) artCpuIcon.Dispose();
                artCpuIcon = c;
                // The CPU icon appears with its first successful drawing.
                if (!trayCpu.Visible) trayCpu.Visible = true;
            } catch { }
            string unit = fahrenheit ? "°F" : "°C";
            // Safe mode replaces the profile name in both tooltips, for example "GPU 65°C  |  SAFE
            // MODE".
            string profileTip = "  |  " + (mode == "safe" ? "SAFE MODE" : profileNow);
            string gpuTip = "GPU " + artTempNow + unit + profileTip;
            tray.Text = gpuTip.Length <= 63 ? gpuTip : gpuTip.Substring(0, 63);
            string cpuTip = "CPU " + (cpu >= 0 ? cpu.ToString() : "--") + unit + profileTip;
            trayCpu.Text = cpuTip.Length <= 63 ? cpuTip : cpuTip.Substring(0, 63);
        }

        private void BuildMenu() {
            menu.Items.Clear();
            // A locked license gets only the trial window and Exit.
            if (License.Locked) {
                menu.Items.Add("EveryRig™ trial ended - buy or enter a key...", null, delegate { ShowTrialEnded(); });
                menu.Items.Add(new ToolStripSeparator());
                menu.Items.Add("Exit", null, delegate { Shutdown(); });
                return;
            }
            menu.Items.Add("Open dashboard", null, delegate { ShowDashboard(); });
            menu.Items.Add(new ToolStripSeparator());
            ToolStripMenuItem autoDetect = new ToolStripMenuItem("Auto-detect games");
            // Shown as checked only when auto-detect is on and no manual choice overrides it.
            autoDetect.Checked = engine.Cfg.Settings.AutoDetect && !engine.Manual;
            autoDetect.Click += delegate {
                engine.Manual = false;
                // Reads Checked as it was when the menu was built; with a manual override the box
                // shows unchecked, so a click turns auto-detect on and also clears the override.
                engine.Cfg.Settings.AutoDetect = !autoDetect.Checked;
                Store.SaveConfig(engine.Cfg);
            };
            menu.Items.Add(autoDetect);

            ToolStripMenuItem testProfile = new ToolStripMenuItem("Test a profile now (stays on until Back to desktop)");
            Profile desktop = engine.Cfg.Desktop;
            // Every profile except the null ones and the desktop, sorted by name ignoring case.
            List<Profile> others = engine.Cfg.Profiles.Where(p => p != null && p != desktop)
                .OrderBy(p => p.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
            // Desktop comes first with no header, then headed Games and Programs groups split by
            // IsApp.
            KeyValuePair<string, List<Profile>>[] groups = new KeyValuePair<string, List<Profile>>[] {
                new KeyValuePair<string, List<Profile>>(string.Empty, new List<Profile> { desktop }),
                new KeyValuePair<string, List<Profile>>("Games", others.Where(p => !p.IsApp).ToList()),
                new KeyValuePair<string, List<Profile>>("Programs", others.Where(p => p.IsApp).ToList())
            };
            foreach (KeyValuePair<string, List<Profile>> group in groups) {
                // Empty groups are left out, as is the desktop group when there is no desktop
                // profile.
                if (group.Value.Count == 0 || group.Value[0] == null) continue;
                if (group.Key.Length > 0) {
                    testProfile.DropDownItems.Add(new ToolStripSeparator());
                    ToolStripMenuItem header = new ToolStripMenuItem(group.Key);
                    header.Enabled = false;
                    testProfile.DropDownItems.Add(header);
                }
                foreach (Profile p in group.Value) {
                    Profile target = p;
                    // A single & would be read as a menu mnemonic, so it is doubled; the profile's
                    // stage is shown in brackets.
                    ToolStripMenuItem item = new ToolStripMenuItem(p.Name.Replace("&", "&&") + "   [" + p.Stage + "]");
                    item.Checked = engine.Active == p;
                    // Applied with true, which the menu text describes as staying on until Back to
                    // desktop.
                    item.Click += delegate { engine.Apply(target, true); };
                    testProfile.DropDownItems.Add(item);
                }
            }
            menu.Items.Add(testProfile);
            menu.Items.Add("Back to desktop (stock)", null, delegate { engine.UserBackToDesktop(); });

            ToolStripMenuItem fans = new ToolStripMenuItem("All fans 100%");
            fans.Checked = engine.FansMax;
            fans.Click += delegate { engine.SetFansMax(!engine.FansMax); };
            menu.Items.Add(fans);

            // While a request is running the item is shown disabled with a busy label, since the
            // menu is rebuilt on each open.
            ToolStripMenuItem freeRam = new ToolStripMenuItem(freeRamBusy ? "Freeing RAM..." : "Free RAM now");
            freeRam.Enabled = !freeRamBusy;
            freeRam.Click += delegate { RequestFreeRam(); };
            menu.Items.Add(freeRam);

            if (Updater.Available)
                menu.Items.Add("Update to EveryRig™ " + Updater.NewVersion + "...", null, delegate { DoUpdate(); });
            if (Learn.Available)
                menu.Items.Add("Import tune from Claude...", null, delegate {
                    // The dashboard is passed as owner only when it is visible; otherwise null is
                    // passed.
                    Learn.ImportFromClipboardOrFile(dashboard != null && !dashboard.IsDisposed && dashboard.Visible ? dashboard : null, engine);
                });

            ToolStripMenuItem safeMode = new ToolStripMenuItem("Safe mode (no overclocks)");
            safeMode.Checked = engine.State.SafeMode;
            // Repainted right away because safe mode changes the corner mark and the tooltip.
            safeMode.Click += delegate { engine.SetSafeMode(!engine.State.SafeMode); UpdateArt(); };
            menu.Items.Add(safeMode);
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("Exit (returns GPU to stock)", null, delegate { Shutdown(); });
        }

        // asked once: share session results to improve the game database
        private void AskShareConsent() {
            if (engine.Cfg.Settings.ShareAsked) return;
            // Set before the question, and saved together with the answer, so it is asked at most
            // once.
            engine.Cfg.Settings.ShareAsked = true;
            // The Yes button is the default.
            bool share = MessageBox.Show("If you say yes, after each game session EveryRig™ sends a short summary: the game, your GPU and CPU model and driver, the tune used, fps and 1% lows, temperatures, headset type and which mods ran. Claude tunes you import are sent too. No name, no files, no account info.\n\nIt comes with this PC's machine code (a scrambled code made from the PC's hardware, not a serial number), so results from one PC can be linked to each other - it's private, but not fully anonymous.\n\nEvery result helps fine-tune the game database for you and every other player. Turn it off any time in Settings.\n\nShare your results?",
                "Help improve EveryRig™ game tunes?", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1) == DialogResult.Yes;
            engine.Cfg.Settings.ShareResults = share;
            Store.SaveConfig(engine.Cfg);
            // The answer is also recorded in the engine log.
            engine.Log(share ? "Thanks - limited pseudonymous session and imported-tune data will be shared (Settings > Share session and tune data to turn it off)."
                             : "Sharing is off (Settings > Share session and tune data to change that).");
        }

        /// <summary>
        /// owner is null when called from the first-run timer and set when opened from another
        /// window.
        /// </summary>
        public void RunSetup(IWin32Window owner) {
            // a setup window is already open: raise it instead of opening a second one
            if (setupForm != null && !setupForm.IsDisposed) {
                try {
                    if (setupForm.WindowState == FormWindowState.Minimized) setupForm.WindowState = FormWindowState.Normal;
                    // Switching TopMost on and off brings the window to the front without keeping
                    // it always on top.
                    setupForm.TopMost = true; setupForm.TopMost = false;
                    setupForm.Activate();
                } catch { }
                return;
            }
            // setupForm is cleared in finally even if ShowDialog throws; the using block disposes
            // the wizard.
            using (SetupWizard setup = new SetupWizard(engine)) {
                setupForm = setup;
                DialogResult r;
                try {
                    r = owner != null ? setup.ShowDialog(owner) : setup.ShowDialog();
                } finally {
                    setupForm = null;
                }
                // A cancelled or empty result saves nothing.
                if (r != DialogResult.OK || setup.Result == null) {
                    // A first-run wizard has no other window behind it, so the dashboard opens
                    // instead.
                    if (owner == null) ShowDashboard();     // a first-run setup cancelled needs a window to go to
                    return;
                }
                // Keeps the pre-setup profiles under a name stamped to the minute; overwrite is
                // on, so two setups in the same minute share one copy.
                try { if (File.Exists(Store.ConfigPath))
                    File.Copy(Store.ConfigPath, Path.Combine(Store.Dir, "profiles-before-setup-" + DateTime.Now.ToString("yyyyMMdd-HHmm") + ".json"), true);
                } catch { }   // safety net: the pre-setup profiles, one copy per setup run
                // The wizard's result replaces the whole saved config.
                Store.SaveConfig(setup.Result);
                engine.Log("Setup finished: " + setup.Result.Profiles.Count + " profiles, level " + setup.Result.Settings.TuneLevel + ", headset " + setup.Result.Settings.Headset + ".");
                try {
                    // sync the autostart entry to what the setup decided
                    if (setup.Autostart != SystemOps.AutostartEnabled()) SystemOps.SetAutostart(setup.Autostart);
                } catch { }
                // ShowDashboard creates the dashboard when needed, then it re-reads the autostart
                // state and the new config.
                ShowDashboard();
                dashboard.RefreshAutostart();
                dashboard.Reload();
                HardwareReview.MarkReviewed(engine);
                Sounds.Apply(engine);
                // Hotkeys are rebound because the wizard may have changed them.
                SetHotkeys(engine.Cfg.Settings.VrHotkeys);
                // The self-test waits 1.5 seconds; otherwise the PC inspection offer is scheduled,
                // which is skipped if this version's marker already exists.
                if (setup.RunSelfTest) {
                    Timer selfTestTimer = new Timer();
                    selfTestTimer.Interval = 1500;       // let the dashboard finish switching before probing
                    selfTestTimer.Tick += delegate { selfTestTimer.Stop(); selfTestTimer.Dispose(); dashboard.RunSelfTest(true); };
                    selfTestTimer.Start();
                } else {
                    ShowPcInspection(1500);
                }
            }
        }

        // The trial-ended window; the dashboard is hidden while it is open.
        private void ShowTrialEnded() {
            // Guard against a second trial window.
            if (warnShowingNow) return;
            warnShowingNow = true;
            try {
                if (dashboard != null && !dashboard.IsDisposed && dashboard.Visible) dashboard.Hide();
                DialogResult r;
                using (TrialEndedForm w = new TrialEndedForm(engine)) r = w.ShowDialog();
                // Abort comes from the window's own Exit button and ends the app.
                if (r == DialogResult.Abort) { Shutdown(); return; }    // the window's own Exit button
            } finally { warnShowingNow = false; }
            // After the window closes the dashboard returns only if the license is now unlocked,
            // for example after a key was entered.
            if (!License.Locked) ShowDashboard();
        }

        // a second start signals this event; the running copy brings its dashboard forward
        private void ListenForSecondStart() {
            try {
                // Grants authenticated users Modify and Synchronize, so another process started by
                // the user can open the event and set it.
                EventWaitHandleSecurity security = new EventWaitHandleSecurity();
                SecurityIdentifier users = new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null);
                security.AddAccessRule(new EventWaitHandleAccessRule(users, EventWaitHandleRights.Modify | EventWaitHandleRights.Synchronize, AccessControlType.Allow));
                bool created;
                // A Local\ name is per logon session; auto-reset means each Set is consumed by a
                // single successful wait.
                showSignal = new EventWaitHandle(false, EventResetMode.AutoReset, "Local\\EveryRigTuner_ShowDashboard", out created, security);
                // Polled every 400 ms on the UI thread rather than waited on, so the show runs on
                // the thread that owns the forms.
                Timer signalTimer = new Timer();
                signalTimer.Interval = 400;
                signalTimer.Tick += OnShowSignal;
                signalTimer.Start();
            } catch (Exception ex) {
                // Failure only means a second start is not detected; the app keeps running.
                try { engine.Log("Could not listen for a second start (" + ex.Message + ")."); } catch { }
            }
        }

        private void OnShowSignal(object s, EventArgs e) {
            try {
                // A zero timeout makes this a non-blocking check.
                if (!showSignal.WaitOne(0)) return;
                ShowDashboard();
                if (dashboard != null && !dashboard.IsDisposed) {
                    if (dashboard.WindowState == FormWindowState.Minimized)
                        dashboard.WindowState = dashboard.PreferMaximized ? FormWindowState.Maximized : FormWindowState.Normal;
                    dashboard.TopMost = true; dashboard.TopMost = false;
                    dashboard.Activate();
                }
                engine.Log("Started again while already running - brought the dashboard to the front instead of opening a second copy.");
            } catch { }
        }

        private void ShowDashboard() {
            // A locked license never opens the dashboard and shows the trial window instead.
            if (License.Locked) { ShowTrialEnded(); return; }
            if (dashboard == null || dashboard.IsDisposed) dashboard = new Dashboard(engine, this);
            FormWindowState state = dashboard.PreferMaximized ? FormWindowState.Maximized : FormWindowState.Normal;
            // A hidden form gets its state before Show so it opens in that state; a visible one,
            // for example minimized, is corrected after Show.
            if (!dashboard.Visible) dashboard.WindowState = state;
            dashboard.Show();
            if (dashboard.WindowState != state) dashboard.WindowState = state;
            dashboard.Activate();
        }

        public void RefreshIcon() { UpdateArt(); }
        public void ShowFreeRamResult(string res) {
            string gamerMessage = FreeRamMessage(res);
            Dashboard dash = dashboard;
            // The message is shown through the dashboard's BeginInvoke, so it runs on the
            // dashboard's thread.
            try { if (dash != null && !dash.IsDisposed && dash.IsHandleCreated)
                { dash.BeginInvoke(new Action(delegate {
                    // A message box only when the dashboard is visible and not minimized;
                    // otherwise a tray balloon.
                    if (dash.Visible && dash.WindowState != FormWindowState.Minimized)
                        MessageBox.Show(dash, gamerMessage, "EveryRig™");
                    else ShowTrayMessage(gamerMessage);
                })); return; } } catch { }
            // Reached when there is no usable dashboard or BeginInvoke threw.
            ShowTrayMessage(gamerMessage);
        }
        private void ShowTrayMessage(string message) {
            try { tray.ShowBalloonTip(6000, "Free RAM", message, ToolTipIcon.Info); } catch { }
        }
        public static string FreeRamMessage(string res) {
            // Gamers should learn how much RAM was gained back.
            if (string.IsNullOrEmpty(res)) return "Free RAM finished.";
            // Reads text like "7.2 GB -> 9.5 GB free (+2.3 GB)"; group 3, the gain in brackets, is
            // optional.
            Match m = Regex.Match(res, @"([0-9]+(?:[.,][0-9]+)?) GB -> ([0-9]+(?:[.,][0-9]+)?) GB free(?: \(\+([0-9]+(?:[.,][0-9]+)?) GB)?");
            double before, after;
            if (!m.Success || !TryNum(m.Groups[1].Value, out before) || !TryNum(m.Groups[2].Value, out after))
                return res;
            double freed;
            // Without the bracket the gain is worked out: 9.5 - 7.2 = 2.3 GB.
            if (!m.Groups[3].Success || !TryNum(m.Groups[3].Value, out freed)) freed = after - before;
            // A negative difference, when free RAM shrank, is shown as 0.
            if (freed < 0) freed = 0;
            string msg = string.Format("Freed {0:0.0} GB. {1:0.0} GB of RAM is free now.", freed, after);
            // Gains under 0.5 GB add a note explaining the small result.
            if (freed < 0.5) msg += "\n\nWindows had very little cached, so there was not much to free - that's normal with plenty of RAM.";
            return msg;
        }
        private static bool TryNum(string s, out double value) {
            // A comma is turned into a dot and parsed with the invariant culture, so "7,2" and
            // "7.2" both read as 7.2.
            return double.TryParse(s.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }

        // (re)binds the VR gamer hotkeys from the saved settings; returns the hotkeys it
        // could not take (taken by another program).
        public List<string> SetHotkeys(bool on) {
            List<string> failed = new List<string>();
            // The old set is disposed first, so the keys can be registered again without clashing
            // with themselves.
            if (hotkeys != null) { hotkeys.Dispose(); hotkeys = null; }
            // Off, or without Pro, returns an empty list and leaves no hotkeys bound.
            if (!on || !License.Pro) return failed;
            hotkeys = new Hotkeys();
            AppSettings st = engine.Cfg.Settings;
            string missed;
            // Add returns null on success and a description when the key could not be taken; each
            // miss is collected.
            if ((missed = hotkeys.Add(st.HotkeyFans, "Fans 100% on/off", ToggleFans)) != null)
                failed.Add(missed);
            if ((missed = hotkeys.Add(st.HotkeyFreeRam, "Free RAM", HotkeyFreeRam)) != null)
                failed.Add(missed);
            if ((missed = hotkeys.Add(st.HotkeyStageDown, "stage down", HotkeyStageDown)) != null)
                failed.Add(missed);
            if ((missed = hotkeys.Add(st.HotkeyStageUp, "stage up", HotkeyStageUp)) != null)
                failed.Add(missed);
            // Logs what was registered and what was missed.
            engine.Log("VR hotkeys: " + String.Join(", ", hotkeys.Registered.ToArray()) + (failed.Count > 0 ? "  (not set: " + String.Join("; ", failed.ToArray()) + ")" : string.Empty));
            return failed;
        }

        public void Shutdown() {
            // Only the first call does the work.
            if (shuttingDown) return;
            shuttingDown = true;
            // Hotkeys and the engine are released before the icons are removed.
            try { if (hotkeys != null) hotkeys.Dispose(); } catch { }
            try { engine.Dispose(); } catch { }

            // Hidden before disposal so the icon does not linger in the tray.
            tray.Visible = false;
            tray.Dispose();
            try { trayCpu.Visible = false; trayCpu.Dispose(); } catch { }
            // Ends the message loop this ApplicationContext runs.
            ExitThread();
        }

        /// <summary>
        /// Shutdown is handed to the updater as its callback.
        /// </summary>
        private void DoUpdate() { Updater.Install(null, Shutdown); }
        /// <summary>
        /// Clearing the field lets OfferUpdateIfIdle open a window for a later version.
        /// </summary>
        private void OnUpdateFormClosed(object s, FormClosedEventArgs e) { updateForm = null; }
        private void OnMouseClick(object s, MouseEventArgs e) { if (e.Button == MouseButtons.Left) ShowDashboard(); }
        private void OnTrayCpuActivate(object s, EventArgs e) { ShowDashboard(); }
        private void OnTrayCpuClick(object s, MouseEventArgs e) { if (e.Button == MouseButtons.Left) ShowDashboard(); }
        private void OnMenuOpening(object s, System.ComponentModel.CancelEventArgs e) { BuildMenu(); }
        private void ShowBalloon(string title, string text) {
            try { tray.ShowBalloonTip(5000, title, text, ToolTipIcon.Info); } catch { }
        }
        /// <summary>
        /// Only announces the update; the window itself comes from OfferUpdateIfIdle on the next
        /// sample.
        /// </summary>
        private void OnUpdateFound() {
            try { tray.ShowBalloonTip(8000, "EveryRig™ " + Updater.NewVersion + " is available", "Click Update on the dashboard, right-click the tray icon > Update, or Settings > Update.", ToolTipIcon.Info); } catch { }
        }

        private void OnDoubleClick(object s, EventArgs e) { ShowDashboard(); }

        // the Pro unlock returns here: one line in the log, one tray balloon
        private void OnFirstPurchase() {
            engine.Log("EveryRig™ Pro activated on this PC after your purchase - thank you! (" + License.Status + ")");
            try { tray.ShowBalloonTip(8000, "EveryRig™ Pro is active - thank you!", "Your key was activated on this PC automatically. It's also in Settings > License for your second PC.", ToolTipIcon.Info); } catch { }
        }

        private void OnLearnProfilesImported(string source) {
            // Imports are ignored while locked.
            if (License.Locked) return;
            Learn.ApplyProfiles(dashboard != null && !dashboard.IsDisposed && dashboard.Visible ? dashboard : null, engine, source);
        }

        private void OnWindowsEnding(object s, Microsoft.Win32.SessionEndingEventArgs e) {
            // Set before Shutdown, on the way out of a Windows session.
            RgbPause.Ending = true;
            Shutdown();
        }

        private void AutoTryOffered(TuneCard c) {
            // Offered tunes are ignored while locked; the dashboard is passed as owner only when
            // visible.
            if (License.Locked) return;
            Learn.Apply(dashboard != null && !dashboard.IsDisposed && dashboard.Visible ? dashboard : null, engine, c);
        }
        // one marker per app version: the PC inspection offer appears once after an install or update
        private void ShowPcInspection(int delayMs) {
            try {
                // The same marker name as in the constructor, so the offer appears once per
                // major.minor version from either path.
                string offeredFlag = Path.Combine(Store.Dir, "inspection-offered-" + Assembly.GetExecutingAssembly().GetName().Version.ToString(2) + ".flag");
                if (File.Exists(offeredFlag)) return;
                // Marked before the delay, so a second call in the meantime returns early.
                try { File.WriteAllText(offeredFlag, DateTime.Now.ToString("s")); } catch { }
                Timer offerTimer = new Timer();
                offerTimer.Interval = delayMs;
                offerTimer.Tick += delegate { offerTimer.Stop(); offerTimer.Dispose(); ShowPcInspection(); };
                offerTimer.Start();
            } catch { }
        }

        private void ShowPcInspection() {
            try {
                if (dashboard == null || dashboard.IsDisposed) ShowDashboard();
                // ToString(3) shows the version as major.minor.build.
                string version = Assembly.GetExecutingAssembly().GetName().Version.ToString(3);
                if (MessageBox.Show(dashboard, "EveryRig™ " + version + " adds a full PC inspection: it checks your whole system for easy wins you may be missing - RAM running below its rated speed, Resizable BAR, Windows gaming settings and driver problems - and shows what to fix, free wins first.\n\nRun the inspection now?",
                    "EveryRig™ - new in this version", MessageBoxButtons.YesNo, MessageBoxIcon.Asterisk) == DialogResult.Yes) {
                    using (PcHealthForm w = new PcHealthForm(engine)) w.ShowDialog(dashboard);
                    // The follow-up question is asked only if the dashboard survived the
                    // inspection window.
                    if (dashboard != null && !dashboard.IsDisposed && MessageBox.Show(dashboard, "Want your personal fix list and game tunes from Claude?\n\nEveryRig™ makes a report of this PC (no personal files) and opens Claude - attach the report there and Claude walks you through the fixes in order and tunes your games.",
                        "EveryRig™ - Help from Claude", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                        dashboard.HelpFromClaude();
                }
            } catch { }
        }

        private void OnQuickExitTwice(Profile p) {
            // Deferred 300 ms so the question opens from the UI timer and not inside the engine's
            // raising call.
            var askTimer = new Timer();
            askTimer.Interval = 300;
            askTimer.Tick += delegate { askTimer.Stop(); askTimer.Dispose(); AskIfCrashed(p); };
            askTimer.Start();
        }

        private void AskIfCrashed(Profile p) {
            // A profile already set to start untuned is not asked about again.
            if (p == null || p.StartUntuned) return;
            DialogResult r = MessageBox.Show(p.Name + " closed within seconds of starting - twice in a row.\n\nDid it crash?\n\nYes = it crashed: from now on it starts untuned, and you press Apply tune once you're in the game (pick its stage again to switch this off).\nNo = I closed it myself: nothing changes.", "EveryRig™ - did " + p.Name + " crash?",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (r == DialogResult.Yes) {
                // Yes makes the game start untuned from now on.
                p.StartUntuned = true;
                engine.Log(p.Name + " crashed at start-up twice (you confirmed) - from now on it starts untuned; click Apply tune once you're in the game. Pick its stage again to switch this off.");
            } else {
                // No resets the quick-exit counter so the count starts again from zero.
                p.QuickExits = 0;
                engine.Log(p.Name + " was closed by hand - nothing changed.");
            }
            // Saved either way, then repainted since the profile may have changed.
            Store.SaveConfig(engine.Cfg);
            UpdateArt();
        }

        private void OnProgramFound(DbTitle title, string cardId) {
            // Deferred like the other engine-raised prompts.
            var offerTimer = new Timer();
            offerTimer.Interval = 300;
            offerTimer.Tick += delegate { offerTimer.Stop(); offerTimer.Dispose(); OfferProgramTune(title, cardId); };
            offerTimer.Start();
        }

        private void OfferProgramTune(DbTitle title, string cardId) {
            // Video editor, render and audio kinds get their own reason; any other kind gets the
            // streaming text.
            string why = title.kind == "video-editor" ? "video editing: undervolt with the fans first - cooler and stable, never an overclock"
                       : title.kind == "render"       ? "long renders: undervolt with the fans first - cooler and stable, never an overclock"
                       : title.kind == "audio"        ? "audio work: stock clocks, high-performance power - no overclock, fewer dropouts"
                       :                                "streaming: stock and stable, so the graphics card's encoder never hiccups";
            DialogResult r = MessageBox.Show(title.name + " is running. EveryRig™ can give it a tune made for " + why +
                ".\n\nYes = add it now (it switches on whenever " + title.name + " runs)\nNo = not now\nCancel = never ask about " + title.name + "\n\nYou can switch these offers off in Settings.",
                "EveryRig™ - tune this program?", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
            // Cancel puts the program on the ignore list, without adding a duplicate, and saves.
            if (r == DialogResult.Cancel) {
                if (!engine.Cfg.Settings.IgnoredPrograms.Contains(title.name)) engine.Cfg.Settings.IgnoredPrograms.Add(title.name);
                Store.SaveConfig(engine.Cfg);
                return;
            }
            // No returns without recording anything here.
            if (r != DialogResult.Yes) return;
            // Yes adds a profile for the program from the database card and saves it.
            Profile pr = engine.Cfg.AddProgram(title.name, cardId);
            Store.SaveConfig(engine.Cfg);
            engine.Log("Added program '" + title.name + "' from the game database - stage " + pr.Stage + ". It switches on whenever it runs.");
            UpdateArt();
        }

        // tray > Free RAM: runs on the engine, the menu item stays disabled until the result is back
        private void RequestFreeRam() {
            // Checked and set together on one line so a second click while running does nothing.
            if (freeRamBusy) return; freeRamBusy = true;
            engine.FreeRamAsync("tray", delegate(string res) {
                // The callback clears the busy flag before showing the result, so the menu item is
                // enabled again.
                freeRamBusy = false; ShowFreeRamResult(res); });
        }

        // global gamer hotkeys
        private Hotkeys hotkeys;

        private void ToggleFans() { engine.SetFansMax(!engine.FansMax);
            // Announces the new fan state; the second argument passes whether the fans are now at
            // 100%.
            engine.Speak(engine.FansMax ? "Fans one hundred percent." : "Fans normal.", engine.FansMax); }

        private void HotkeyFreeRam() { engine.HotkeyFreeRam(); }

        /// <summary>
        /// Stage hotkeys step one stage down or up through the engine.
        /// </summary>
        private void HotkeyStageDown() { engine.StepStage(-1); }
        private void HotkeyStageUp() { engine.StepStage(1); }
    }
}
