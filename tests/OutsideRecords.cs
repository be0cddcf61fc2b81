using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BeastTuner;
using Microsoft.Win32;

// What the program writes outside a test's own folder when an engine starts or a game is applied - the Game DVR
// values and the GPU preferences - taken down as it was, and put back so when the test is done. The trial start
// (trial.dat, CommonApplicationData\EveryRig\t.dat, HKCU\Software\EveryRig) is put back only for a test that
// writes one of its own; every other test runs behind the trial the program keeps.
public sealed class OutsideRecords : IDisposable
{
    readonly List<string> keys = new List<string> { @"System\GameConfigStore",
        @"Software\Microsoft\Windows\CurrentVersion\GameDVR", @"Software\Microsoft\DirectX\UserGpuPreferences" };
    readonly List<string> files = new List<string>();
    readonly Dictionary<string, string> texts = new Dictionary<string, string>();
    readonly Dictionary<string, Dictionary<string, object>> values = new Dictionary<string, Dictionary<string, object>>();

    public OutsideRecords(bool trialStart = false)
    {
        if (trialStart)
        {
            keys.Add(@"Software\EveryRig");
            files.Add(Path.Combine(Store.Dir, "trial.dat"));
            files.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "EveryRig", "t.dat"));
        }
        foreach (string f in files) texts[f] = File.Exists(f) ? File.ReadAllText(f) : null;
        foreach (string k in keys)
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(k))
                values[k] = key == null ? null : key.GetValueNames().ToDictionary(n => n, n => key.GetValue(n));
    }

    public void Dispose()
    {
        foreach (string f in files)
        {
            if (texts[f] != null) File.WriteAllText(f, texts[f]);
            else if (File.Exists(f)) File.Delete(f);
        }
        string shared = files.Count > 1 ? Path.GetDirectoryName(files[1]) : null;
        if (shared != null && Directory.Exists(shared) && !Directory.EnumerateFileSystemEntries(shared).Any()) Directory.Delete(shared);
        foreach (var kv in values)
        {
            if (kv.Value != null)
            {
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(kv.Key))
                {
                    foreach (string n in key.GetValueNames().Except(kv.Value.Keys)) key.DeleteValue(n);
                    foreach (var v in kv.Value) key.SetValue(v.Key, v.Value);
                }
                continue;
            }
            // A key the test made goes, with the parents it left empty.
            Registry.CurrentUser.DeleteSubKeyTree(kv.Key, false);
            for (int cut = kv.Key.LastIndexOf('\\'); cut > 0; cut = kv.Key.LastIndexOf('\\', cut - 1))
            {
                string k = kv.Key.Substring(0, cut);
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(k))
                    if (key == null || key.SubKeyCount > 0 || key.ValueCount > 0) break;
                Registry.CurrentUser.DeleteSubKey(k, false);
            }
        }
    }
}
