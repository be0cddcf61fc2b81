using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Management;
using System.Reflection;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace BeastTuner
{
    static class Program
    {
        // Single-instance signalling in Windows' session namespace: a new copy opens this named event and sets it,
        // so the running copy shows its dashboard.
        public const string ShowDashboardEvent = @"Local\EveryRigTuner_ShowDashboard";

        // Names the app goes by - matched case-insensitively so a renamed executable still counts as "running"
        static readonly string[] AppNames = { "EveryRig", "EveryRig-Flint", "BeastTuner", "BeastTuner-personal", "SimTuner" };

        // Another copy is running (under any known executable name) IF one of these found a process whose Id is not ours.
        static bool AnotherInstanceRunning()
        {
            int me = Process.GetCurrentProcess().Id;
            foreach (string name in AppNames)
            {
                Process[] found;
                try { found = Process.GetProcessesByName(name); } catch { continue; }
                bool another = false;
                // Every found process is disposed even after a match, so no handles leak while the
                // names are checked.
                foreach (Process p in found) { if (p.Id != me) another = true; p.Dispose(); }
                if (another) return true;
            }
            return false;
        }

        static bool SignalExistingDashboard()
        {
            try
            {
                EventWaitHandle wake;
                // Requested access is Modify (set the event) + Synchronize (wait)
                if (!EventWaitHandle.TryOpenExisting(ShowDashboardEvent,
                    EventWaitHandleRights.Modify | EventWaitHandleRights.Synchronize, out wake)) return false;
                // Hands foreground rights to any process so the running copy can bring its
                // dashboard to the front when woken.
                try { AllowSetForegroundWindow(ASFW_ANY); } catch { }
                // The running copy waits on this event; setting it is what makes its dashboard
                // appear.
                wake.Set();
                wake.Dispose();
                return true;
            }
            catch { return false; }
        }

        static void ShowExistingDashboardMessage()
        {
            // Only when no running copy could be signalled does the user get the message box.
            if (!SignalExistingDashboard())
                MessageBox.Show("EveryRig™ is already running - only one copy can run at a time.\n\nClick its icon in the tray (near the clock) to open the dashboard.",
                    "EveryRig™", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        [STAThread]
        static void Main(string[] rawArgs)
        {
            // Runs first, before any other type is touched.
            XtuPaths.HookResolver();

            bool startMinimised = Array.IndexOf(rawArgs, "--tray") >= 0;

            // Self-upgrade before anything else: if a "EveryRig.new.exe" is sitting next to us, a running copy dropped it in to replace us. Swap it in and relaunch.
            try
            {
                string running = Process.GetCurrentProcess().MainModule.FileName;
                string dir = Path.GetDirectoryName(running);
                string newExe = Path.Combine(dir, "EveryRig.new.exe");
                string revertKeep = Path.Combine(dir, "EveryRig.old.exe");
                // A leftover old copy from an earlier upgrade is removed on every start; a failure
                // here is ignored and the next start tries again.
                if (File.Exists(revertKeep)) { try { File.Delete(revertKeep); } catch { } }
                // Running from the .new.exe itself must not swap, otherwise it would try to move
                // itself onto its own path.
                if (File.Exists(newExe) && !running.EndsWith(".new.exe", StringComparison.OrdinalIgnoreCase))
                {
                    // The running file is moved aside first, because Windows allows renaming a
                    // running executable but not overwriting it; the new file then takes the
                    // original name. If it can't, the running file goes back to its name and this
                    // copy starts as it is.
                    File.Move(running, revertKeep);
                    try { File.Move(newExe, running); }
                    catch { File.Move(revertKeep, running); throw; }
                    // --relaunched marks the new copy so the single-instance check lets it start
                    // while this one is still exiting.
                    var selfUp = new ProcessStartInfo(running, String.Join(" ", rawArgs) + " --relaunched") { UseShellExecute = true };
                    Process.Start(selfUp);
                    return;
                }
            }
            catch { }

            // Uninstall still runs on a copy that fails the integrity check, so an altered copy
            // can always be removed.
            if (Array.IndexOf(rawArgs, "--uninstall") < 0 && !Integrity.Check())
            {
                if (MessageBox.Show("EveryRig™ won't start: this copy was changed after it was released (" + Integrity.Detail + ").\n\n"
                    + "Download the original from https://downloads.example - it is digitally signed by Alex Example.\n\nOpen " + "https://downloads.example".Replace("https://", "") + " now?",
                    "EveryRig™", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
                    Launcher.OpenUrl("https://downloads.example");
                return;
            }
            // Never run two copies, and don't even start an elevation prompt for a second copy
            bool selfUpgrading = Array.IndexOf(rawArgs, "--uninstall") >= 0 || Array.IndexOf(rawArgs, "--featuretest") >= 0 || !(Array.IndexOf(rawArgs, "--relaunched") < 0);
            bool fromDownload = false;
            // A copy run from a download (--portable absent, not in the install folder) skips the
            // process-name check; the installer's Global mutex check still stops it installing over a running copy.
            try { fromDownload = Array.IndexOf(rawArgs, "--portable") < 0 && !Installer.RunningFromInstall(Process.GetCurrentProcess().MainModule.FileName); } catch { }
            // The name check runs before elevation so a second copy never shows an elevation
            // prompt.
            if (!selfUpgrading && !fromDownload && AnotherInstanceRunning()) { ShowExistingDashboardMessage(); return; }

            if (!new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator))
            {
                // Relaunch elevated with the same arguments plus --relaunched; if the user
                // declines elevation, Start throws and the message explains why.
                try { Process.Start(new ProcessStartInfo(Process.GetCurrentProcess().MainModule.FileName, String.Join(" ", rawArgs) + " --relaunched") { UseShellExecute = true, Verb = "runas" }); }
                catch { MessageBox.Show("EveryRig™ needs administrator rights to control the GPU and power settings.", "EveryRig™"); }
                return;
            }
            try { SetProcessDPIAware(); } catch { }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            if (Array.IndexOf(rawArgs, "--featuretest") >= 0) { FeatureTest.Run(); return; }

            if (Array.IndexOf(rawArgs, "--uninstall") >= 0) { Installer.Uninstall(); return; }

            // First run from a download (not from the install folder, not a portable copy): show the read-me and terms first, then the install dialog, then start the installed copy.
            if (Array.IndexOf(rawArgs, "--portable") < 0 && !Installer.RunningFromInstall(Process.GetCurrentProcess().MainModule.FileName))
            {
                // Declining the terms ends the run before anything is installed.
                if (!Readme.Show(null, true)) return;
                var installForm = new InstallerForm();
                Application.Run(installForm);
                if (installForm.Installed)
                {
                    try
                    {
                        // --readme-ok stops the installed copy from showing the terms a second
                        // time; --autostart passes on the autostart choice made here.
                        var go = new ProcessStartInfo(Installer.InstalledExe, "--readme-ok" + (Installer.MovedAutostart ? " --autostart" : "")) { UseShellExecute = true };
                        Process.Start(go);
                    }
                    catch { }
                }
                return;
            }

            // Installed run: show the read-me and terms once per version; --readme-ok means they were just accepted before installing.
            if (Readme.Exists && !Readme.SeenThisVersion)
            {
                // The version is marked as seen only after acceptance, so cancelling shows the
                // terms again on the next start.
                if (Array.IndexOf(rawArgs, "--readme-ok") < 0 && !Readme.Show(null, true)) return;
                Readme.MarkSeen();
                try { File.WriteAllText(Path.Combine(Store.Dir, "README.txt"), Readme.Text); } catch { }
            }
            if (Array.IndexOf(rawArgs, "--autostart") >= 0) { try { SystemOps.SetAutostart(true); } catch { } }

            // Global so a per-user install and an elevated copy on the same machine still see each other
            using (var mtx = new Mutex(true, Brand.Mutex, out bool first))
            {
                // A second copy that got this far wakes the first one's dashboard and exits.
                if (!first) { ShowExistingDashboardMessage(); return; }
                Application.ThreadException += (s, e) => LogCrash(e.Exception);
                AppDomain.CurrentDomain.UnhandledException += (s, e) => LogCrash(e.ExceptionObject as Exception);
                Application.Run(new TrayContext(startMinimised));
            }
        }

        static void LogCrash(Exception ex)
        {
            // Logging must never throw, because it runs inside the crash handlers.
            try { File.AppendAllText(Path.Combine(Store.LogDir, "app-errors.log"), DateTime.Now.ToString("s") + "  " + (ex != null ? ex.ToString() : "unknown") + "\r\n"); } catch { }
        }

        // Vista+
        [DllImport("user32.dll", EntryPoint = "SetProcessDPIAware")]
        static extern bool SetProcessDPIAware();
        // Lets the already-running instance take the foreground from the newly launched one so the
        // re-launch can never leave the window stranded behind another process
        const int ASFW_ANY = -1;
        [DllImport("user32.dll", EntryPoint = "AllowSetForegroundWindow")]
        static extern bool AllowSetForegroundWindow(int pid);
    }
}

namespace BeastTuner
{
    /// <summary>Read-me and terms from the embedded readme.txt, shown once per version.</summary>
    public static class Readme
    {
        static string _text;

        public static string Text
        {
            get
            {
                if (_text != null) return _text;
                try
                {
                    // Line endings are normalised to CRLF so the multiline TextBox and the saved
                    // README.txt show proper line breaks.
                    using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("BeastTuner.readme.txt"))
                    if (s != null) using (var r = new StreamReader(s)) _text = r.ReadToEnd().Replace("\r\n", "\n").Replace("\n", "\r\n");
                }
                catch { }
                // A missing resource caches as an empty string, so Exists is false and the lookup
                // is not repeated.
                if (_text == null) _text = "";
                return _text;
            }
        }
        public static bool Exists { get { return Text.Length > 0; } }

        static string Version { get { return Assembly.GetExecutingAssembly().GetName().Version.ToString(); } }
        static string SeenPath { get { return Path.Combine(Store.Dir, "readme-seen.txt"); } }
        public static bool SeenThisVersion
        {
            // The stored version is compared after trimming; a read error counts as not seen, so
            // the terms are shown rather than skipped.
            get { try { return File.Exists(SeenPath) && File.ReadAllText(SeenPath).Trim() == Version; } catch { return false; } }
        }
        public static void MarkSeen() { try { File.WriteAllText(SeenPath, Version); } catch { } }

        /// <summary>
        /// Present the read-me. When accept is set, returns true only if the user clicked I accept;
        /// otherwise it always returns true. Returns true when there is no read-me.
        /// </summary>
        public static bool Show(IWin32Window owner, bool accept)
        {
            if (!Exists) return true;
            using (var f = new ReadmeForm(accept))
                return (owner != null ? f.ShowDialog(owner) : f.ShowDialog()) == DialogResult.OK || !accept;
        }
    }

    /// <summary>The read-me and terms window: I accept / Cancel when acceptance is asked for, otherwise Close.</summary>
    public class ReadmeForm : Form
    {
        public ReadmeForm(bool accept)
        {
            Ui.FitToScreen(this);
            Text = "EveryRig™ - Read me & terms";
            Icon = IconFactory.LoadAppIcon(0);
            AutoScaleMode = AutoScaleMode.None;
            float scale = Ui.DpiScale(this);
            var screen = Screen.PrimaryScreen.WorkingArea;
            // The window is capped at 92% by 90% of the primary working area so the buttons stay
            // on screen on small displays.
            ClientSize = new Size(
                Math.Min((int)(940 * scale), (int)(screen.Width * 0.92)),
                Math.Min((int)(820 * scale), (int)(screen.Height * 0.9)));
            FormBorderStyle = FormBorderStyle.Sizable;
            MinimizeBox = false;
            MaximizeBox = true;
            StartPosition = FormStartPosition.CenterScreen;
            // Kept above other windows only when acceptance is required.
            TopMost = accept; // first run stays up until accepted
            ShowInTaskbar = true;
            BackColor = IconFactory.Background;
            ForeColor = IconFactory.TextColor;
            Font = new Font("Segoe UI", 11f);

            var head = new Label();
            head.Dock = DockStyle.Top;
            head.Height = (int)(52 * scale);
            head.ForeColor = IconFactory.TextColor;
            head.Font = new Font("Segoe UI Semibold", 11.5f);
            head.Padding = new Padding((int)(16 * scale), (int)(10 * scale), (int)(16 * scale), 0);
            head.Text = !accept ? "What EveryRig™ does, how to use it, and the terms."
                : "Please read this - what EveryRig™ does, how to use it, and the terms. Scroll to the end, then click I accept.";
            var body = new TextBox();
            body.Multiline = true;
            body.ReadOnly = true;
            body.ScrollBars = ScrollBars.Vertical;
            body.Dock = DockStyle.Fill;
            body.WordWrap = true;
            body.BackColor = Color.FromArgb(16, 17, 21);
            body.ForeColor = Color.FromArgb(215, 218, 226);
            body.BorderStyle = BorderStyle.None;
            body.Font = new Font("Consolas", 10.5f);
            body.Text = Readme.Text;
            var bodyPad = new Panel();
            bodyPad.Dock = DockStyle.Fill;
            bodyPad.Padding = new Padding((int)(16 * scale), (int)(4 * scale), (int)(8 * scale), (int)(4 * scale));
            bodyPad.BackColor = Color.FromArgb(16, 17, 21);
            bodyPad.Controls.Add(body);

            var bottom = new Panel();
            bottom.Dock = DockStyle.Bottom;
            bottom.Height = (int)(72 * scale);
            bottom.BackColor = IconFactory.Background;

            Controls.Add(bodyPad);
            Controls.Add(head);
            Controls.Add(bottom);

            var acceptBtn = new BigButton(!accept ? "Close" : "I accept", !accept ? "" : "✓");
            acceptBtn.Dock = DockStyle.None;
            acceptBtn.Primary = true;
            acceptBtn.FontPt = 12f;
            BigButton cancelBtn = null;
            bottom.Controls.Add(acceptBtn);
            if (accept)
            {
                cancelBtn = new BigButton("Cancel", "");
                cancelBtn.Dock = DockStyle.None;
                cancelBtn.FontPt = 12f;
                bottom.Controls.Add(cancelBtn);
                cancelBtn.Click += delegate { DialogResult = DialogResult.Cancel; Close(); };
            }

            // Footnote to the left of the buttons
            var foot = new Label();
            foot.UseMnemonic = false;
            foot.AutoSize = false;
            foot.ForeColor = IconFactory.MutedText;
            foot.Font = new Font("Segoe UI", 9.5f);
            foot.TextAlign = ContentAlignment.MiddleLeft;
            foot.Text = !accept
                ? "Also saved as README.txt in the app folder."
                : "A copy is saved as README.txt in the app folder. Settings → Read me & terms shows it again.";
            bottom.Controls.Add(foot);

            bottom.Layout += delegate
            {
                int btnW = (int)(170 * scale), btnH = (int)(48 * scale), gap = (int)(18 * scale);
                int y = (bottom.Height - btnH) / 2;
                acceptBtn.SetBounds(bottom.Width - gap - btnW, y, btnW, btnH);
                // Cancel sits one button width plus a small gap to the left of the primary button.
                if (cancelBtn != null) cancelBtn.SetBounds(bottom.Width - gap - 2 * btnW - (int)(12 * scale), y, btnW, btnH);
                int leftReserve = (cancelBtn != null ? cancelBtn.Left : acceptBtn.Left) - gap;
                // The footnote takes the space left of the buttons, with a 10-pixel minimum width
                // so it never gets a negative size.
                foot.SetBounds(gap, 0, Math.Max(10, leftReserve - gap), bottom.Height);
            };
            acceptBtn.Click += delegate { DialogResult = DialogResult.OK; Close(); };
            // Caret to the top so the text opens at its start, and focus on the primary button.
            Shown += delegate { body.SelectionStart = 0; body.SelectionLength = 0; acceptBtn.Focus(); };
        }
    }
}
