/*
 * Custom-painted dark-theme WinForms controls and layout panels, plus a plain WinTweak record that
 * names a registry value. The painted controls turn on user paint with double buffering, clear to
 * the parent's back color, and multiply every design-pixel size by the scale factor s. The panels
 * VStack, GaugeCard and ButtonGrid place their children with SetBounds in OnLayout. They first set
 * each child's Dock to None so those bounds hold. VStack can also shrink its rows to fit the
 * height it has and scrolls whatever still overflows.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using Microsoft.Win32;

namespace BeastTuner {
/// <summary>
/// Button painted as a rounded tile. Its fill comes from Primary/Selected ("lit"), Enabled, and the
/// hover and pressed state. It can draw a glyph before the text, shrinks the font when the text is
/// too wide, and can show a small Badge in the top-left corner.
/// </summary>
public class BigButton : System.Windows.Forms.Button, IButtonControl {
    public bool Primary;
    public bool Selected;
    public Color? FillColor;
    public bool LeftAlign;
    public bool Outline;
    /// <summary>
    /// Set by the mouse overrides and read only by OnPaint; every change calls Invalidate so the
    /// new state is drawn.
    /// </summary>
    bool hover;
    bool down;
    public string Glyph = string.Empty;
    public float FontPt = 12f;
    public string Badge = string.Empty;

    public BigButton(string text, string glyph = "") {
        Text = text;
        Glyph = glyph ?? string.Empty;
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                 ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        // Turning Selectable off keeps the button from taking focus, which is why the explicit
        // IButtonControl.PerformClick below is needed.
        SetStyle(ControlStyles.Selectable, false);
        FlatStyle = FlatStyle.Flat;
        FlatAppearance.BorderSize = 0;
        BackColor = IconFactory.Surface;
        ForeColor = IconFactory.TextColor;
        Cursor = Cursors.Hand;
        Margin = new Padding(4);
        Dock = DockStyle.Fill;
    }

    // Enter / Esc on a form whose AcceptButton / CancelButton is this button: Button.PerformClick
    // does nothing for a control that can't be selected, so the click is raised here.
    void IButtonControl.PerformClick() { if (Enabled && Visible) OnClick(EventArgs.Empty); }

    protected override void OnMouseEnter(EventArgs e) {
        hover = true;
        Invalidate();
        base.OnMouseEnter(e);
    }
    protected override void OnMouseLeave(EventArgs e) {
        hover = false;
        // Clearing down here means a press that is dragged off the button is not still drawn as
        // pressed when the pointer comes back.
        down = false;
        Invalidate();
        base.OnMouseLeave(e);
    }
    protected override void OnMouseDown(MouseEventArgs e) {
        down = true;
        Invalidate();
        base.OnMouseDown(e);
    }
    protected override void OnMouseUp(MouseEventArgs e) {
        down = false;
        Invalidate();
        base.OnMouseUp(e);
    }

    protected override void OnPaint(PaintEventArgs e) {
        Graphics g = e.Graphics;
        Ui.HighQuality(g);
        // Clearing to the parent's color fills the corners outside the rounded path so they blend
        // with the surface behind the button.
        g.Clear(Parent == null ? BackColor : Parent.BackColor);
        float s = Ui.DpiScale(this);
        bool lit = Primary || Selected;

        // Disabled wins over pressed, and pressed wins over hover. Lit buttons darken 10% when
        // pressed and lighten 25% on hover, while unlit ones switch to fixed grays. FillColor
        // replaces the accent only for lit buttons.
        Color fill = lit ? FillColor ?? IconFactory.Accent : Ui.TileBack;
        if (!Enabled) fill = Color.FromArgb(34, 37, 44);
        else if (down) fill = lit ? ControlPaint.Dark(fill, 0.10f) : Color.FromArgb(34, 37, 44);
        else if (hover) fill = lit ? ControlPaint.Light(fill, 0.25f) : Color.FromArgb(54, 59, 70);

        // Lit with the default accent fill gives near-black text, lit with a custom FillColor
        // gives white, unlit gives TextColor, and disabled gives MutedText; an enabled unlit
        // Outline button later switches to the accent.
        Color text = Enabled
            ? lit ? FillColor == null ? Color.FromArgb(4, 18, 26) : Color.White : IconFactory.TextColor
            : IconFactory.MutedText;
        // The half-pixel inset and the 1.5 shrink keep the antialiased edge of the path inside the
        // control.
        RectangleF r = new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f);
        using (GraphicsPath path = Ui.RoundedRect(r, 10 * s))
        {
            using (SolidBrush b = new SolidBrush(fill))
                g.FillPath(b, path);
            // Only unlit buttons get a border: a 2*s accent pen for enabled Outline buttons,
            // otherwise a thin InputBack line.
            if (!lit)
                using (Pen p = Outline && Enabled ? new Pen(IconFactory.Accent, 2f * s) : new Pen(Ui.InputBack))
                    g.DrawPath(p, path);
        }
        if (Outline && !lit && Enabled) text = IconFactory.Accent;

        float scale = FontPt;
        using (Font fBody = new Font(Primary || Selected ? "Segoe UI Semibold" : "Segoe UI",
                   FontPt))
        {
            // The width estimate measures glyph, two spaces and text together in the body font,
            // and the result only decides the draw size.
            float need = g.MeasureString(Glyph.Length > 0
                ? Glyph + "  " + Text : Text, fBody).Width;
            float maxW = Width - 20 * s;
            // The font shrinks in proportion to the overflow but never below 75% of FontPt.
            // Example: FontPt 12, need 200, maxW 150 gives 9pt; need 400 would give 4.5, which is
            // clamped to 9, and the ellipsis trimming then cuts what still does not fit.
            if (need > maxW && need > 0) scale = Math.Max(FontPt * 0.75f, FontPt * maxW / need);
        }

        using (Font f = new Font(Primary || Selected ? "Segoe UI Semibold" : "Segoe UI",
                   scale))
        using (Font glyphF = new Font("Segoe UI Symbol", scale))
        using (SolidBrush tb = new SolidBrush(text))
        using (StringFormat sf = new StringFormat
                   { LineAlignment = StringAlignment.Center, Trimming = StringTrimming.EllipsisCharacter, FormatFlags = StringFormatFlags.NoWrap })
        {
            float gw = Glyph.Length > 0 ? g.MeasureString(Glyph, glyphF).Width : 0;
            float gap = Glyph.Length > 0 ? 4 * s : 0;
            float tw = g.MeasureString(Text, f).Width;
            // Centered mode places the glyph, gap and text as one block; the clamp keeps a block
            // wider than the button at least 4*s from the left edge.
            float x = LeftAlign ? r.X + 12 * s : r.X + (r.Width - (gw + gap + tw)) / 2;
            if (x < r.X + 4 * s) x = r.X + 4 * s;
            // With a badge present, the text moves down 5*s so it clears the badge in the top-left
            // corner.
            float inset = Badge.Length > 0 ? 5 * s : 0;
            if (gw > 0) g.DrawString(Glyph, glyphF, tb, new RectangleF(x, r.Y + inset, gw + 2, r.Height), sf);
            // The text rectangle ends 4*s before the right edge, and its width never drops below
            // 1.
            g.DrawString(Text, f, tb, new RectangleF(x + gw + gap, r.Y + inset,
                Math.Max(1, r.Right - (x + gw + gap) - 4 * s), r.Height), sf);
        }

        if (Badge.Length > 0)
        {
            using (Font bf = new Font("Segoe UI Semibold", 6, FontStyle.Regular))
            {
                SizeF bs = g.MeasureString(Badge, bf);
                RectangleF br = new RectangleF(r.X + 5 * s, r.Y + 2 * s, bs.Width + 2 * s, bs.Height - 1 * s);
                // The badge colors invert with lit: a dark chip on a lit fill, an accent chip on
                // an unlit one.
                Color bg = lit ? Color.FromArgb(4, 18, 26) : Ui.Accent;
                Color bt = lit ? IconFactory.Accent : Color.FromArgb(30, 24, 4);
                using (GraphicsPath bp = Ui.RoundedRect(br, 4 * s))
                using (SolidBrush bb = new SolidBrush(bg))
                    g.FillPath(bb, bp);
                using (SolidBrush btb = new SolidBrush(bt))
                    g.DrawString(Badge, bf, btb, br.X + 1 * s, br.Y - 0.5f * s);
            }
        }

        // The dotted translucent ring is drawn only when the control has focus and Windows says
        // keyboard cues should show.
        if (Focused && ShowFocusCues)
            using (Pen fp = new Pen(Color.FromArgb(120, 255, 255, 255)) { DashStyle = DashStyle.Dot })
            using (GraphicsPath fpth = Ui.RoundedRect(new RectangleF(3 * s, 3 * s, Width - 6 * s - 1, Height - 6 * s - 1), 8 * s))
                g.DrawPath(fp, fpth);
    }
}
/// <summary>
/// CheckBox painted as a pill track on the left with a white knob and the text to its right.
/// Checked moves the knob to the right end and colors the track with the accent; clicking and
/// toggling come from CheckBox.
/// </summary>
public class ToggleSwitch : CheckBox {
    public ToggleSwitch(string text) {
        Text = text;
        AutoSize = false;
        Cursor = Cursors.Hand;
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        ForeColor = IconFactory.TextColor;
        BackColor = IconFactory.Surface;
        Font = new Font("Segoe UI", 11, FontStyle.Regular);
        Margin = new Padding(4, 6, 4, 2);
        Dock = DockStyle.Fill;
    }
    protected override void OnPaint(PaintEventArgs e) {
        Graphics g = e.Graphics;
        Ui.HighQuality(g);
        g.Clear(Parent == null ? BackColor : Parent.BackColor);
        float s = Ui.DpiScale(this);
        // Example at s = 1.5: the track is 69x36, and the knob is 27 across with a 4.5 margin.
        float tw = 46 * s, th = 24 * s;
        float ty = (Height - th) / 2;
        RectangleF tr = new RectangleF(1, ty, tw, th);
        using (GraphicsPath path = Ui.RoundedRect(tr, th / 2))
        using (SolidBrush b = new SolidBrush(Checked ? IconFactory.Accent : Color.FromArgb(70, 74, 86)))
            g.FillPath(b, path);
        float knob = th - 6 * s;
        using (SolidBrush kb = new SolidBrush(Color.White))
            g.FillEllipse(kb, Checked ? tr.Right - knob - 3 * s : tr.X + 3 * s, ty + 3 * s, knob, knob);
        using (SolidBrush b = new SolidBrush(ForeColor))
        using (StringFormat sf = new StringFormat { LineAlignment = StringAlignment.Center, FormatFlags = StringFormatFlags.NoWrap })
            g.DrawString(Text, Font, b, new RectangleF(tw + 12 * s, 0, Width - tw - 12 * s, Height), sf);
    }
}
/// <summary>
/// Read-only drop-down list drawn by its owner in dark colors; ComboHeader entries are drawn as
/// group captions in the open list.
/// </summary>
public class DarkCombo : ComboBox
{
    public DarkCombo()
    {
        DropDownStyle = ComboBoxStyle.DropDownList;
        FlatStyle = FlatStyle.Flat;
        DrawMode = DrawMode.OwnerDrawFixed;
        BackColor = Ui.TileBack;
        ForeColor = IconFactory.TextColor;
        Font = new Font("Segoe UI", 13f);
        MaxDropDownItems = 20;
        Dock = DockStyle.Fill;
        Margin = new Padding(4, 2, 4, 6);
    }

    protected override void OnDrawItem(DrawItemEventArgs e)
    {
        // A negative index means there is no item to draw, so nothing is painted.
        if (e.Index < 0) return;
        // Header styling applies only to rows in the open list. In the edit box (ComboBoxEdit) a
        // selected header is drawn like any other item.
        bool header = Items[e.Index] is ComboHeader
            && (e.State & DrawItemState.ComboBoxEdit) == 0;
        if (header)
        {
            // Group divider: a bold teal caption row with a faint underline.
            using (SolidBrush db = new SolidBrush(Ui.TileBack))
                e.Graphics.FillRectangle(db, e.Bounds);
            float fh = this.Font.Size * 1.15f;
            var hb = e.Bounds;
            // Converts the row height, less 2 px, to points through 72/DpiY, then leaves a 1.35
            // line-height allowance. Example: a 30 px row at 96 DPI allows 28*0.75/1.35 ≈ 15.6pt,
            // so 13*1.15 = 14.95 fits. An 18 px row allows 8.9, so the caption falls back to
            // 13*1.02 = 13.26.
            float hfit = (hb.Height - 2) * 72f / e.Graphics.DpiY / 1.35f;
            if (fh > hfit) fh = Math.Max(this.Font.Size * 1.02f, hfit);
            using (Font hf = new Font("Segoe UI", fh, FontStyle.Bold))
            using (SolidBrush ht = new SolidBrush(IconFactory.Accent))
            using (StringFormat sf = new StringFormat
                { LineAlignment = StringAlignment.Center, Trimming = StringTrimming.EllipsisCharacter, FormatFlags = StringFormatFlags.NoWrap })
                e.Graphics.DrawString(Items[e.Index].ToString(), hf, ht,
                    new RectangleF(e.Bounds.X + 4, e.Bounds.Y, e.Bounds.Width - 6, e.Bounds.Height - 1), sf);
            using (Pen lp = new Pen(Ui.InputBack))
                e.Graphics.DrawLine(lp, e.Bounds.X + 4, e.Bounds.Bottom - 1, e.Bounds.Right - 4, e.Bounds.Bottom - 1);
            return;
        }
        // The edit portion is never drawn as selected, so the closed combo shows its text on the
        // normal background.
        bool sel = (e.State & DrawItemState.Selected) != 0 && (e.State & DrawItemState.ComboBoxEdit) == 0;
        // Clear the whole row before drawing the text, or stale pixels remain
        // where the previous (wider) entry was.
        using (SolidBrush bb = new SolidBrush(sel ? IconFactory.Accent : Ui.TileBack))
            e.Graphics.FillRectangle(bb, e.Bounds);

        // Selected rows use the same dark-on-accent pairing as lit BigButtons.
        Color fg = sel ? Color.FromArgb(4, 18, 26) : IconFactory.TextColor;
        using (StringFormat sf = new StringFormat { LineAlignment = StringAlignment.Center, Trimming = StringTrimming.EllipsisCharacter, FormatFlags = StringFormatFlags.NoWrap })
        using (SolidBrush b = new SolidBrush(fg))
            e.Graphics.DrawString(Items[e.Index].ToString(), Font, b,
                new RectangleF(e.Bounds.X + 6, e.Bounds.Y, e.Bounds.Width - 8, e.Bounds.Height), sf);
    }
}
/// <summary>Group divider item for DarkCombo. Renders as a bold caption row
/// with a faint underline. Its ToString is the label so ComboBox lookups still read.</summary>
public class ComboHeader
{
    public string Text;
    public ComboHeader(string t) { Text = t; }
    public override string ToString() { return Text; }
}
public class CardLabel : Label {
    public CardLabel(string text, float pt, bool bold, Color c) {
        Text = text;
        AutoSize = true;
        ForeColor = c;
        BackColor = IconFactory.Surface;
        // With UseMnemonic off, an '&' in the text is shown as written rather than becoming an
        // access-key underline.
        UseMnemonic = false;
        Font = new Font(bold ? "Segoe UI Semibold" : "Segoe UI", pt);
        Margin = new Padding(4, 2, 4, 2);
    }
}
/// <summary>
/// Scrolling panel that stacks rows from top to bottom. Each row's height and gap are given in
/// design pixels, scaled by s, and can shrink together so the stack fits the client height.
/// </summary>
public class VStack : Panel {
    /// <summary>
    /// Rows appear in the order they were added. The hidden set holds the controls hidden through
    /// SetShown, and a row is skipped only when every one of its cells is in it.
    /// </summary>
    readonly List<Row> rows = new List<Row>();
    readonly HashSet<Control> hidden = new HashSet<Control>();
    public int ColGap = 6;

    public VStack() {
        AutoScroll = true;
        BackColor = IconFactory.Surface;
        Margin = new Padding(0);
    }

    // Don't yank the scroll position around when a child gets focus.
    protected override Point ScrollToControl(Control activeControl) {
        // Returning the current display location leaves the scroll offset where it is.
        return DisplayRectangle.Location;
    }

    public void Add(int height, int gapBefore, params Control[] cells) {
        // Plain rows split the width equally among their cells.
        AddRow(height, gapBefore, natural: false, cells: cells);
    }
    /// <summary>Label-led row: the label keeps its own width (at most half the
    /// row) and the fill cell takes what's left.</summary>
    public void AddLead(int height, int gapBefore, Control lead, Control fill) {
        AddRow(height, gapBefore, natural: false, cells: new Control[] { lead, fill });
        // The flag goes on the row AddRow just appended, so it must be set directly after that
        // call.
        rows[rows.Count - 1].lead = true;
        // AutoSize stays off as AddRow left it, so the width set in layout holds and a long text
        // ends in an ellipsis; a new text lays the row out again at its PreferredSize.
        lead.TextChanged += delegate { PerformLayout(); };
    }
    /// <summary>The cell keeps its own preferred width (capped at the row
    /// width) instead of splitting the row.</summary>
    public void AddNatural(int height, int gapBefore, Control c) {
        AddRow(height, gapBefore, natural: true, cells: new Control[] { c });
    }
    /// <summary>Cells split the row; the side cells take a fixed pixel width,
    /// the first one everything left over.</summary>
    public void AddSplit(int height, int gapBefore, Control main, Control side, int sideWidth) {
        AddRow(height, gapBefore, natural: false, cells: new Control[] { main, side });
        // sideWidth is in design pixels and is multiplied by s during layout.
        rows[rows.Count - 1].sideWidth = sideWidth;
    }

    // Three cells: main gets what's left, each side its own fixed width.
    public void AddSplit(int height, int gapBefore, Control main, Control side1, Control side2, int sideWidth) {
        AddRow(height, gapBefore, natural: false, cells: new Control[] { main, side1, side2 });
        rows[rows.Count - 1].sideWidth = sideWidth;
    }
    // Marks a row whose height must NOT shrink to fit.
    public void AddFixed(int height, int gapBefore, Control c) {
        AddRow(height, gapBefore, natural: false, cells: new Control[] { c });
        rows[rows.Count - 1].fixedHeight = true;
    }

    /// <summary>
    /// Each cell gets Dock None, a top-left anchor and zero margin. Labels AutoSize only in natural
    /// rows, so in other rows the width set in layout holds.
    /// </summary>
    void AddRow(int height, int gapBefore, bool natural, Control[] cells) {
        rows.Add(new Row { cells = cells, height = height, gapBefore = gapBefore, natural = natural });
        foreach (Control c in cells) {
            // Dock-fill would ignore our explicit axis bounds.
            c.Dock = DockStyle.None;
            c.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            c.Margin = new Padding(0);
            if (c is Label l) {
                // Size to content height only; width is governed by SetBounds.
                l.AutoSize = natural;
                l.AutoEllipsis = true;
                l.TextAlign = ContentAlignment.MiddleLeft;
                l.MaximumSize = Size.Empty;
            }
            Controls.Add(c);
        }
    }

    public void SetFixed(Control c) {
        // Marks every row that contains c without laying out again; the change shows at the next
        // layout pass.
        foreach (Row j in rows) foreach (Control q in j.cells) if (q == c) j.fixedHeight = true;
    }

    /// <summary>Updates the design height of the row holding the control so the
    /// next layout pass scales it correctly.</summary>
    public void SetHeight(Control c, int height) {
        // Unlike SetFixed, this lays the panel out again at once.
        foreach (Row j in rows) foreach (Control q in j.cells) if (q == c) j.height = height;
        PerformLayout();
    }
    /// <summary>
    /// Layout consults the hidden set, not Visible, to decide whether a row takes space.
    /// </summary>
    public void SetShown(Control c, bool show) {
        c.Visible = show;
        if (show) hidden.Remove(c); else hidden.Add(c);
        PerformLayout();
    }

    protected override void OnLayout(LayoutEventArgs e) {
        float s = Ui.DpiScale(this);
        int gap = (int)(ColGap * s);

        // Total natural height and total flexible height.
        float total = 0, flex = 0; bool first = true;
        foreach (Row j in rows) {
            if (!IsShown(j)) continue;
            float h = j.height * s;
            float lead = first ? 0 : j.gapBefore * s;
            first = false;
            total += h + lead;
            if (!j.fixedHeight) flex += h;
            flex += lead;
        }

        System.Drawing.Size size = ClientSize;
        float target = size.Height - 4 * s;
        float shrink = 1f;
        // The overflow is spread across the flexible amount, with a floor of 0.78. Example: total
        // 500, target 400 and flex 400 give 0.75, which is raised to 0.78; the rest overflows and
        // scrolls.
        if (total > target && flex > 0) shrink = Math.Max(0.78f, 1f - (total - target) / flex);

        int w = size.Width;
        int y = 0; first = true;
        foreach (Row j in rows) {
            if (!IsShown(j)) continue;
            if (!first) y += (int)Math.Round(j.gapBefore * s * shrink);
            first = false;
            int h = (int)Math.Round(j.height * s * (j.fixedHeight ? 1f : shrink));
            int n = j.cells.Length;
            // Example: w 300, three cells and gap 6 give (300-12)/3 = 96 px per cell.
            int cw = (w - (n - 1) * gap) / n;
            if (j.sideWidth > 0 && n >= 2) {
                int sw = (int)(j.sideWidth * s);
                // The main cell takes what the sides leave. Example: w 400, two cells, sw 100 and
                // gap 6 give mw 294, and the side cell starts at 300.
                int mw = w - (n - 1) * (sw + gap);
                // AutoScrollPosition.Y is zero or negative, so adding it turns content y into
                // client y once the panel has scrolled.
                j.cells[0].SetBounds(0, y + this.AutoScrollPosition.Y, mw, h);
                for (int i = 1; i < n; i++)
                    j.cells[i].SetBounds(mw + gap + (i - 1) * (sw + gap), y + this.AutoScrollPosition.Y, sw, h);
            }
            else if (j.lead && n == 2) {
                // The lead cell takes its preferred width capped at half the row and is centered
                // vertically at its preferred height; the fill cell starts after a double gap.
                int lw = Math.Min(w / 2, j.cells[0].PreferredSize.Width);
                j.cells[0].SetBounds(0, y + this.AutoScrollPosition.Y + (h - j.cells[0].PreferredSize.Height) / 2,
                    lw, j.cells[0].PreferredSize.Height);
                j.cells[1].SetBounds(lw + gap * 2, y + this.AutoScrollPosition.Y,
                    w - lw - gap * 2, h);
            }
            else
                for (int i = 0; i < n; i++) {
                    Control cc = j.cells[i];
                    // Natural rows clamp to the column width.
                    int cellw = j.natural ? Math.Min(w, cc.PreferredSize.Width) : cw;
                    cc.SetBounds(i * (cw + gap), y + this.AutoScrollPosition.Y, cellw, h);
                }
            y += h;
        }
        // The content height, plus a 4*s bottom margin, becomes the scroll extent, so rows that
        // still overflow after the shrink floor can be scrolled to.
        AutoScrollMinSize = new System.Drawing.Size(0, y + (int)(4 * s));
    }

    bool IsShown(Row row) {
        foreach (Control c in row.cells)
            if (!hidden.Contains(c)) return true;
        return false;
    }

    class Row {
        public Control[] cells;
        public int height, gapBefore, sideWidth;
        public bool natural, fixedHeight, lead;
    }
}
/// <summary>
/// Rounded card with a header row (title left, note right), a row of gauges in the middle and a
/// strip of equal tiles along the bottom, all placed from the card's size on each layout.
/// </summary>
public class GaugeCard : RoundPanel {
    Label titleLabel, noteLabel;
    Gauge[] gauges;
    Tile[] tiles;
    public GaugeCard(Label title, Label note, Gauge[] gauges, Tile[] tiles) {
        titleLabel = title; noteLabel = note; this.gauges = gauges; this.tiles = tiles;
        // Absolute-layout labels must never AutoSize.
        title.AutoSize = false; title.AutoEllipsis = true; title.TextAlign = ContentAlignment.MiddleLeft;
        note.AutoSize = false; note.AutoEllipsis = true; note.TextAlign = ContentAlignment.MiddleRight;
        Controls.Add(title); Controls.Add(note);
        foreach (Gauge g in gauges) { g.Dock = DockStyle.None; Controls.Add(g); }
        foreach (Tile t in tiles) { t.Dock = DockStyle.None; Controls.Add(t); }
    }

    protected override void OnLayout(LayoutEventArgs e) {
        float s = Ui.DpiScale(this);
        int pad = (int)(14 * s), w = Width - 2 * pad;
        int innerGap = (int)(8 * s);
        int headerH = (int)(30 * s); int stripH = (int)(60 * s);
        int titleY = pad;
        // The title takes the left 62% of the header, the note the rest.
        int noteMax = (int)(w * 0.62);
        // Both header labels sit 4*s above the padding line; the note starts where the title's 62%
        // ends.
        noteLabel.SetBounds(pad + noteMax, titleY - (int)(4 * s), w - noteMax, headerH);
        titleLabel.SetBounds(pad, titleY - (int)(4 * s), (int)(w * 0.62), headerH);

        int stripY = Height - pad - stripH;
        int n = tiles.Length;
        // Math.Max keeps the division defined when there are no tiles.
        int tileW = (w - (n - 1) * innerGap) / Math.Max(1, n);
        for (int i = 0; i < n; i++)
            tiles[i].SetBounds(pad + i * (tileW + innerGap), stripY, tileW, stripH);

        int gaugeTop = pad + headerH;
        // The gauges fill the space between the header and the tile strip, with at least 10 px of
        // height.
        int gaugeAreaH = Math.Max(10, stripY - innerGap - gaugeTop);
        int gCols = gauges.Length;
        int gw = w / Math.Max(1, gCols);
        // The diameter cap scales 132 per 250 design pixels of column width, clamped to 132–230.
        // Example: a column of gw/s = 375 gives 198.
        float maxDia = Math.Max(132f, Math.Min(230f, 132f * ((gw / s) / 250f)));
        for (int i = 0; i < gCols; i++) {
            gauges[i].MaxDiameter = maxDia;
            gauges[i].SetBounds(pad + i * gw, gaugeTop, gw, gaugeAreaH);
            gauges[i].Invalidate();
        }
    }
}
/// <summary>
/// Panel that lays its child controls out in a row-major grid with the given number of columns.
/// Rows share the panel's whole height equally, so the grid stretches or squeezes with its parent.
/// </summary>
public class ButtonGrid : Panel {
    /// <summary>Grid columns (default 2).</summary>
    public int Columns = 2;
    public int RowH = 36;
    public int Gap = 6;

    public ButtonGrid() {
        BackColor = IconFactory.Surface;
        Margin = new Padding(0);
    }
    /// <summary>
    /// Ceiling division: 5 controls in 2 columns give 3 rows, and 0 controls give 0.
    /// </summary>
    public int Rows { get { return (Controls.Count + Columns - 1) / Columns; } }
    /// <summary>Natural stacked height: RowH per row plus gaps. Give the cell
    /// a height around this and the grid fills it row by row; shrink it and
    /// its own layout shrinks the rows.</summary>
    public int LogicalHeight { get { int r = Rows; return r == 0 ? 0 : r * RowH + (r - 1) * Gap; } }

    // Lay out from the live client size so a shrink or grow re-places every row.
    protected override void OnLayout(LayoutEventArgs e) {
        float s = Ui.DpiScale(this);
        int gap = (int)(Gap * s);
        int nRows = Math.Max(1, Rows);
        // Row height comes from the actual client height, not RowH, with a floor of 10 px; nRows
        // is at least 1 so an empty grid still divides safely.
        int rowH = Math.Max(10, (ClientSize.Height - (nRows - 1) * gap) / nRows);
        int colW = (ClientSize.Width - (Columns - 1) * gap) / Columns;
        for (int i = 0; i < Controls.Count; i++)
            Controls[i].SetBounds((i % Columns) * (colW + gap),
                (i / Columns) * (rowH + gap), colW, rowH);
    }
}
/// <summary>
/// Data record for one registry-backed setting: hive, key path, value name and value, with text for
/// display. Admin is true only for HKLM, and HiveName reports "HKCU" for any other hive.
/// </summary>
public class WinTweak
{
    public string Key;
    public string Label;
    public string Why;
    public RegistryHive Hive;
    public string Path;
    public string Name;
    public int Value;
    public int? OffValue;
    public bool Reboot;
    public string Flag;
    public string Svc;
    public bool Recommended;
    public bool Admin => Hive == RegistryHive.LocalMachine;
    public string HiveName => Hive == RegistryHive.LocalMachine ? "HKLM" : "HKCU";
}
}
