/*
 * Installs, updates and removes the app for the current user. Install moves data in from two older
 * install folders, keeps a timestamped copy of the profiles, copies the running exe and the
 * embedded sensor-library zip into InstallDir, writes shortcuts and a per-user uninstall registry
 * entry, then can download and run the driver setup. Uninstall backs up settings, offers to undo
 * Windows tweaks and schedules deletion of its own folder. InstallerForm collects the choices on
 * the UI thread, sets the static RemoveBeast flag and runs Install on a background thread that
 * reports progress through the step callback.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Windows.Forms;
using System.Net;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Win32;
using System.Text;

namespace BeastTuner {

// Setup: copies the app + the LHM sensor library into
// %LocalAppData%\Programs\EveryRig, adds shortcuts + an Apps&features entry (all under the current
// USER, no admin needed for itself; the optional PawnIO driver is installed by its own official setup).

public static class Installer {
    /// <summary>
    /// Per-user uninstall key under HKCU. Install creates it and Uninstall deletes the whole tree,
    /// so both must use this same path.
    /// </summary>
    const string UnKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\EveryRig";
    /// <summary>
    /// Built on each read from the LocalApplicationData folder plus a Programs subfolder, so it
    /// follows the current user.
    /// </summary>
    public static string InstallDir {
        get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "EveryRig"); }
    }
    public static string InstalledExe { get { return Path.Combine(InstallDir, "EveryRig.exe"); } }

    /// <summary>
    /// Compares the folder of the given exe path with InstallDir after running both through
    /// GetFullPath, dropping a trailing backslash and ignoring case. A path written with a final
    /// backslash or in different case still counts as a match.
    /// </summary>
    public static bool RunningFromInstall(string me) {
        return String.Equals(Path.GetFullPath(Path.GetDirectoryName(me)).TrimEnd('\\'),
                             Path.GetFullPath(InstallDir).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);
    }
    /// <summary>
    /// Detects the driver only by the presence of its service key under HKLM. Any exception, such
    /// as denied access, counts as not installed.
    /// </summary>
    public static bool PawnIoInstalled() {
        try {
            using (var k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\PawnIO"))
                if (k != null) return true;
        } catch {}
        return false;
    }
    /// <summary>
    /// Matches other processes by image name and skips the caller's own pid, so the installed exe
    /// running as the uninstaller does not count itself. Each Process object is disposed in the
    /// finally, including the one the method returns on.
    /// </summary>
    public static bool ThisAppRunning() {
        try {
            int pid = Process.GetCurrentProcess().Id;
            foreach (var p in Process.GetProcessesByName("EveryRig")) {
                try { if (p.Id != pid) return true; } finally { p.Dispose(); }
            }
        } catch {}
        return false;
    }
    // The running app holds a named single-instance mutex in the Global\ namespace for its whole lifetime.
    public static bool AppRunning() {
        // OpenExisting throws when the named mutex does not exist or cannot be opened, which maps
        // to false. The handle is only probed and released at once.
        try { using (var m = Mutex.OpenExisting(Brand.Mutex)) return true; }
        catch { return false; }
    }

    // Moving Sim Tuner's data into EveryRig's own folder (the product is now EveryRig; Sim Tuner
    // was its old name)

    static string OldDir { get {
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "SimTuner"); } }
    /// <summary>
    /// Needs both the old folder and its exe, so a leftover folder without the exe is not migrated.
    /// </summary>
    public static bool OldSimTunerInstalled { get { return Directory.Exists(OldDir) && File.Exists(Path.Combine(OldDir, "SimTuner.exe")); } }

    /// <summary>
    /// MoveOldSimTuner writes this at its end and MoveOldBeastTuner runs after it, so a true set by
    /// the later method is not overwritten.
    /// </summary>
    public static bool MovedAutostart; // set when an old tuner's autostart task was removed

    /// <summary>
    /// Runs before the new exe is copied, so old profiles land in InstallDir first. Every copy uses
    /// overwrite false, so a file already in the new folder is never replaced, and the per-file
    /// catches skip only the file that clashes. If a copy step throws outside those catches, the
    /// method reports it and pauses 2 s so the message stays readable. It then returns before the
    /// old task, shortcuts and folder are touched.
    /// </summary>
    static void MoveOldSimTuner(Action<string> step) {
        if (!OldSimTunerInstalled) return;
        step("Moving your Sim Tuner profiles over to EveryRig™...");
        bool hadAuto = false;
        try {
            // copy profiles only if EveryRig doesn't already have its own (never fight the user's new data)
            if (!File.Exists(Path.Combine(InstallDir, "profiles.json"))) {
                foreach (string f in new[] { "profiles.json", "readme-seen.txt" })
                    if (File.Exists(Path.Combine(OldDir, f)) && f != "readme-seen.txt")
                        File.Copy(Path.Combine(OldDir, f), Path.Combine(InstallDir, f), false);
            }
            string oldBack = Path.Combine(OldDir, "backups"), newBack = Path.Combine(InstallDir, "backups");
            if (Directory.Exists(oldBack)) { Directory.CreateDirectory(newBack);
                foreach (string f in Directory.GetFiles(oldBack)) { try { File.Copy(f, Path.Combine(newBack, Path.GetFileName(f)), false); } catch {} } }
            string oldTools = Path.Combine(OldDir, "tools"), newTools = Path.Combine(InstallDir, "tools");
            if (Directory.Exists(oldTools)) { Directory.CreateDirectory(newTools);
                foreach (string f in Directory.GetFiles(oldTools)) { try { File.Copy(f, Path.Combine(newTools, Path.GetFileName(f)), false); } catch {} } }
        } catch (Exception ex) { step("Could not copy the old profiles (" + ex.Message + ") - they stay in " + OldDir); System.Threading.Thread.Sleep(2000); return; }

        // autostart task: the old one is removed
        try {
            // schtasks exits with 0 only when the named task exists, so the query's exit code
            // decides whether a delete is attempted.
            int c; SystemOps.Run("schtasks", "/Query /TN \"SimTuner\"", out c);
            hadAuto = c == 0;
            if (hadAuto) SystemOps.Run("schtasks", "/Delete /F /TN \"SimTuner\"", out c);
        } catch {}
        // shortcuts + uninstall entry + the whole old folder go
        foreach (string lnk in new[] { Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "Sim Tuner.lnk"),
                                        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Sim Tuner.lnk") })
            try { if (File.Exists(lnk)) File.Delete(lnk); } catch {}
        // With throwOnMissingSubKey false this does nothing when the key is absent.
        try { Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\SimTuner", false); } catch {}
        try { Directory.Delete(OldDir, true); } catch {}   // in use: the folder stays
        MovedAutostart = hadAuto;
    }

    // Moving Beast Tuner's data into EveryRig's own folder

    public static bool RemoveBeast;            // checked by the user on the install page
    /// <summary>
    /// Returns null, so MoveOldBeastTuner stops at its null check and the form never shows or adds
    /// the replace checkbox.
    /// </summary>
    public static string OldBeastExe {
        get { return null; } // detection is switched off
    }

    /// <summary>
    /// Needs both the user's RemoveBeast choice and a non-null exe path. Profiles are copied only
    /// when the new folder has none, and backups and tools are filled in file by file without
    /// overwriting. A copy failure returns early and leaves the old install untouched. Otherwise
    /// the task and shortcuts are removed, the old .exe files are deleted and the folder is renamed
    /// rather than deleted.
    /// </summary>
    static void MoveOldBeastTuner(Action<string> step) {
        if (!RemoveBeast) return;
        string oldExe = OldBeastExe;
        if (oldExe == null) return;
        string oldDir = Path.GetDirectoryName(oldExe);
        step("Moving your Beast Tuner profiles over to EveryRig™...");
        try {
            if (!File.Exists(Path.Combine(InstallDir, "profiles.json")) && File.Exists(Path.Combine(oldDir, "profiles.json")))
                File.Copy(Path.Combine(oldDir, "profiles.json"), Path.Combine(InstallDir, "profiles.json"), false);
            // backups/tools from the old folder fill in too
            foreach (string sub in new[] { "backups", "tools" }) {
                string src = Path.Combine(oldDir, sub), dst = Path.Combine(InstallDir, sub);
                if (!Directory.Exists(src)) continue;
                Directory.CreateDirectory(dst);
                foreach (string f in Directory.GetFiles(src)) try { File.Copy(f, Path.Combine(dst, Path.GetFileName(f)), false); } catch {}
            }
        } catch (Exception ex) { step("Could not copy the Beast Tuner profiles (" + ex.Message + ") - Beast Tuner was left as it is."); System.Threading.Thread.Sleep(2500); return; }

        step("Removing Beast Tuner...");   // Beast Tuner .exe-s off disk, the old folder renamed as a backup
        // Unlike MoveOldSimTuner, this sets MovedAutostart directly, and only after the query
        // finds the task.
        try { int c; SystemOps.Run("schtasks", "/Query /TN \"BeastTuner\"", out c); if (c == 0) { SystemOps.Run("schtasks", "/Delete /F /TN \"BeastTuner\"", out c); MovedAutostart = true; } } catch {}
        foreach (string lnk in new[] { Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "Beast Tuner.lnk"),
                                        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Beast Tuner.lnk") })
            try { if (File.Exists(lnk)) File.Delete(lnk); } catch {}
        foreach (string f in Directory.GetFiles(oldDir, "*.exe")) try { File.Delete(f); } catch {}   // locked = running: skipped
        // The new name sits in the same parent folder with a suffix added. If that name already
        // exists, the rename is skipped and the folder stays where it is.
        try { string sib = Path.Combine(Path.GetDirectoryName(oldDir), Path.GetFileName(oldDir) + " (old Beast Tuner - safe to delete)");
              if (!Directory.Exists(sib)) Directory.Move(oldDir, sib); } catch {}
    }

    /// <summary>
    /// Order matters: the folder is created, old installs are moved in, and profiles and state are
    /// backed up before the exe and library are replaced. Exceptions not caught here, such as a
    /// failed exe copy or registry write, propagate to the caller, which shows them as an install
    /// failure.
    /// </summary>
    public static void Install(bool desktopIcon, bool pawn, Action<string> step) {
        // The running exe itself is what gets copied into InstallDir.
        string me = Process.GetCurrentProcess().MainModule.FileName;
        Directory.CreateDirectory(InstallDir);
        MoveOldSimTuner(step);
        MoveOldBeastTuner(step);
        try {   // safety net: park a copy of the current profiles (+ tuner state) BEFORE anything is rewritten/overwritten
            string profP = Path.Combine(InstallDir, "profiles.json");
            // The stamp has minute resolution and the copy overwrites, so two installs in the same
            // minute keep only the later backup.
            if (File.Exists(profP)) { string bdir = Path.Combine(InstallDir, "backups"), stamp = DateTime.Now.ToString("yyyyMMdd-HHmm") + "-install";
                Directory.CreateDirectory(bdir); File.Copy(profP, Path.Combine(bdir, "before-" + stamp + ".json"), true);
                string stP = Path.Combine(InstallDir, "state.json"); if (File.Exists(stP)) File.Copy(stP, Path.Combine(bdir, "before-" + stamp + ".state.json"), true); }
        } catch {}
        step("Copying EveryRig™...");
        string dest = InstalledExe;
        // The current exe is moved to .old instead of being overwritten. An earlier .old is
        // deleted first, since File.Move fails when its target exists. Both failures are ignored,
        // so if the file is still locked, the File.Copy with overwrite true below is the step that
        // throws.
        if (File.Exists(dest)) { string bak = dest + ".old"; try { if (File.Exists(bak)) File.Delete(bak); } catch {} try { File.Move(dest, bak); } catch {} }
        File.Copy(me, dest, true);
        if (Readme.Exists) { try { File.WriteAllText(Path.Combine(InstallDir, "README.txt"), Readme.Text); } catch {} }
        // GetManifestResourceStream returns null when the resource is absent, and the unpacking is
        // then skipped.
        using (var lhm = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("BeastTuner.lhm.zip")) {
            if (lhm != null) {
                step("Unpacking sensor library (LibreHardwareMonitor)...");
                string lhmDir = Path.Combine(InstallDir, "LHM"); Directory.CreateDirectory(lhmDir);
                using (var za = new ZipArchive(lhm, ZipArchiveMode.Read))
                    foreach (var em in za.Entries) {
                        // Only the entry's file name is used, so folders inside the zip are
                        // flattened into LHM and same-named entries from different folders
                        // overwrite each other.
                        string o = Path.Combine(lhmDir, em.Name);
                        try { em.ExtractToFile(o, true); } catch (IOException) { }   // locked = in use: skipped
                    }
            }
        }
        step("Creating shortcuts...");
        string lnk = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "EveryRig.lnk");
        CreateShortcut(lnk, dest, "", "EveryRig™ - per-game GPU / CPU tuning");
        string dlnk = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "EveryRig.lnk");
        // Leaving the box unchecked on an update also removes a desktop shortcut left by an
        // earlier install.
        if (desktopIcon) CreateShortcut(dlnk, dest, "", "EveryRig™");
        else { try { if (File.Exists(dlnk)) File.Delete(dlnk); } catch {} }
        // Apps & features entry (per-user)
        using (var k = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(UnKey)) {
            string ver = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString(3);
            k.SetValue("DisplayName", "EveryRig™"); k.SetValue("DisplayVersion", ver); k.SetValue("Publisher", "EveryRig™");
            // The ",0" suffix points the icon at the exe's first icon resource.
            k.SetValue("DisplayIcon", dest + ",0"); k.SetValue("InstallLocation", InstallDir);
            // The quotes keep a path containing spaces intact as one argument.
            k.SetValue("UninstallString", "\"" + dest + "\" --uninstall");
            k.SetValue("NoModify", 1, Microsoft.Win32.RegistryValueKind.DWord);
            k.SetValue("NoRepair", 1, Microsoft.Win32.RegistryValueKind.DWord);
            // EstimatedSize is read in kilobytes, so 8000 shows as roughly 8 MB.
            k.SetValue("EstimatedSize", 8000, Microsoft.Win32.RegistryValueKind.DWord);
        }
        // Skipped when the driver is already present, whatever the checkbox says.
        if (pawn && !PawnIoInstalled()) {
            step("Downloading the PawnIO driver setup (official release from GitHub)...");
            string tmp = Path.Combine(Path.GetTempPath(), "PawnIO_setup.exe");
            try {
                // The OR adds TLS 1.2 to the enabled protocols without removing any that are
                // already set.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                using (var wc = new WebClient()) wc.DownloadFile("https://github.com/namazso/PawnIO.Setup/releases/latest/download/PawnIO_setup.exe", tmp);
                step("Installing the PawnIO driver...");
                // UseShellExecute true hands the start to the shell, which can handle an elevation
                // request from the setup.
                var pi = new ProcessStartInfo(tmp, "-install -silent"); pi.UseShellExecute = true;
                // Waits at most 120000 ms (two minutes). After that the install goes on without
                // killing the setup, and the next message re-checks the service key to tell
                // installed from pending.
                using (var p = Process.Start(pi)) p.WaitForExit(120000);
                step(PawnIoInstalled() ? "PawnIO driver installed." : "PawnIO setup finished (a restart may be needed).");
            } catch (Exception ex) { step("PawnIO could not be installed (" + ex.Message + "). Motherboard fans / AMD CPU temperatures stay off - you can install it later from pawnio.eu."); System.Threading.Thread.Sleep(2500); }
        }
        step("Done.");
    }

    // Uninstall entry: confirm, keep/drop settings, remove + snapshot tweaks, remove files, schedule the folder removal

    public static void Uninstall() {
        // Checked by process name rather than by the mutex. The user is asked to exit the app so
        // its clocks return to stock before any files are removed.
        if (ThisAppRunning()) {
            MessageBox.Show("EveryRig™ is running. Right-click its tray icon (near the clock) > Exit - that puts your GPU and CPU back to stock - "
                          + "then run Uninstall again.", "Uninstall EveryRig™", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        if (MessageBox.Show("Remove EveryRig™ from this PC?\n\nYour GPU and CPU are already at stock while it is not running. The PawnIO "
              + "driver (if installed) stays - remove it in Apps & features if you want.", "Uninstall EveryRig™",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;

        // Asked before anything is removed. The copy overwrites earlier files in the Documents
        // backup folder, and failures are ignored.
        bool keepSettings = MessageBox.Show("Keep a copy of your game profiles (profiles.json) in Documents\\EveryRig backup?",
                "Uninstall EveryRig™", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;
        try { if (keepSettings) {
            string keepDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "EveryRig backup");
            Directory.CreateDirectory(keepDir);
            foreach (string f in new[] { "profiles.json", "state.json" })
                if (File.Exists(Path.Combine(InstallDir, f))) File.Copy(Path.Combine(InstallDir, f), Path.Combine(keepDir, f), true);
        } } catch {}

        bool movedBack = false;
        {
            try {   // remove the Windows tweaks (services/power plan/game mode) - the app is gone, nothing else would bring them back
                // The user is asked only when the saved state records tweak backups; an empty
                // TweakBackup skips the whole block.
                AppState st = Store.LoadState();
                if (st.TweakBackup.Count > 0) {
                    // Written before the question so the restore .bat named in the dialog exists
                    // whichever answer is given. After UndoAll and SaveState it is written again
                    // from the updated state.
                    WinTune.WriteRestoreBat(st);
                    if (MessageBox.Show("EveryRig™ changed these Windows settings for you:\n\n" + WinTune.Changed(st).Replace(", ", "\n") +
                        "\n\nPut them back to how they were before EveryRig™?\n(No = keep them. You can still undo them later with Documents\\EveryRig backup\\Restore-Windows-settings.bat.)",
                        "Uninstall EveryRig™", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes) {
                        var done = WinTune.UndoAll(st, null); Store.SaveState(st); WinTune.WriteRestoreBat(st);
                        movedBack = done.Count > 0;
                    } else movedBack = true;   // kept on purpose - just say so
                }
            } catch {}
            try { SystemOps.SetAutostart(false); } catch {}
            foreach (string lnk in new[] { Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "EveryRig.lnk"),
                                            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "EveryRig.lnk") })
                try { if (File.Exists(lnk)) File.Delete(lnk); } catch {}
            try { Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(UnKey, false); } catch {}
            try {   // this process is the exe inside the folder: wait a moment, then delete the folder
                // cmd waits 3 s so this process can exit and release its exe, then rmdir /s /q
                // removes the folder without prompting. This process does not wait for cmd to
                // finish.
                var psi = new ProcessStartInfo("cmd.exe", "/c timeout /t 3 /nobreak >nul & rmdir /s /q \"" + InstallDir + "\"");
                psi.CreateNoWindow = true; psi.UseShellExecute = false; psi.WindowStyle = ProcessWindowStyle.Hidden;
                Process.Start(psi);
            } catch {}
            MessageBox.Show("EveryRig™ was removed." + (keepSettings ? " Your profiles are in Documents\\EveryRig backup." : "")
                          + (movedBack ? "\n\nThe Windows settings it changed were kept. To put them back any time, double-click "
                          + "Documents\\EveryRig backup\\Restore-Windows-settings.bat (right-click > Run as administrator)." : ""), "Uninstall EveryRig™");
        }
    }

    // --- .lnk via the shell's IShellLink COM interface (no extra deps) ---

    [ComImport, Guid("00021401-0000-0000-C000-000000000046")]
    class CShellLink { }

    /// <summary>
    /// An IUnknown-based COM interface is bound by vtable slot, so the methods must stay in exactly
    /// this order, including the ones never called. Reordering or dropping one would call the wrong
    /// native method.
    /// </summary>
    [ComImport, Guid("000214F9-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IShellLinkW {
        void GetPath([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder f, int c, IntPtr p, int fl);
        void GetIDList(out IntPtr p); void SetIDList(IntPtr p);
        void GetDescription([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder s, int c); void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string s);
        void GetWorkingDirectory([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder s, int c); void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string s);
        void GetArguments([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder s, int c); void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string s);
        void GetHotkey(out short h); void SetHotkey(short h);
        void GetShowCmd(out int c); void SetShowCmd(int c);
        void GetIconLocation([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder p, int c, out int i);
        void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string p, int i);
        void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string p, int resv);
        void Resolve(IntPtr h, int fl);
        void SetPath([MarshalAs(UnmanagedType.LPWStr)] string p);
    }

    internal static string ShortcutTarget(string lnk) {
        // The shell link object also implements IPersistFile: Load reads the .lnk, then GetPath
        // fills up to 1024 characters. Any failure returns an empty string.
        try { var sl = (IShellLinkW)new CShellLink(); ((System.Runtime.InteropServices.ComTypes.IPersistFile)sl).Load(lnk, 0);
              var sb = new StringBuilder(1024); sl.GetPath(sb, sb.Capacity, IntPtr.Zero, 0); return sb.ToString(); }
        catch { return ""; }
    }
    /// <summary>
    /// Sets the target, arguments, description, working folder (the target's own folder) and icon
    /// (the first in the target), then Save writes the .lnk. Errors are swallowed, so a failed
    /// shortcut never aborts Install.
    /// </summary>
    internal static void CreateShortcut(string lnk, string target, string args, string desc) {
        try {
            var sl = (IShellLinkW)new CShellLink();
            sl.SetPath(target); sl.SetArguments(args); sl.SetDescription(desc); sl.SetWorkingDirectory(Path.GetDirectoryName(target)); sl.SetIconLocation(target, 0);
            ((System.Runtime.InteropServices.ComTypes.IPersistFile)sl).Save(lnk, true);
        } catch {}
    }
}

// Install-time form: folder, desktop shortcut page

public class InstallerForm : Form {
    /// <summary>
    /// pawn and beast are always created but added to Controls only when they are shown; DoInstall
    /// relies on beast.Parent to tell which.
    /// </summary>
    CheckBox desk = new CheckBox(), pawn = new CheckBox(), beast = new CheckBox();
    Label status = new Label();
    BigButton go, cancel;
    /// <summary>
    /// Set true only after Install finishes without an exception, just before the form closes.
    /// </summary>
    public bool Installed;

    public InstallerForm() {
        Text = "Install EveryRig™"; Icon = IconFactory.LoadAppIcon(0);
        AutoScaleMode = AutoScaleMode.None;
        float dpi = Ui.DpiScale(this);
        bool wasBeast = Installer.OldBeastExe != null;
        // Height is a base (500 with a copy notice, else 440), plus 60 for the replace checkbox,
        // plus 144, all scaled by dpi. At dpi 1 with no notice and no checkbox that is 440 + 144 =
        // 584 px; at dpi 1.5 with a notice it is 750 + 216 = 966.
        ClientSize = new System.Drawing.Size((int)(640 * dpi), (int)(((Brand.CopyNotice.Length > 0) ? 500 : 440) * dpi
                     + ((wasBeast) ? 60 * dpi : 0) + 144 * dpi));
        FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; StartPosition = FormStartPosition.CenterScreen;
        BackColor = IconFactory.Background; ForeColor = IconFactory.TextColor; Font = new System.Drawing.Font("Segoe UI", 11f);
        // Controls are laid out top-down: y moves past each block by its height plus a small gap.
        int mg = (int)(24 * dpi), w = ClientSize.Width - 2 * mg, y = mg;

        var img = new PictureBox { Image = IconFactory.LoadAppIcon(64).ToBitmap(), SizeMode = PictureBoxSizeMode.Zoom, Bounds = new System.Drawing.Rectangle(mg, y, (int)(56 * dpi), (int)(56 * dpi)) };
        var title = new Label { Text = "EveryRig™", Font = new System.Drawing.Font("Segoe UI Semibold", 20f), AutoSize = true, Location = new System.Drawing.Point(mg + (int)(70 * dpi), y) };
        var sub = new Label { Text = "Every game, tuned automatically", ForeColor = IconFactory.MutedText, AutoSize = true, Location = new System.Drawing.Point(mg + (int)(72 * dpi), y + (int)(40 * dpi)) };
        y += (int)(84 * dpi);

        // An existing installed exe switches the text and the main button to update mode.
        bool already = File.Exists(Installer.InstalledExe);
        var info = new Label { Text = ((Brand.CopyNotice.Length > 0) ? Brand.CopyNotice + "\n\n" : "") + ((Installer.OldSimTunerInstalled) ? "Replaces Sim Tuner (the old name). Your game profiles and settings move over.\n\n" : "") + (!already
                   ? "Installs to your user folder (no admin files elsewhere). On first start a setup wizard scans this PC and sizes every setting for it.\n\n"
                   : "Updates the installed copy. Your profiles and settings are kept.\n\n")
                 + "Folder: " + Installer.InstallDir,
                 Bounds = new System.Drawing.Rectangle(mg, y, w, (int)(((Brand.CopyNotice.Length > 0) ? 150 : 96) * dpi)), ForeColor = IconFactory.TextColor };
        y += (int)(((Brand.CopyNotice.Length > 0) ? 158 : 104) * dpi);
        var support = new Label {   // the warning the user must see before anything installs
            Text = "⚠  Overclocking warning: EveryRig™ changes your graphics card's and CPU's clocks, voltages, power limits and fan speeds. That can cause crashes, extra heat and, in rare cases, hardware damage, and may affect your warranty. It keeps changes modest and returns to stock when you quit, but you use it entirely at your own risk.",
            Bounds = new System.Drawing.Rectangle(mg, y, w, (int)(130 * dpi)), ForeColor = IconFactory.Warning, BackColor = IconFactory.Surface,
            Padding = new Padding((int)(10 * dpi)), Font = new System.Drawing.Font("Segoe UI", 10.5f) };
        Controls.Add(support);
        y += (int)(144 * dpi);

        desk.Text = "Desktop shortcut"; desk.Checked = true; desk.AutoSize = true; desk.Location = new System.Drawing.Point(mg, y); y += (int)(34 * dpi);
        bool havePawn = Installer.PawnIoInstalled();   // already installed: checkbox and all are skipped
        Label doneLbl;
        if (havePawn) {
            pawn.Checked = false;
            doneLbl = new Label { Text = "✔  PawnIO driver already installed - motherboard fans and AMD CPU temperatures are ready. Nothing to do.",
                                  ForeColor = IconFactory.Good, AutoSize = false, Bounds = new System.Drawing.Rectangle(mg, y, w, (int)(48 * dpi)) };
            Controls.Add(doneLbl);
        } else {
            pawn.Text = "Install the PawnIO driver (motherboard fans, AMD CPU temperatures) - downloads the official setup";
            pawn.Checked = true; pawn.AutoSize = false; pawn.Bounds = new System.Drawing.Rectangle(mg, y, w, (int)(48 * dpi));
        }
        y += (int)(56 * dpi);
        if (wasBeast) { beast.Text = "Replace Beast Tuner: move its game profiles into EveryRig™ and remove it (its old folder is kept as a backup)";
            beast.Checked = true; beast.AutoSize = false; beast.Bounds = new System.Drawing.Rectangle(mg, y, w, (int)(52 * dpi)); y += (int)(60 * dpi); }
        status.Bounds = new System.Drawing.Rectangle(mg, y, w, (int)(30 * dpi)); status.ForeColor = IconFactory.Accent;

        go = new BigButton(already ? "Update" : "Install", "↓") { Dock = DockStyle.None, Primary = true, FontPt = 12.5f };
        cancel = new BigButton("Cancel") { Dock = DockStyle.None, FontPt = 12f };
        // The buttons sit on the bottom edge, aligned right. At dpi 1 on a 640-wide client, Cancel
        // spans 456 to 616 and the main button 276 to 436, leaving a 20 px gap.
        go.SetBounds(ClientSize.Width - mg - (int)(340 * dpi), ClientSize.Height - mg - (int)(50 * dpi), (int)(160 * dpi), (int)(50 * dpi));
        cancel.SetBounds(ClientSize.Width - mg - (int)(160 * dpi), ClientSize.Height - mg - (int)(50 * dpi), (int)(160 * dpi), (int)(50 * dpi));
        var help = new BigButton("Check my hardware") { Dock = DockStyle.None, FontPt = 11f };
        help.SetBounds(mg, ClientSize.Height - mg - (int)(50 * dpi), (int)(210 * dpi), (int)(50 * dpi));
        help.Click += delegate { Support.CheckFromSetup(this); };
        Controls.Add(help);

        Controls.AddRange(new Control[] { img, title, sub, info, desk, status, go, cancel });
        // Added only when the driver is missing. With the driver present, pawn stays unchecked and
        // hidden, so Install gets wantPawn false.
        if (!havePawn) Controls.Add(pawn);
        if (wasBeast) Controls.Add(beast);   // only on a machine that had Beast Tuner (EveryRig replaces it)
        cancel.Click += delegate { Close(); };
        go.Click += delegate { DoInstall(); };
    }

    /// <summary>
    /// Runs Install on a background thread so the dialog stays responsive. Checkbox values are read
    /// here on the UI thread, and every status update and the final result go back through
    /// BeginInvoke. On failure only the two buttons are re-enabled; on success Installed is set and
    /// the form closes.
    /// </summary>
    void DoInstall() {
        // The mutex probe stops an install over a running copy before any control is disabled.
        if (Installer.AppRunning()) { MessageBox.Show(this, "EveryRig™ or another tuner (Beast Tuner / Sim Tuner) is running. Exit it first (right-click its tray icon > Exit), then press " + go.Text + " again.", Text); return; }
        go.Enabled = cancel.Enabled = desk.Enabled = pawn.Enabled = beast.Enabled = false;
        // Parent is null when the checkbox was never added, so a hidden but checked box cannot
        // trigger removal.
        Installer.RemoveBeast = beast.Checked && beast.Parent != null;
        bool wantDesk = desk.Checked, wantPawn = pawn.Checked;
        var t = new Thread(() => {
            string err = null;
            try { Installer.Install(wantDesk, wantPawn, s => BeginInvoke(new Action(() => status.Text = s))); }
            catch (Exception ex) { err = ex.Message; }
            BeginInvoke(new Action(() => {
                if (err != null) { status.ForeColor = IconFactory.Danger; status.Text = "Install failed: " + err; go.Enabled = cancel.Enabled = true; }
                else { Installed = true; Close(); }
            }));
        }); t.IsBackground = true; t.Start();
    }
}
}
