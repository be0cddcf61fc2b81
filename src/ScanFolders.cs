using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
namespace BeastTuner {
// The folders a game scan reads beyond drive roots - added by hand, kept in the app folder.
public static class ScanFolders {
    // Every folder a scan reads: the legacy ones and the ones picked on this PC.
    public static List<string> All(AppConfig c) {
        // Game folders come first, then library folders not already listed, compared
        // case-insensitively. A null list counts as empty.
        var all = new List<string>(c.Settings.ExtraGameFolders ?? new List<string>());
        foreach (string f in c.Settings.ExtraLibraryFolders ?? new List<string>())
            if (!all.Contains(f, StringComparer.OrdinalIgnoreCase)) all.Add(f);
        return all;
    }

    /// <summary>
    /// This trims the trailing backslash, so "D:\" becomes "D:". If GetFullPath throws, the raw
    /// path is trimmed instead, and null becomes "".
    /// </summary>
    static string Norm(string p) { try { return Path.GetFullPath(p).TrimEnd('\\'); } catch { return (p ?? "").TrimEnd('\\'); } }

    // Hard floor: the whole Windows folder, Program Files (both), every user profile, ProgramData and
    // System32 contain thousands of executables - scanning them would add hundreds of junk,
    // no-window services and helpers as "games". The drive root is the same mistake twice over.
    // Scans only read; this is about what gets a governor and a profile added.
    public static string TooBigText(string path) {
        return path + " is too big to scan (a whole drive or a Windows / system folder).\n\n" +
               "Pick the game's own folder, or the folder your games are in.";
    }

    public static bool TooBig(string path) {
        string p = Norm(path);
        string root = Norm(Path.GetPathRoot(p) ?? "");
        // A drive root normalises to "D:", which equals its own root and is at most 3 characters.
        // Either test refuses it.
        if (string.Equals(p, root, StringComparison.OrdinalIgnoreCase) || p.Length <= 3) return true;
        var skip = new List<string>();
        // Only the folders that are too big to ever scan sensibly. Games in Program Files or
        // AppData are legitimate (auto-detected installs) and must stay scannable.
        foreach (Environment.SpecialFolder sf in new[] { Environment.SpecialFolder.Windows, Environment.SpecialFolder.ProgramFiles,
                                                         Environment.SpecialFolder.ProgramFilesX86, Environment.SpecialFolder.UserProfile,
                                                         Environment.SpecialFolder.CommonApplicationData, Environment.SpecialFolder.System }) {
            try { string d = Environment.GetFolderPath(sf); if (!string.IsNullOrEmpty(d)) skip.Add(Norm(d)); } catch { }
        }
        try { string prof = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile); // also block the Users folder itself
              // The parent of the user profile is the folder that holds every profile. It is
              // blocked as a whole too.
              if (!string.IsNullOrEmpty(prof)) skip.Add(Norm(Path.GetDirectoryName(prof))); } catch { }
        // Only exact matches are refused here. Folders inside Program Files, ProgramData or a
        // profile stay allowed.
        if (skip.Any(delegate(string d) { return string.Equals(d, p, StringComparison.OrdinalIgnoreCase); })) return true;
        // Anything nested in the Windows folder is still Windows.
        string win = skip.Count > 0 ? Norm(Environment.GetFolderPath(Environment.SpecialFolder.Windows)) : "";
        // The added "\\" makes C:\Windows\Games match but not a sibling such as C:\WindowsApps.
        return win.Length > 3 && p.StartsWith(win + "\\", StringComparison.OrdinalIgnoreCase);
    }

    // Hard to exclude by loader: this is the folder the user chose, so games here are real games.
    // The test: a folder holding a game's own programs directly, or under the usual
    // Binaries/Content layout. The OLD test was "3+ .exe's holding no subfolders" - but a
    // library root IS mostly subfolders (one per game), so ANY scan of D:\My Games came back
    // empty (user report: 'still showing the old games list and I added D:\My Games
    // and it didn't update').
    static bool LooksLikeGameFolder(string p) {
        try {
            // Only the folder's own top level is read. Exes in subfolders are seen only through
            // the layout names below.
            string[] exes = Directory.GetFiles(p, "*.exe");
            // A single exe that IsJunk does not reject is enough to treat the folder as one game.
            if (exes.Any(delegate(string f) { return !GameScanner.IsJunk(Path.GetFileNameWithoutExtension(f)); })) return true;
            foreach (string layout in new[] { "Binaries", "bin", "bin64", "x64", "Content", "Engine" })
                if (Directory.Exists(Path.Combine(p, layout))) return true;
        } catch { }
        return false;
    }

    public static bool Pick(IWin32Window owner, AppConfig c, Action<string> log) {
        string picked;
        using (var fb = new FolderBrowserDialog {
            Description = "Pick the folder a game is installed in - or a folder that holds several games (for example D:\\My Games). Only this folder is scanned.",
            ShowNewFolderButton = false }) {
            if (fb.ShowDialog(owner) != DialogResult.OK) return false;
            picked = Norm(fb.SelectedPath);
        }
        if (TooBig(picked)) {
            MessageBox.Show(owner, TooBigText(picked), "EveryRig™", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return false;
        }
        // Both sides are normalised, so "D:\Games\" and "d:\games" count as the same folder.
        if (All(c).Any(delegate(string f) { return string.Equals(Norm(f), picked, StringComparison.OrdinalIgnoreCase); })) {
            MessageBox.Show(owner, picked + " is already scanned.", "EveryRig™");
            return false;
        }
        bool asGame = LooksLikeGameFolder(picked);
        // This decides how a scan reads the folder: as one game's own folder, or as a folder of
        // game folders.
        if (asGame) c.Settings.ExtraGameFolders.Add(picked);
        else c.Settings.ExtraLibraryFolders.Add(picked);       // a library of game folders
        // The choice is saved straight away, before the caller rescans.
        Store.SaveConfig(c);
        if (log != null) log("Scan games: added " + picked + (asGame ? " (one game's folder)" : " (a folder of games)") + ".");
        return true;
    }

    public static void Remove(AppConfig c, string path) {
        // A path may sit in either list, so it is removed from both, compared in normalised form.
        c.Settings.ExtraGameFolders.RemoveAll(delegate(string f) { return string.Equals(Norm(f), Norm(path), StringComparison.OrdinalIgnoreCase); });
        c.Settings.ExtraLibraryFolders.RemoveAll(delegate(string f) { return string.Equals(Norm(f), Norm(path), StringComparison.OrdinalIgnoreCase); });
        Store.SaveConfig(c);
    }
}
}
