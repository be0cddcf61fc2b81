/*
 * Registers system-wide key combinations with Windows through a hidden native window, whose handle
 * the constructor creates before any Add can register against it. Add turns text such as
 * "Ctrl+Shift+F9" into modifier bits and a key, registers it under a fresh id, and stores the
 * callback and a display label under that id. When Windows posts WM_HOTKEY, WndProc looks the id
 * up and runs its callback. Dispose unregisters the stored ids and destroys the handle.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Runtime.InteropServices;

namespace BeastTuner
{
    // system-wide keyboard shortcuts
    public class Hotkeys : NativeWindow, IDisposable
    {
        readonly Dictionary<int, Action> actions = new Dictionary<int, Action>();
        readonly Dictionary<int, string> names = new Dictionary<int, string>();
        /// <summary>
        /// Every combo that parses takes the next id, even when registration then fails, so ids are
        /// not reused within one instance.
        /// </summary>
        int nextId = 46848;
        [DllImport("user32.dll", EntryPoint = "RegisterHotKey", SetLastError = true)]
        static extern bool RegisterHotKey(IntPtr hWnd, int id, uint modifiers, uint key);
        [DllImport("user32.dll", EntryPoint = "UnregisterHotKey")]
        static extern bool UnregisterHotKey(IntPtr hWnd, int id);
        public Hotkeys() { CreateHandle(new CreateParams { Caption = string.Empty }); }
        const int WM_HOTKEY = 0x0312;
        const uint MOD_NOREPEAT = 0x4000;
        public string Add(string combo, string what, Action act)
        {
            // MOD_NOREPEAT stops held-down keys from firing the action again and again. Modifier
            // bits are Alt 1, Ctrl 2, Shift 4 and Win 8. A lone digit is its key (D0 to D9), which
            // Enum.Parse would read as a key code.
            uint mods = MOD_NOREPEAT; Keys key = Keys.None;
            // A null combo becomes empty and ends in the "no key" error. If several non-modifier
            // words appear, the last one wins. Example: "Ctrl+Shift+F9" gives 0x4000 | 2 | 4 =
            // 0x4006 and key F9.
            foreach (string w in (combo ?? "").Split('+'))
            {
                string p = w.Trim().ToLowerInvariant();
                if (p == "ctrl" || p == "control") mods |= 2;
                else if (p == "alt") mods |= 1;
                else if (p == "shift") mods |= 4;
                else if (p == "win") mods |= 8;
                else if (p.Length > 0) { try { key = (Keys)Enum.Parse(typeof(Keys), p.Length == 1 && char.IsDigit(p[0]) ? "D" + p : w.Trim(), true); } catch { return "unknown key '" + w.Trim() + "' in " + combo; } }
            }
            if (key == Keys.None) return "no key in '" + combo + "'";
            int id = nextId++;
            // Add reports by return value: null means registered, and any other string is a
            // message for the user.
            if (!RegisterHotKey(Handle, id, mods, (uint)key)) return combo + " is already used by another program";
            actions[id] = act; names[id] = combo + " = " + what; return null;
        }
        public IEnumerable<string> Registered { get { return names.Values; } }
        protected override void WndProc(ref Message m)
        {
            // WParam carries the id given to RegisterHotKey. Exceptions from a callback are
            // swallowed, so one failing action does not break the window's message handling.
            if (m.Msg == WM_HOTKEY) { Action d; if (actions.TryGetValue(m.WParam.ToInt32(), out d)) { try { d(); } catch { } } return; }
            base.WndProc(ref m);
        }
        /// <summary>
        /// Only ids that registered successfully are in actions, so only those are unregistered
        /// here.
        /// </summary>
        public void Dispose() { foreach (int id in actions.Keys) { try { UnregisterHotKey(Handle, id); } catch { } } actions.Clear(); try { DestroyHandle(); } catch { } }
    }
}
