using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BeastTuner;
using Microsoft.Win32;

// What the program writes outside a test's own folder when an engine starts or a game is applied - the trial start
// (trial.dat, CommonApplicationData\EveryRig\t.dat, HKCU\Software\EveryRig), the Game DVR values and the GPU
// preferences - taken down as it was, and put back so when the test is done.
public sealed class OutsideRecords : IDisposable
{
    static readonly string[] Keys = { @"Software\EveryRig", @"System\GameConfigStore",
        @"Software\Microsoft\Windows\CurrentVersion\GameDVR", @"Software\Microsoft\DirectX\UserGpuPreferences" };
    readonly string[] files = { Path.Combine(Store.Dir, "trial.dat"),
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "EveryRig", "t.dat") };
    readonly Dictionary<string, string> texts = new Dictionary<string, string>();
    readonly Dictionary<string, Dictionary<string, object>> values = new Dictionary<string, Dictionary<string, object>>();

    public OutsideRecords()
    {
        foreach (string f in files) texts[f] = File.Exists(f) ? File.ReadAllText(f) : null;
        foreach (string k in Keys)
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
        string shared = Path.GetDirectoryName(files[1]);
        if (Directory.Exists(shared) && !Directory.EnumerateFileSystemEntries(shared).Any()) Directory.Delete(shared);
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
