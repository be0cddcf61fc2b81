/*
 * Builds the app's Windows Forms pieces: a dialog that captures four global key combinations, a
 * best-effort check of which VR runtime is active, shared layout and drawing helpers, and three
 * owner-drawn controls. The runtime check uses running processes, log file times and GPU encoder
 * counters. The dialog and the controls rely on Ui for DPI scaling, rounded shapes and centred
 * text, and on IconFactory for colours and icons. Ui.FitToScreen hooks a form's Load and Shown
 * events, so it takes effect only when the form is later shown. The drawn controls repaint from
 * public fields, and their Set methods invalidate only when a value actually changes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;
using System.Drawing.Imaging;
using System.Web.Script.Serialization;
using System.Management;
using System.ServiceProcess;
using Microsoft.Win32;

namespace BeastTuner
{
    /// <summary>
    /// Modal dialog whose caller reads Result after DialogResult.OK. The arrays Defaults, names and
    /// boxes are index-aligned, so slot i always refers to the same action.
    /// </summary>
    public class HotkeyForm : Form
    {
        public static readonly string[] Defaults = new string[] { "Ctrl+Shift+F9", "Ctrl+Shift+F10", "Ctrl+Shift+F11", "Ctrl+Shift+F12" };
        static readonly string[] names = new string[] { "Fans 100% on / off", "Free RAM", "Stage down (running game)", "Stage up (running game)" };
        readonly TextBox[] boxes = new TextBox[4];
        /// <summary>
        /// Stays null unless Save passes the duplicate check. It then holds the trimmed box texts
        /// in slot order.
        /// </summary>
        public string[] Result = null;
        readonly Label status;
        public HotkeyForm(string[] current)
        {
            // Only registers Load and Shown handlers here; they later make the dialog resizable
            // and place it on the target monitor.
            Ui.FitToScreen(this);
            Text = "VR hotkeys";
            Icon = IconFactory.LoadAppIcon(0);
            AutoScaleMode = AutoScaleMode.None;   // coordinates are DPI-scaled by hand
            float f = Ui.DpiScale(this);
            // Every coordinate is multiplied by f by hand. For example, at 144 DPI f is 1.5, so
            // the client area becomes 930 x 645.
            ClientSize = new Size((int)(620 * f), (int)(430 * f));
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent;
            BackColor = IconFactory.Background; ForeColor = IconFactory.TextColor;
            Font = new Font("Segoe UI", 12f);

            Label info = new Label { AutoSize = false, ForeColor = IconFactory.MutedText, Font = new Font("Segoe UI", 11f),
                Text = "These keys work everywhere, also inside a game with the headset on, and the app answers by voice.\r\nClick a box, then press the new combination. It must include Ctrl, Alt or Shift." };
            info.SetBounds((int)(20 * f), (int)(14 * f), (int)(580 * f), (int)(56 * f));
            Controls.Add(info);

            for (int i = 0; i < 4; i++)
            {
                Label l = new Label { Text = names[i], AutoSize = false, TextAlign = ContentAlignment.MiddleLeft };
                l.SetBounds((int)(20 * f), (int)((84 + i * 52) * f), (int)(250 * f), (int)(38 * f));
                TextBox b = new TextBox { ReadOnly = true, BackColor = IconFactory.Surface, ForeColor = IconFactory.TextColor,
                    Font = new Font("Segoe UI", 13f), BorderStyle = BorderStyle.FixedSingle,
                    ShortcutsEnabled = false, Cursor = Cursors.Hand };
                // A null array, a short array or an empty entry falls back to that slot's default,
                // so passing null shows all four defaults.
                b.Text = (current == null || i >= current.Length || string.IsNullOrEmpty(current[i])) ? Defaults[i] : current[i];
                b.SetBounds((int)(280 * f), (int)((86 + i * 52) * f), (int)(320 * f), (int)(34 * f));
                b.KeyDown += KeyGrab;
                // Marking every key as an input key lets keys such as Tab and the arrows reach
                // KeyGrab instead of moving focus.
                b.PreviewKeyDown += delegate(object bx, PreviewKeyDownEventArgs e) { e.IsInputKey = true; };
                boxes[i] = b;
                Controls.Add(l); Controls.Add(b);
            }

            status = new Label { AutoSize = false, ForeColor = IconFactory.Warning, Font = new Font("Segoe UI", 10.5f) };
            status.SetBounds((int)(20 * f), (int)(296 * f), (int)(580 * f), (int)(46 * f));
            Controls.Add(status);

            BigButton defaults = new BigButton("Defaults", "\u21ba") { Dock = DockStyle.None, FontPt = 11.5f };
            BigButton save = new BigButton("Save", "\u2713") { Dock = DockStyle.None, Primary = true, FontPt = 12f };
            BigButton cancel = new BigButton("Cancel", "") { Dock = DockStyle.None, FontPt = 12f };
            // Buttons sit 70 scaled units above the bottom edge. At f = 1 they span y 360 to 408
            // of the 430-high client area.
            int by = ClientSize.Height - (int)(70 * f), bh = (int)(48 * f);
            defaults.SetBounds((int)(20 * f), by, (int)(150 * f), bh);
            save.SetBounds(ClientSize.Width - (int)(360 * f), by, (int)(160 * f), bh);
            cancel.SetBounds(ClientSize.Width - (int)(184 * f), by, (int)(160 * f), bh);
            Controls.Add(defaults); Controls.Add(save); Controls.Add(cancel);
            // Resets each box to the default at its own index and clears any warning.
            defaults.Click += delegate { foreach (TextBox b in boxes) b.Text = Defaults[Array.IndexOf(boxes, b)]; status.Text = string.Empty; };
            cancel.Click += delegate { DialogResult = DialogResult.Cancel; Close(); };
            save.Click += delegate { save_Click(); };
        }

        void KeyGrab(object sender, KeyEventArgs e)
        {
            // The key is always swallowed, even when the combination is rejected, so the read-only
            // box never receives the raw keystroke.
            e.SuppressKeyPress = true; e.Handled = true;
            Keys k = e.KeyCode;
            // A lone modifier returns silently, so the user can keep holding it and then press the
            // main key.
            if (k == Keys.ControlKey || k == Keys.ShiftKey || k == Keys.Menu || k == Keys.LWin || k == Keys.RWin) return;
            if (!(e.Control || e.Alt || e.Shift)) { status.Text = "Hold Ctrl, Alt or Shift too - a single key would stop working in every other program."; return; }
            var parts = new List<string>();
            // Modifiers are always written in the order Ctrl, Alt, Shift, followed by the Keys
            // enum name. For example, Shift+Ctrl+5 becomes "Ctrl+Shift+D5". The Windows keys are
            // never recorded as modifiers.
            if (e.Control) parts.Add("Ctrl"); if (e.Alt) parts.Add("Alt"); if (e.Shift) parts.Add("Shift");
            parts.Add(k.ToString());
            ((TextBox)sender).Text = string.Join("+", parts.ToArray());
            status.Text = string.Empty;
        }

        void save_Click()
        {
            string[] values = boxes.Select(b => b.Text.Trim()).ToArray();
            // The comparison is case-insensitive on the trimmed text, so "ctrl+shift+f9" and
            // "Ctrl+Shift+F9" collapse to one value. Distinct then counts 3, which is below 4, and
            // the dialog stays open.
            if (values.Distinct(StringComparer.OrdinalIgnoreCase).Count() < 4) { status.Text = "Two actions have the same keys - give each its own."; return; }
            Result = values; DialogResult = DialogResult.OK; Close();
        }
    }

    /// <summary>Best-effort guess at which VR runtime is active.</summary>
    public static class VrSession
    {
        /// <summary>
        /// null means the path has not been looked up yet. An empty string means it was looked up
        /// and not found, and that result is cached too.
        /// </summary>
        static string steamLogs;
        static bool ProcessRunning(string name)
        {
            try
            {
                // Each returned Process is disposed. Any exception during the query counts as not
                // running.
                Process[] p = Process.GetProcessesByName(name);
                bool any = p.Length > 0;
                foreach (Process x in p) x.Dispose();
                return any;
            }
            catch { return false; }
        }
        static string SteamLogsDir()
        {
            if (steamLogs != null) return steamLogs;
            // Set to empty before the lookup, so a missing key or an exception is remembered and
            // never retried.
            steamLogs = string.Empty;
            try
            {
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam"))
                {
                    string p = k == null ? null : k.GetValue("SteamPath") as string;
                    // The registry value may use forward slashes; they are converted before the
                    // logs folder name is appended.
                    if (!string.IsNullOrEmpty(p)) steamLogs = Path.Combine(p.Replace('/', '\\'), "logs");
                }
            }
            catch { }
            return steamLogs;
        }
        // SteamVR counts as live when one of its logs was written within the last two minutes; without a logs folder it is assumed live.
        static bool SteamVrLooksLive()
        {
            string dir = SteamLogsDir();
            // Without a usable logs folder the function answers true, so the process checks in
            // Detect decide alone. Errors while reading files also count as live.
            if (dir.Length == 0 || !Directory.Exists(dir)) return true;
            try
            {
                foreach (string name in new string[] { "vrcompositor.txt", "vrserver.txt", "vrclient_vrcompositor.txt" })
                {
                    FileInfo f = new FileInfo(Path.Combine(dir, name));
                    // Uses local time on both sides. For example, a log written 90 seconds ago
                    // counts as live; one written 130 seconds ago does not.
                    if (f.Exists && (DateTime.Now - f.LastWriteTime).TotalSeconds < 120) return true;
                }
            }
            catch { return true; }
            return false;
        }
        /// <summary>
        /// Answers true only when the summed video-encode utilisation of the streamer's processes
        /// exceeds 1% over a 250 ms sample.
        /// </summary>
        static bool WindowsStreamerEncodingNow()
        {
            var counters = new List<PerformanceCounter>();
            try
            {
                Process[] hosts = Process.GetProcessesByName("VirtualDesktop.Streamer");
                if (hosts.Length == 0) return false;                 // streamer not running
                // GPU Engine instance names begin with "pid_<id>_". The trailing underscore stops
                // pid 12 from matching an instance of pid 123.
                List<string> prefixes = hosts.Select(p => "pid_" + p.Id + "_").ToList();
                foreach (Process p in hosts) p.Dispose();
                // When the counter category does not exist, the function answers true rather than
                // false.
                if (!PerformanceCounterCategory.Exists("GPU Engine")) return true;   // cannot tell, play it safe
                PerformanceCounterCategory cat = new PerformanceCounterCategory("GPU Engine");
                List<string> enc = cat.GetInstanceNames().Where(n => n.IndexOf("engtype_VideoEncode", StringComparison.OrdinalIgnoreCase) >= 0
                                                                  && prefixes.Any(p => n.StartsWith(p))).ToList();
                if (enc.Count == 0) return false;
                foreach (string n in enc) counters.Add(new PerformanceCounter("GPU Engine", "Utilization Percentage", n, true));
                // The first NextValue on a rate counter only sets a baseline. The second read, 250
                // ms later, gives the utilisation over that interval. For example, engine readings
                // of 0.6 and 0.7 sum to 1.3, which is over 1, so the answer is true.
                foreach (PerformanceCounter c in counters) c.NextValue();
                Thread.Sleep(250);
                float sum = 0f;
                foreach (PerformanceCounter c in counters) sum += c.NextValue();
                return sum > 1f;
            }
            catch { return false; }
            finally { foreach (PerformanceCounter c in counters) { try { c.Dispose(); } catch { } } }
        }

        /// <summary>Printable runtime name, or empty when none is detected.</summary>
        public static string Detect()
        {
            // Checks run in a fixed order and the first match wins, so when several runtimes run
            // at once the earlier one is reported. The second check needs both processes plus a
            // recent log.
            if (ProcessRunning("OculusDash")) return "Meta Quest Link";
            if (ProcessRunning("vrcompositor") && ProcessRunning("vrserver") && SteamVrLooksLive()) return "SteamVR";
            if (ProcessRunning("VarjoCompositor")) return "Varjo";
            if (ProcessRunning("MixedRealityPortal")) return "Windows Mixed Reality";
            // Only the streamer's own video encoder being busy counts as an actual stream.
            if (WindowsStreamerEncodingNow()) return "Virtual Desktop";
            return string.Empty;
        }
    }

    internal static class Ui
    {
        /// <summary>
        /// d is the corner diameter, clamped to the shorter side. For example, radius 14 on a
        /// 20-high rect gives d = 20, so the ends become semicircles. Below 1 a plain rectangle is
        /// returned. The caller owns and disposes the path.
        /// </summary>
        public static GraphicsPath RoundedRect(RectangleF rect, float radius)
        {
            GraphicsPath p = new GraphicsPath();
            float d = Math.Min(radius * 2f, Math.Min(rect.Width, rect.Height));
            if (d < 1f) { p.AddRectangle(rect); return p; }
            p.AddArc(rect.X, rect.Y, d, d, 180f, 90f);
            p.AddArc(rect.Right - d, rect.Y, d, d, 270f, 90f);
            p.AddArc(rect.Right - d, rect.Bottom - d, d, d, 0f, 90f);
            p.AddArc(rect.X, rect.Bottom - d, d, d, 90f, 90f);
            p.CloseFigure();
            return p;
        }

        public static void FitToScreen(Form f)
        {
            FitToScreen(f, false);
        }

        /// <summary>Keeps a form on the work area of the monitor it appears on (its owner's monitor, or the one under the cursor). maximize=true additionally maximises it.</summary>
        public static void FitToScreen(Form f, bool maximize)
        {
            double opacityWas = 1;
            f.Load += delegate
            {
                // Make fixed dialogs resizable while keeping their client size, and hide the form until it has been placed.
                try { f.MaximizeBox = true; f.AutoScroll = true;
                      // Only fixed border styles are converted. ClientSize is saved and restored
                      // because a sizable frame is thicker and would otherwise shrink the client
                      // area.
                      if (f.FormBorderStyle == FormBorderStyle.FixedDialog || f.FormBorderStyle == FormBorderStyle.FixedSingle)
                      { var s = f.ClientSize; f.FormBorderStyle = FormBorderStyle.Sizable; f.ClientSize = s; }
                      // opacityWas is shared by the Load and Shown closures. The form stays
                      // invisible until Shown has placed it; the restore runs in its own try, so a
                      // failed Place still makes the form visible.
                      opacityWas = f.Opacity; f.Opacity = 0; } catch { }
            };
            f.Shown += delegate { try { Place(f, maximize); } catch { } try { f.Opacity = opacityWas; } catch { } };
        }

        public static Rectangle TargetWorkArea(Form f)
        {
            Form o = f.Owner;
            // An owner that is hidden or minimised is ignored, and the monitor under the cursor is
            // used instead.
            if (o != null && (!o.Visible || o.WindowState == FormWindowState.Minimized)) o = null;
            return (o == null ? Screen.FromPoint(Cursor.Position)
                              : Screen.FromControl(o)).WorkingArea;
        }

        public static void Place(Form f, bool maximize)
        {
            Rectangle wa = TargetWorkArea(f);
            // The minimum size never exceeds the current size, 480 x 320, or the work area. For
            // example, a 620 x 430 form gets a 480 x 320 minimum, while a 400-wide form gets a
            // 400-wide minimum.
            f.MinimumSize = new Size(Math.Min(f.Width, Math.Min(480, wa.Width)), Math.Min(f.Height, Math.Min(320, wa.Height)));

            if (maximize || f.Width > wa.Width || f.Height > wa.Height)
            {
                int w = Math.Min(f.Width, wa.Width), h = Math.Min(f.Height, wa.Height);
                f.StartPosition = FormStartPosition.Manual;
                // Before maximising, the normal bounds are set to a clamped, centred rectangle, so
                // restoring the window gives a size that fits the work area. With maximize, the
                // normal bounds are the whole work area.
                f.Bounds = maximize ? wa : new Rectangle(wa.X + (wa.Width - w) / 2, wa.Y + (wa.Height - h) / 2, w, h);
                f.WindowState = FormWindowState.Maximized;
                if (maximize) CenterControls(f);
            }
            else
            {
                f.StartPosition = FormStartPosition.Manual;
                // Centres the form on the work area. For example, with a work area at X 1920 that
                // is 1920 wide and a form 660 wide, x = 1920 + 630 = 2550.
                f.Location = new Point(wa.X + (wa.Width - f.Width) / 2, wa.Y + (wa.Height - f.Height) / 2);
            }
        }

        // Centres controls placed with explicit coordinates; does nothing when any control is docked.
        static void CenterControls(Form f)
        {
            // Finds the bounding box of all child controls, then shifts every control so the box
            // sits centred. It never shifts left or up. For example, with a client 1600 wide, l =
            // 20 and r = 600, dx = (1600 - 580) / 2 - 20 = 490.
            int l = int.MaxValue, t = int.MaxValue, r = 0, b = 0;
            foreach (Control c in f.Controls) { if (c.Dock != DockStyle.None) return; l = Math.Min(l, c.Left); t = Math.Min(t, c.Top); r = Math.Max(r, c.Right); b = Math.Max(b, c.Bottom); }
            // A form with no child controls leaves l at int.MaxValue and returns here.
            if (l == int.MaxValue) return;
            int dx = Math.Max(0, (f.ClientSize.Width - (r - l)) / 2 - l), dy = Math.Max(0, (f.ClientSize.Height - (b - t)) / 2 - t);
            if (dx == 0 && dy == 0) return;
            f.SuspendLayout();
            foreach (Control c in f.Controls) c.Location = new Point(c.Left + dx, c.Top + dy);
            f.ResumeLayout();
        }

        public static float DpiScale(Control c)
        {
            // 96 DPI gives 1.0 and 120 DPI gives 1.25. If a Graphics cannot be created, the scale
            // falls back to 1.
            try { using (Graphics g = c.CreateGraphics()) { return g.DpiX / 96f; } }
            catch { return 1f; }
        }

        public static void HighQuality(Graphics g)
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
            g.PixelOffsetMode = PixelOffsetMode.HighQuality;
        }

        // centered in a rect, never wrapping
        public static void DrawCentered(Graphics g, string text, Font font, Color color, RectangleF rect)
        {
            using (SolidBrush b = new SolidBrush(color))
            using (StringFormat s = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center, Trimming = StringTrimming.EllipsisCharacter, FormatFlags = StringFormatFlags.NoWrap })
                g.DrawString(text, font, b, rect, s);
        }

        /// <summary>
        /// Shared mutable colours used by Tile and Gauge. A change affects only later paints.
        /// </summary>
        public static Color TileBack = Color.FromArgb(42, 46, 55);
        public static Color InputBack = Color.FromArgb(58, 63, 75);
        public static Color TrackBack = Color.FromArgb(21, 23, 27);
        public static Color Accent = Color.FromArgb(255, 205, 60);
    }

    public class RoundPanel : Panel
    {
        /// <summary>
        /// Public fields: changing them does not trigger a repaint on its own.
        /// </summary>
        public Color Fill = IconFactory.Surface;
        public float Radius = 14f;

        public RoundPanel()
        {
            // The whole surface is painted in OnPaint. BackColor shows only in the corners outside
            // the rounded fill.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = IconFactory.Background;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Ui.HighQuality(e.Graphics);
            float f = Ui.DpiScale(this);
            // Width - 1 and Height - 1 keep the anti-aliased edge inside the control, and the
            // corner radius follows DPI.
            using (var path = Ui.RoundedRect(new RectangleF(0, 0, Width - 1, Height - 1), Radius * f))
            using (var b = new SolidBrush(Fill))
                e.Graphics.FillPath(b, path);
        }
    }

    /// <summary>Semicircular gauge with a large value in the middle.</summary>
    public class Gauge : Control
    {
        /// <summary>
        /// Writing these fields directly does not repaint; Set does.
        /// </summary>
        public double Value = 0, Max = 100;
        public string ValueText = "-", Caption = string.Empty;
        public Color Color = IconFactory.Good;
        public float MaxDiameter = 132f;

        public Gauge()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = IconFactory.Surface; ForeColor = IconFactory.TextColor;
        }

        public void Set(double v, double max, string text, Color c)
        {
            // Returns early when nothing changed, so a periodic refresh with the same values
            // triggers no repaint.
            if (v == Value && max == Max && text == ValueText && c == Color) return;
            Value = v; Max = max; ValueText = text; Color = c;
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Ui.HighQuality(g);
            float f = Ui.DpiScale(this), pad = 22 * f;
            // The diameter is limited by the width minus a margin, the height minus the caption
            // band, and the scaled MaxDiameter. For example, at f = 1 a 200 x 180 control gives
            // min(192, 158, 132) = 132, and the ring is 11.2 thick.
            float d = Math.Min(Math.Min(Width - 8 * f, Height - pad), MaxDiameter * f);
            if (d < 20) return;
            float t = Math.Max(6, d * 0.085f);          // ring thickness
            float top = Math.Max(2 * f, (Height - pad - d) / 2f);
            // Inset by half the pen width, because the stroke is centred on the arc and would
            // otherwise spill past the d square.
            RectangleF rect = new RectangleF((Width - d) / 2 + t / 2, top + t / 2, d - t, d - t);
            using (Pen track = new Pen(Ui.TrackBack, t) { StartCap = LineCap.Round, EndCap = LineCap.Round })
                g.DrawArc(track, rect, 135, 270);
            // The fraction is clamped to 0 to 1, and a Max of 0 or below gives 0. Under 0.5% no
            // value arc is drawn. For example, Value 45 with Max 90 sweeps 135°.
            double frac = Max > 0 ? Math.Max(0, Math.Min(1, Value / Max)) : 0;
            if (frac > 0.005)
                using (Pen arcp = new Pen(Color, t) { StartCap = LineCap.Round, EndCap = LineCap.Round })
                    g.DrawArc(arcp, rect, 135, (float)(270 * frac));
            // d already includes the DPI factor and point sizes scale with DPI on their own, so d
            // is divided by f. For example, d = 132 at f = 1 gives 22.4 pt, and text longer than
            // five characters is shrunk by a further 15%.
            float fontPt = Math.Max(10, d * 0.17f / f);
            if (ValueText.Length > 5) fontPt *= 0.85f;
            using (Font vf = new Font("Segoe UI Semibold", fontPt))
                Ui.DrawCentered(g, ValueText, vf, IconFactory.TextColor, new RectangleF(0, rect.Y, Width, rect.Height));
            using (Font cf = new Font("Segoe UI", 10f))
                Ui.DrawCentered(g, Caption, cf, IconFactory.MutedText, new RectangleF(0, rect.Y + rect.Height * 0.84f, Width, pad));
        }
    }

    public class Tile : Control
    {
        public string Caption = string.Empty, Value = "-";
        public Color ValueColor = IconFactory.TextColor;

        public Tile()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = IconFactory.Surface;
        }

        public void Set(string v, Color c)
        {
            if (v == Value && c == ValueColor) return;
            Value = v; ValueColor = c;
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Ui.HighQuality(g);
            float f = Ui.DpiScale(this);
            using (var path = Ui.RoundedRect(new RectangleF(0, 0, Width - 1, Height - 1), 10 * f))
            using (var b = new SolidBrush(Ui.TileBack)) g.FillPath(b, path);
            using (Font cf = new Font("Segoe UI", 9.5f))
            using (var b = new SolidBrush(IconFactory.MutedText))
                g.DrawString(Caption, cf, b, 10 * f, 6 * f);
            // Steps down from 14 pt by 0.5 until the value fits or 9.5 pt is reached. At 9.5 pt,
            // ellipsis trimming handles any remaining overflow.
            float pt = 14f; // shrink to fit the tile width so a long value never overflows the box
            float maxW = Width - 14 * f;
            while (pt > 9.5f)
            {
                using (Font probe = new Font("Segoe UI Semibold", pt))
                    if (g.MeasureString(Value, probe).Width <= maxW) break;
                pt -= 0.5f;
            }
            using (Font vf = new Font("Segoe UI Semibold", pt))
            using (var b = new SolidBrush(ValueColor))
            using (var sf = new StringFormat { Trimming = StringTrimming.EllipsisCharacter, FormatFlags = StringFormatFlags.NoWrap })
                g.DrawString(Value, vf, b, new RectangleF(9 * f, 24 * f + (14f - pt) * 0.6f * f, maxW, Height - 24 * f), sf);
        }
    }
}
