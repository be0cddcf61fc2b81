using System;
using System.IO;
using System.IO.MemoryMappedFiles;
using Microsoft.Win32;

namespace BeastTuner
{
    // The VR frame-rate add-on: a small signed OpenXR API layer shipped next to the app (vrfps\). Windows'
    // OpenXR loader finds it in the implicit-layer list; while a tuned game without anti-cheat runs it is
    // switched on there and counts the frames the game sends to the headset into a shared memory block the
    // dashboard reads. It changes nothing in the game. Anywhere else it stays switched off, and switching it
    // off in Settings removes it.
    public static class XrLayer
    {
        const string LayersKey = @"SOFTWARE\Khronos\OpenXR\1\ApiLayers\Implicit";
        // The layer writes three values: game fps (double), headset refresh rate (double), UTC file time of
        // the last write (long).
        const string MapName = "EveryRigVrFps";
        const int MapSize = 24;

        static readonly object Gate = new object();
        static MemoryMappedFile map;
        static MemoryMappedViewAccessor view;
        static bool? enabled;           // what the loader list says now; null = not known yet

        static string Folder { get { return Path.Combine(Store.Dir, "vrfps"); } }
        static string Manifest { get { return Path.Combine(Folder, "XR_APILAYER_everyrig_vrfps.json"); } }

        // This copy carries the add-on's files.
        public static bool Bundled
        {
            get { return File.Exists(Manifest) && File.Exists(Path.Combine(Folder, "XR_APILAYER_everyrig_vrfps.dll")); }
        }

        public static bool Installed
        {
            get
            {
                try
                {
                    using (RegistryKey k = Registry.LocalMachine.OpenSubKey(LayersKey))
                        return k != null && k.GetValue(Manifest) != null;
                }
                catch { return false; }
            }
        }

        public static string Explain()
        {
            return "The VR frame-rate add-on is a small, signed OpenXR add-on (an API layer) that comes with EveryRig™. " +
                   "It only counts the frames a VR game sends to your headset, so the dashboard can show them - it changes nothing in the game.\r\n\r\n" +
                   "It is registered with Windows' OpenXR loader, but switched on only while a tuned game without anti-cheat runs - " +
                   "never in anti-cheat, hands-off or tune-safe games. Switching it off in Settings removes it again.";
        }

        // Registers the layer switched off; Sync switches it on when a game that may have it runs.
        public static bool Install(Engine engine, out string note)
        {
            if (!Bundled)
            {
                note = "its files aren't in this copy of EveryRig™ (" + Folder + ").";
                return false;
            }
            try
            {
                using (RegistryKey k = Registry.LocalMachine.CreateSubKey(LayersKey))
                    k.SetValue(Manifest, 1, RegistryValueKind.DWord);
                enabled = false;
            }
            catch (Exception ex)
            {
                note = "Windows refused the OpenXR layer entry (" + ex.Message + ").";
                return false;
            }
            note = "installed - on only while a tuned game without anti-cheat runs.";
            Sync(engine, true);
            return true;
        }

        public static void Uninstall(Engine engine)
        {
            try
            {
                using (RegistryKey k = Registry.LocalMachine.OpenSubKey(LayersKey, true))
                    if (k != null && k.GetValue(Manifest) != null)
                    {
                        k.DeleteValue(Manifest, false);
                        engine.Log("VR frame-rate add-on removed.");
                    }
                enabled = null;
            }
            catch (Exception ex) { engine.Log("VR frame-rate add-on could not be removed: " + ex.Message); }
        }

        // At start: the setting is off but an entry is still there (e.g. from a copy that was moved) - remove it.
        public static void Startup(Engine engine)
        {
            if (!engine.Cfg.Settings.VrFpsLayer && Installed) Uninstall(engine);
        }

        // On only for a tuned game without anti-cheat; force writes the entry even when it looks right already.
        public static void Sync(Engine engine, bool force)
        {
            Profile p = engine.Active;
            bool want = engine.Cfg.Settings.VrFpsLayer && engine.IsGame && !p.IsApp && !engine.State.SafeMode
                && !Engine.HandsOff(p) && !Engine.TuneSafe(p) && !engine.StockRun(p) && !AntiCheat(p);
            if (!force && enabled == want) return;
            if (!Installed) return;
            if (Set(want)) engine.Log("VR frame-rate add-on " + (want ? "on for '" + p.Name + "'." : "off."));
        }

        // Switched off in the loader list, e.g. at start after a crash and at exit.
        public static void Off()
        {
            if (Installed) Set(false);
        }

        static bool Set(bool on)
        {
            try
            {
                using (RegistryKey k = Registry.LocalMachine.OpenSubKey(LayersKey, true))
                    k.SetValue(Manifest, on ? 0 : 1, RegistryValueKind.DWord);   // the loader reads 0 as enabled
                enabled = on;
                return true;
            }
            catch { return false; }
        }

        static bool AntiCheat(Profile p)
        {
            DbTitle t = GameDb.For(p);
            return t != null && !string.IsNullOrEmpty(t.ac) && t.ac != "none";
        }

        // The latest counts, when the layer wrote them in the last 3 seconds.
        public static bool Read(out double fps, out double hz)
        {
            fps = -1;
            hz = -1;
            lock (Gate)
            {
                try
                {
                    if (view == null)
                    {
                        map = MemoryMappedFile.OpenExisting(MapName, MemoryMappedFileRights.Read);
                        view = map.CreateViewAccessor(0, MapSize, MemoryMappedFileAccess.Read);
                    }
                    long stamp = view.ReadInt64(16);
                    if (stamp <= 0 || (DateTime.UtcNow - DateTime.FromFileTimeUtc(stamp)).TotalSeconds > 3) return false;
                    fps = view.ReadDouble(0);
                    hz = view.ReadDouble(8);
                    return fps > 0 && hz > 0;
                }
                catch
                {
                    // No game with the layer runs (yet): try again next time.
                    Close();
                    return false;
                }
            }
        }

        public static void Close()
        {
            lock (Gate)
            {
                if (view != null) view.Dispose();
                if (map != null) map.Dispose();
                view = null;
                map = null;
            }
        }
    }
}
