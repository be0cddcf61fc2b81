using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace BeastTuner
{
    // Generates the live-reading icons used for the title bar and the tray, plus the
    // shared colour palette and button style of the dark UI.
    internal static class IconFactory
    {
        [DllImport("user32.dll")]
        private static extern bool DestroyIcon(IntPtr hIcon);

        // Dark rounded tile with an accent border and two readings stacked on top of
        // each other: the top one in TopRowColor, the bottom one in BottomRowColor.
        public static Icon DrawDualValueIcon(int size, int topValue, int bottomValue, Color accent)
        {
            using (Bitmap bitmap = new Bitmap(size, size))
            {
                using (Graphics g = Graphics.FromImage(bitmap))
                {
                    g.SmoothingMode = SmoothingMode.AntiAlias;
                    g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
                    g.Clear(Color.Transparent);
                    // The corner radius grows with the tile (4 at size 32) and is never below 2
                    // pixels.
                    int r = Math.Max(2, size / 8);
                    // width and height are size - 1 so the path, and the border stroked along it,
                    // stay inside the bitmap.
                    using (GraphicsPath path = RoundedRect(0, 0, size - 1, size - 1, r))
                    {
                        using (SolidBrush fill = new SolidBrush(Color.FromArgb(240, 16, 18, 22)))
                            g.FillPath(fill, path);
                        using (Pen border = new Pen(accent, Math.Max(1f, size / 24f)))
                            g.DrawPath(border, path);
                    }

                    // Two rows inside the border, separated by a small gap at the middle.
                    float borderWidth = Math.Max(1f, size / 24f);
                    float half = size / 2f;
                    float gap = Math.Max(0.5f, size / 32f);
                    // The text inset is the border width plus a margin, so the digits never cover
                    // the accent border.
                    float inset = borderWidth + Math.Max(0.75f, size / 28f);
                    // Each row gets the half of the tile on its side of the centre line, minus the
                    // inset at the outer edge and the gap at the middle; for size 32 the gap is 1
                    // and each row is about 12.6 pixels tall.
                    DrawValue(g, topValue, TopRowColor, new RectangleF(inset, inset, size - 2f * inset, half - inset - gap), size);
                    DrawValue(g, bottomValue, BottomRowColor, new RectangleF(inset, half + gap, size - 2f * inset, half - inset - gap), size);
                }

                // GetHicon creates an unmanaged icon handle that Icon.FromHandle does not own, so
                // the icon is cloned into one that owns its own copy and the handle is destroyed
                // in the finally block; returning the FromHandle icon directly would leave it
                // pointing at a destroyed handle.
                IntPtr hIcon = bitmap.GetHicon();
                try
                {
                    using (Icon icon = Icon.FromHandle(hIcon))
                    {
                        return (Icon)icon.Clone();
                    }
                }
                finally
                {
                    try
                    {
                        // A failure while releasing the handle is swallowed so it cannot replace
                        // the icon being returned or an exception already in flight.
                        DestroyIcon(hIcon);
                    }
                    catch
                    {
                    }
                }
            }
        }

        // Dark rounded tile with a single reading. A non-empty barColor draws a status
        // bar along the bottom edge and shrinks the text area above it.
        public static Icon DrawValueIcon(int size, int value, Color textColor, Color barColor)
        {
            using (Bitmap bitmap = new Bitmap(size, size))
            {
                using (Graphics g = Graphics.FromImage(bitmap))
                {
                    g.SmoothingMode = SmoothingMode.AntiAlias;
                    g.Clear(Color.Transparent);
                    int r = Math.Max(2, size / 8);
                    using (GraphicsPath path = RoundedRect(0, 0, size - 1, size - 1, r))
                    {
                        using (SolidBrush fill = new SolidBrush(Color.FromArgb(245, 12, 14, 18)))
                            g.FillPath(fill, path);
                    }

                    float barHeight = 0f;
                    if (barColor != Color.Empty)
                    {
                        barHeight = Math.Max(1f, size / 12f);
                        // The bar is filled without antialiasing so its edges stay crisp at small
                        // sizes; smoothing is turned back on for the text that follows.
                        g.SmoothingMode = SmoothingMode.None;
                        using (SolidBrush bar = new SolidBrush(barColor))
                            g.FillRectangle(bar, r / 2f, size - barHeight, size - r, barHeight);
                        g.SmoothingMode = SmoothingMode.AntiAlias;
                    }

                    float pad = Math.Max(0.5f, size / 32f);
                    // The gap above the bar is only reserved when a bar is drawn.
                    float barGap = barHeight > 0f ? Math.Max(0.5f, size / 32f) : 0f;
                    // A single reading may stretch up to 2.4 times taller than wide, more than the
                    // 1.7 allowed for each row of the two-row icon.
                    DrawValue(g, value, textColor, new RectangleF(pad, pad, size - 2f * pad, size - 2f * pad - barHeight - barGap), size, 2.4f);
                }

                IntPtr hIcon = bitmap.GetHicon();
                try
                {
                    using (Icon icon = Icon.FromHandle(hIcon))
                    {
                        return (Icon)icon.Clone();
                    }
                }
                finally
                {
                    try
                    {
                        DestroyIcon(hIcon);
                    }
                    catch
                    {
                    }
                }
            }
        }

        private static void DrawValue(Graphics g, int value, Color color, RectangleF box, int size)
        {
            DrawValue(g, value, color, box, size, 1.7f);
        }

        // Bold number filling the given box. Negative values show "--", values above 999
        // are capped at "999". maxStretch limits how much taller than wide the glyphs may
        // be scaled; falls back to the generic sans-serif family if "Segoe UI" is missing.
        private static void DrawValue(Graphics g, int value, Color color, RectangleF box, int size, float maxStretch)
        {
            // Readings above 999 are capped so the text never needs more than three digits.
            string text = value >= 0 ? (value <= 999 ? value.ToString() : "999") : "--";
            using (GraphicsPath path = new GraphicsPath())
            {
                FontFamily segoe;
                try
                {
                    segoe = new FontFamily("Segoe UI");
                }
                catch
                {
                    segoe = FontFamily.GenericSansSerif;
                }
                // The text is laid out at a large em size of 100 and scaled down afterwards, so
                // its measured bounds hold the exact glyph outline, not the font's line box. The
                // family and the format (a new one each time) are released once the outline is made.
                using (segoe)
                using (StringFormat format = StringFormat.GenericDefault)
                    path.AddString(
                        text,
                        segoe,
                        (int)FontStyle.Bold,
                        100f,
                        new PointF(0, 0),
                        format);
                RectangleF bounds = path.GetBounds();
                // A zero-sized outline would divide by zero in the scale factors, so nothing is
                // drawn.
                if (bounds.Width <= 0 || bounds.Height <= 0) return;

                float scaleX = box.Width / bounds.Width;
                float scaleY = box.Height / bounds.Height;
                // Caps vertical stretch relative to width: with maxStretch 1.7 and scaleX 0.2,
                // scaleY can be at most 0.34, so a narrow "1" is not drawn as a tall sliver.
                if (scaleY > scaleX * maxStretch) scaleY = scaleX * maxStretch;
                // Also stops glyphs from getting more than 10% wider than tall, so short numbers
                // in a wide box are not flattened.
                if (scaleX > scaleY * 1.1f) scaleX = scaleY * 1.1f;
                if (value < 0)
                {
                    // the dashes stay narrow and keep their proportions
                    scaleX = Math.Min(scaleX, box.Width * 0.6f / bounds.Width);
                    scaleY = scaleX;
                }

                using (Matrix m = new Matrix())
                {
                    // The transforms apply in reverse order: the path is first moved so its bounds
                    // start at the origin, then scaled, then centred in the box. The spare width
                    // and height are split evenly on both sides.
                    m.Translate(box.X + (box.Width - bounds.Width * scaleX) / 2f, box.Y + (box.Height - bounds.Height * scaleY) / 2f);
                    m.Scale(scaleX, scaleY);
                    m.Translate(-bounds.X, -bounds.Y);
                    path.Transform(m);
                }
                using (SolidBrush brush = new SolidBrush(color))
                {
                    g.FillPath(brush, path);
                }
            }
        }

        private static GraphicsPath RoundedRect(float x, float y, float width, float height, float radius)
        {
            GraphicsPath path = new GraphicsPath();
            // AddArc takes a bounding square, so each corner arc needs a square of twice the
            // radius.
            float d = radius * 2f;
            path.AddArc(x, y, d, d, 180f, 90f);
            path.AddArc(x + width - d, y, d, d, 270f, 90f);
            path.AddArc(x + width - d, y + height - d, d, d, 0f, 90f);
            path.AddArc(x, y + height - d, d, d, 90f, 90f);
            path.CloseFigure();
            return path;
        }

        public static int ToDisplayTemperature(double celsius, bool fahrenheit)
        {
            // Rounding happens after conversion: 36.6 °C gives 37, and in Fahrenheit 97.88 gives
            // 98.
            return (int)Math.Round(fahrenheit ? celsius * 9d / 5d + 32d : celsius);
        }

        public static string FormatTemperature(double celsius, bool fahrenheit)
        {
            return ToDisplayTemperature(celsius, fahrenheit) + (fahrenheit ? " °F" : " °C");
        }

        // The embedded application icon; a drawn badge if the resource can't be loaded.
        public static Icon LoadAppIcon(int size)
        {
            try
            {
                using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("BeastTuner.speedo.ico"))
                {
                    // A missing resource yields a null stream and falls through to the drawn icon,
                    // the same as a load failure.
                    if (stream != null)
                        return size > 0 ? new Icon(stream, new Size(size, size)) : new Icon(stream);
                }
            }
            catch
            {
            }
            return CreateFallbackIcon(Accent);
        }

        public static Icon CreateFallbackIcon(Color accent)
        {
            Bitmap bitmap = new Bitmap(32, 32);
            using (Graphics g = Graphics.FromImage(bitmap))
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.Clear(Color.Transparent);
                using (SolidBrush fill = new SolidBrush(Color.FromArgb(24, 26, 31)))
                    g.FillEllipse(fill, 1, 1, 30, 30);
                using (Pen ring = new Pen(accent, 3f))
                    g.DrawEllipse(ring, 2, 2, 27, 27);
                using (Font font = new Font("Segoe UI", 14f, FontStyle.Bold, GraphicsUnit.Pixel))
                using (SolidBrush brush = new SolidBrush(accent))
                {
                    string letter = "TellaVan™".Substring(0, 1);
                    SizeF measured = g.MeasureString(letter, font);
                    g.DrawString(letter, font, brush, (32f - measured.Width) / 2f + 1f, (32f - measured.Height) / 2f);
                }
            }
            // As for the reading icons, the icon is cloned into one that owns its copy, and the
            // GetHicon handle and the bitmap are released here.
            IntPtr hIcon = bitmap.GetHicon();
            try { using (Icon icon = Icon.FromHandle(hIcon)) return (Icon)icon.Clone(); }
            finally { try { DestroyIcon(hIcon); } catch { } bitmap.Dispose(); }
        }

        public static Button CreateButton(string text)
        {
            Button button = new Button();
            button.Text = text;
            button.AutoSize = true;
            button.FlatStyle = FlatStyle.Flat;
            button.BackColor = Surface;
            button.ForeColor = TextColor;
            button.FlatAppearance.BorderColor = Color.FromArgb(70, 75, 88);
            button.Padding = new Padding(6, 2, 6, 2);
            button.Margin = new Padding(4);
            return button;
        }

        // For forms built from plain WinForms controls: once the form has loaded, buttons still
        // in the standard style get the CreateButton look, and lists and text boxes still on the
        // Windows background get the dark surface. Colours the form set itself are kept.
        public static void ApplyDarkStyle(Form form)
        {
            form.Load += delegate { ApplyDarkStyle(form.Controls); };
        }

        private static void ApplyDarkStyle(Control.ControlCollection controls)
        {
            foreach (Control c in controls)
            {
                Button button = c as Button;
                if (button != null && button.FlatStyle == FlatStyle.Standard)
                {
                    button.FlatStyle = FlatStyle.Flat;
                    button.BackColor = Surface;
                    button.ForeColor = TextColor;
                    button.FlatAppearance.BorderColor = Color.FromArgb(70, 75, 88);
                }
                else if ((c is TextBoxBase || c is ListView || c is ListBox || c is ComboBox) && c.BackColor == SystemColors.Window)
                {
                    c.BackColor = Surface;
                    c.ForeColor = TextColor;
                }
                ApplyDarkStyle(c.Controls);
            }
        }

        public static Color Background = Color.FromArgb(24, 26, 31);
        public static Color Surface = Color.FromArgb(34, 37, 44);
        public static Color TextColor = Color.FromArgb(225, 228, 235);
        public static Color MutedText = Color.FromArgb(140, 146, 160);
        public static Color Accent = Color.FromArgb(0, 190, 255);
        public static Color Warning = Color.FromArgb(255, 170, 40);
        public static Color Danger = Color.FromArgb(255, 80, 80);
        public static Color Good = Color.FromArgb(90, 220, 120);
        public static Color TopRowColor = Color.FromArgb(70, 230, 110);
        public static Color BottomRowColor = Color.FromArgb(70, 160, 255);
    }
}
