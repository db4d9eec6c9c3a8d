/*
 * Dark, custom-drawn WinForms controls that take every colour, font and size from Theme. Each
 * control tracks its own hover and pressed flags from mouse events and calls Invalidate on each
 * state change. Its paint routine then rebuilds the whole look from the current Enabled, Focused,
 * hover and pressed state. FlatButton picks a palette by Kind, and Play adds a glow, a gradient
 * and a two-line label. The list controls owner-draw each row, and DarkCombo replaces the native
 * face by answering WM_PAINT itself.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace TalnoTra.Tabs;

// --- flat-button base: per-button palettes, rounded corners, flat colours ----------
public enum BtnKind { Secondary, Primary, Play, Normal = Secondary, Active = Primary }

public class FlatButton : Button
{
    /// <summary>
    /// Selects the look in OnPaint: Play is a pill with glow and icon, Primary a filled accent
    /// tile, and any other value the Secondary outline style. Setting it does not invalidate, so a
    /// change shows only at the next repaint.
    /// </summary>
    public BtnKind Kind { get; set; }

    public FlatButton()
    {
        // UserPaint with AllPaintingInWmPaint hands all drawing to OnPaint, and the double
        // buffering keeps the frequent per-state repaints from flickering.
        SetStyle(ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint |
                 ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor, true);
        FlatStyle = FlatStyle.Flat;
        FlatAppearance.BorderSize = 0;
        UseVisualStyleBackColor = false;
        BackColor = Theme.Surface;
        ForeColor = Theme.Ink;
        Cursor = Cursors.Hand;
        Font = Theme.Semi;
    }

    /// <summary>
    /// Set by the mouse overrides below and read only by OnPaint to pick colours.
    /// </summary>
    bool hover, down;
    protected override void OnMouseEnter(EventArgs e) { hover = true; Invalidate(); base.OnMouseEnter(e); }
    /// <summary>
    /// Leaving also clears down, so a button held while the pointer slides off stops looking
    /// pressed.
    /// </summary>
    protected override void OnMouseLeave(EventArgs e) { hover = down = false; Invalidate(); base.OnMouseLeave(e); }
    /// <summary>
    /// Only the left button gives the pressed look; the base handler still runs for every button.
    /// </summary>
    protected override void OnMouseDown(MouseEventArgs e) { if (e.Button == MouseButtons.Left) { down = true; Invalidate(); } base.OnMouseDown(e); }
    protected override void OnMouseUp(MouseEventArgs e) { down = false; Invalidate(); base.OnMouseUp(e); }
    protected override void OnEnabledChanged(EventArgs e) { Invalidate(); base.OnEnabledChanged(e); }
    protected override void OnTextChanged(EventArgs e) { Invalidate(); base.OnTextChanged(e); }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // Clearing first fills the corners outside the rounded path with Theme.BackOf's colour
        // instead of leaving stale pixels there.
        g.Clear(Theme.BackOf(this));

        // Play gets a pink glow that sits outside the tile.
        float inset = Kind == BtnKind.Play ? Theme.S(7) : 0;
        // Play shrinks the tile by the inset on every side to leave room for the glow. The
        // half-pixel offset and the extra 1.5 taken off the size keep the anti-aliased outline
        // inside the control. If Theme.S(7) is 7 on a 60-pixel-high button, r is 60 - 14 - 1.5 =
        // 44.5 high.
        var r = new RectangleF(inset + 0.5f, inset + 0.5f, Width - 2 * inset - 1.5f, Height - 2 * inset - 1.5f);
        // Half the height makes Play a pill: with r 44.5 high the radius is 22.25, so both ends
        // are full semicircles.
        var radius = Kind == BtnKind.Play ? r.Height / 2 : Theme.S(7);
        var on = Enabled;

        if (Kind == BtnKind.Play && on)
        {
            for (int i = 1; i <= 6; i++)   // soft bloom: widen a translucent pink stroke outward
            {
                // Ring i grows by inset*i/6, so the sixth fills the whole margin. Alpha falls by 2
                // per ring, from 16 down to 6 at rest and from 28 down to 18 on hover. Each larger
                // path also covers the smaller ones, so the overlap makes the glow densest next to
                // the tile.
                float w = inset * i / 6;
                using var glow = Theme.Round(RectangleF.Inflate(r, w, w), radius + w);
                using var b = new SolidBrush(Color.FromArgb((hover ? 30 : 18) - i * 2, Theme.Pink));
                g.FillPath(b, glow);
            }
        }

        using (var path = Theme.Round(r, radius))
        {
            switch (Kind)
            {
                case BtnKind.Play:
                    {
                        // Both gradient ends check disabled first, then pressed, then hover, so a
                        // disabled Play shows flat Surface2 whatever the mouse does.
                        var a = !on ? Theme.Surface2 : down ? Theme.PrimaryDown : hover ? Theme.PrimaryHot : Theme.Primary;
                        var c = !on ? Theme.Surface2 : down ? Theme.Mix(Theme.Violet, Color.Black, 0.2f)
                              : hover ? Theme.Mix(Theme.Violet, Theme.Pink, 0.25f) : Theme.Violet;
                        using (var grad = new LinearGradientBrush(r, a, c, LinearGradientMode.Horizontal))
                            g.FillPath(grad, path);
                        if (on)   // glassy sheen on the upper half
                        {
                            using var sheen = new LinearGradientBrush(r, Color.FromArgb(60, Color.White),
                                Color.FromArgb(0, Color.White), LinearGradientMode.Vertical);
                            // The sheen brush spans the full tile height but fills only the
                            // top-half path, so it fades from alpha 60 to about half that at the
                            // cut rather than to zero.
                            using var top = Theme.Round(new RectangleF(r.X, r.Y, r.Width, r.Height * 0.5f), radius);
                            g.FillPath(sheen, top);
                        }
                        // Play draws its focus ring on the outline itself in solid white, even
                        // when disabled; the other kinds draw a dotted inner ring, and only when
                        // enabled.
                        if (Focused && ShowFocusCues)
                        {
                            using var ring = new Pen(Color.FromArgb(200, Color.White), Theme.S(1.5f));
                            g.DrawPath(ring, path);
                        }
                        // Play's label is drawn here by DrawPlayText, which is why the shared text
                        // drawing at the end skips Play.
                        DrawPlayText(g, r, on);
                        break;
                    }

                case BtnKind.Primary:
                    {
                        var fill = !on ? Theme.Surface : down ? Theme.PrimaryDown : hover ? Theme.PrimaryHot : Theme.Primary;
                        // When enabled, the outline uses the fill colour and so cannot be seen;
                        // only the disabled state shows a Line-coloured border.
                        var line = !on ? Theme.Line : fill;
                        using (var b = new SolidBrush(fill)) g.FillPath(b, path);
                        using (var pen = new Pen(line, Theme.S(1))) g.DrawPath(pen, path);
                        if (Focused && ShowFocusCues && on)
                        {
                            // The dotted ring sits 2.5 scaled pixels inside the outline, with the
                            // radius cut by 2 so it follows the rounded corners.
                            using var inner = Theme.Round(RectangleF.Inflate(r, -Theme.S(2.5f), -Theme.S(2.5f)), radius - Theme.S(2));
                            using var ring = new Pen(Color.FromArgb(170, Theme.Ink), Theme.S(1)) { DashStyle = DashStyle.Dot };
                            g.DrawPath(ring, inner);
                        }
                        break;
                    }

                default: // Secondary
                    {
                        // Disabled mixes Surface halfway toward Bg, pressed tints Surface2 a
                        // quarter toward Primary, and hover lifts to Surface2; the border turns
                        // Pink on hover or press.
                        var fill = !on ? Theme.Mix(Theme.Surface, Theme.Bg, 0.5f)
                                 : down ? Theme.Mix(Theme.Surface2, Theme.Primary, 0.25f)
                                 : hover ? Theme.Surface2 : Theme.Surface;
                        var line = !on ? Theme.Mix(Theme.Line, Theme.Bg, 0.4f)
                                 : (hover || down) ? Theme.Pink : Theme.Line;
                        using (var b = new SolidBrush(fill)) g.FillPath(b, path);
                        using (var pen = new Pen(line, Theme.S(1))) g.DrawPath(pen, path);
                        if (Focused && ShowFocusCues && on)
                        {
                            using var inner = Theme.Round(RectangleF.Inflate(r, -Theme.S(2.5f), -Theme.S(2.5f)), radius - Theme.S(2));
                            using var ring = new Pen(Color.FromArgb(170, Theme.Ink), Theme.S(1)) { DashStyle = DashStyle.Dot };
                            g.DrawPath(ring, inner);
                        }
                        break;
                    }
            }
        }

        if (Kind != BtnKind.Play)
        {
            // Primary text is white on the accent fill, Secondary uses ForeColor, and disabled
            // buttons of either kind use Faint.
            var tc = !on ? Theme.Faint : Kind == BtnKind.Primary ? Color.White : ForeColor;
            // HidePrefix keeps an ampersand in Text from being drawn or underlining the next
            // letter, and EndEllipsis trims labels wider than the tile.
            TextRenderer.DrawText(g, Text, Font, Rectangle.Round(r), tc,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine |
                TextFormatFlags.EndEllipsis | TextFormatFlags.HidePrefix);
        }
    }

    // Play glyph + heavy label, centred, with a smaller subtitle underneath if the
    // text is "LABEL (subtitle)".
    void DrawPlayText(Graphics g, RectangleF r, bool on)
    {
        var main = Text; var sub = "";
        // Splitting needs " (" after at least one character and a ")" at the very end. "Play (Fast
        // mode)" gives main "Play" and sub "Fast mode", taken from two past the space up to the
        // last character. Text without a closing parenthesis stays on one line.
        int i = Text.IndexOf(" (", StringComparison.Ordinal);
        if (i > 0 && Text.EndsWith(')')) { main = Text[..i]; sub = Text[(i + 2)..^1]; }
        main = main.ToUpperInvariant();
        var color = on ? Color.White : Theme.Faint;
        var fHeavy = Theme.Heavy(17, FontStyle.Regular);
        var fSmall = Theme.Font(8.5f, bold: true);
        var icFont = Theme.Icon(15);
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
        using var generic = new StringFormat(StringFormat.GenericTypographic) { FormatFlags = StringFormatFlags.NoWrap };
        var mainSz = g.MeasureString(main, fHeavy, PointF.Empty, generic);
        var icSz = g.MeasureString("\uE768", icFont, PointF.Empty, generic);
        var subSz = sub.Length > 0 ? g.MeasureString(sub.ToUpperInvariant(), fSmall, PointF.Empty, generic) : SizeF.Empty;
        float gap = Theme.S(10);
        // The block is as wide as the icon, the gap and the wider text line, and it is centred in
        // r. The subtitle adds only 90% of its height because it overlaps the main line slightly.
        float totalW = icSz.Width + gap + Math.Max(mainSz.Width, subSz.Width);
        float totalH = mainSz.Height + (sub.Length > 0 ? subSz.Height * 0.9f : 0);
        float x = r.X + (r.Width - totalW) / 2, y = r.Y + (r.Height - totalH) / 2;
        using var brush = new SolidBrush(color);
        // The icon is centred vertically on its own, so a subtitle that moves the text block up
        // does not move it.
        g.DrawString("\uE768", icFont, brush, x, r.Y + (r.Height - icSz.Height) / 2, generic);
        x += icSz.Width + gap;
        g.DrawString(main, fHeavy, brush, x, y, generic);
        if (sub.Length > 0)
        {
            using var subBrush = new SolidBrush(on ? Color.FromArgb(225, Color.White) : Theme.Faint);
            // The subtitle starts 92% of the main line's height below its top and one scaled pixel
            // to the right, in slightly translucent white.
            g.DrawString(sub.ToUpperInvariant(), fSmall, subBrush, x + Theme.S(1), y + mainSz.Height * 0.92f, generic);
        }
    }
}

// --- dark custom checkbox ---------------------------------------------------------
public class DarkCheck : CheckBox
{
    /// <summary>
    /// Side of the drawn box and the space before the label, both recomputed through Theme.S on
    /// every read.
    /// </summary>
    int Box { get { return Theme.S(18); } }
    int Gap { get { return Theme.S(9); } }

    public DarkCheck()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer |
                 ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw, true);
        Cursor = Cursors.Hand;
        Padding = Padding.Empty;
    }

    /// <summary>
    /// Sized to fit the box, the gap, the single-line text and 4 more pixels, with 8 pixels of
    /// extra height; unscaled, a 60×15 label gives 18+9+60+4 = 91 by max(18,15)+8 = 26.
    /// </summary>
    public override Size GetPreferredSize(Size proposed)
    {
        var s = TextRenderer.MeasureText(Text, Font, Size.Empty, TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
        return new Size(Box + Gap + s.Width + Theme.S(4), Math.Max(Box, s.Height) + Theme.S(8));
    }

    bool hover;
    protected override void OnMouseEnter(EventArgs e) { hover = true; Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { hover = false; Invalidate(); base.OnMouseLeave(e); }
    protected override void OnCheckedChanged(EventArgs e) { Invalidate(); base.OnCheckedChanged(e); }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        var bg = Theme.BackOf(this);
        g.Clear(bg);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // The box sits at the left edge, centred vertically; the half-pixel offset and the size
        // minus one keep its anti-aliased border inside the control.
        var box = new RectangleF(0.5f, (Height - Box) / 2f, Box - 1, Box - 1);
        using (var path = Theme.Round(box, Theme.S(5)))
        {
            if (Checked)
            {
                using (var b = new SolidBrush(Enabled ? (hover ? Theme.PrimaryHot : Theme.Primary) : Theme.Line)) g.FillPath(b, path);
                // The tick is three points given as fractions of the box, so it scales with Box;
                // DarkCheckedList draws the same shape.
                using (var pen = new Pen(Color.White, Theme.S(2)) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round })
                    g.DrawLines(pen, new[] {
                        new PointF(box.X + box.Width * 0.24f, box.Y + box.Height * 0.52f),
                        new PointF(box.X + box.Width * 0.43f, box.Y + box.Height * 0.70f),
                        new PointF(box.X + box.Width * 0.77f, box.Y + box.Height * 0.32f)});
            }
            else
            {
                using (var b = new SolidBrush(Theme.Surface)) g.FillPath(b, path);
                // The unchecked border is Pink on hover, Muted at rest and Line when disabled.
                using (var pen = new Pen(Enabled ? (hover ? Theme.Pink : Theme.Muted) : Theme.Line, Theme.S(1.4f))) g.DrawPath(pen, path);
            }
        }

        // The focus ring is drawn 2.5 scaled pixels outside the box, not around the label.
        if (Focused && ShowFocusCues)
        {
            using var ring = Theme.Round(RectangleF.Inflate(box, Theme.S(2.5f), Theme.S(2.5f)), Theme.S(7));
            using var pen = new Pen(Color.FromArgb(160, Theme.Pink), Theme.S(1));
            g.DrawPath(pen, ring);
        }

        // The label takes the rest of the width after the box and gap, and longer text ends in an
        // ellipsis.
        var label = new Rectangle(Box + Gap, 0, Width - Box - Gap, Height);
        TextRenderer.DrawText(g, Text, Font, label,
            Enabled ? ForeColor : Theme.Faint,
            TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding);
    }
}

// --- dark combo box (owner-drawn, flat popup) --------------------------------------
public class DarkCombo : ComboBox
{
    public DarkCombo()
    {
        // DropDownList with OwnerDrawFixed lets OnDrawItem draw the list rows, while PaintBox
        // draws the closed face through WndProc.
        DropDownStyle = ComboBoxStyle.DropDownList;
        DrawMode = DrawMode.OwnerDrawFixed;
        FlatStyle = FlatStyle.Flat;
        BackColor = Theme.Surface;
        ForeColor = Theme.Ink;
        ItemHeight = Theme.S(24);
        Cursor = Cursors.Hand;
    }

    bool hover;
    protected override void OnMouseEnter(EventArgs e) { hover = true; Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { hover = false; Invalidate(); base.OnMouseLeave(e); }
    /// <summary>
    /// Each of these overrides invalidates because PaintBox's colours and text depend on
    /// DroppedDown, Focused, Enabled, hover and the current selection.
    /// </summary>
    protected override void OnDropDownClosed(EventArgs e) { Invalidate(); base.OnDropDownClosed(e); }
    protected override void OnSelectedIndexChanged(EventArgs e) { Invalidate(); base.OnSelectedIndexChanged(e); }
    protected override void OnGotFocus(EventArgs e) { Invalidate(); base.OnGotFocus(e); }
    protected override void OnLostFocus(EventArgs e) { Invalidate(); base.OnLostFocus(e); }
    protected override void OnEnabledChanged(EventArgs e) { Invalidate(); base.OnEnabledChanged(e); }

    protected override void OnDrawItem(DrawItemEventArgs e)
    {
        // A negative index means there is no item to draw, so the row is left untouched.
        if (e.Index < 0) return;
        var sel = (e.State & DrawItemState.Selected) != 0;
        // Selected rows take the Primary fill with white text; all others get Surface with Ink
        // text.
        using (var b = new SolidBrush(sel ? Theme.Primary : Theme.Surface)) e.Graphics.FillRectangle(b, e.Bounds);
        var r = new Rectangle(e.Bounds.X + Theme.S(8), e.Bounds.Y, e.Bounds.Width - Theme.S(10), e.Bounds.Height);
        TextRenderer.DrawText(e.Graphics, GetItemText(Items[e.Index]), Font, r,
            sel ? Color.White : Theme.Ink, TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
    }

    // Our own paint over the native control.
    [StructLayout(LayoutKind.Sequential)]
    private struct PAINTSTRUCT { public IntPtr hdc; public int fErase; public int l, t, r, b, fRestore, fIncUpdate;
        /// <summary>
        /// Mirrors the Win32 PAINTSTRUCT layout: the device context, the erase flag, the paint
        /// rectangle, two reserved ints and 32 reserved bytes, which BeginPaint fills and EndPaint
        /// takes back.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)] public byte[]? rgbReserved; }
    [DllImport("user32.dll")] private static extern IntPtr BeginPaint(IntPtr hwnd, out PAINTSTRUCT ps);
    [DllImport("user32.dll")] private static extern bool EndPaint(IntPtr hwnd, ref PAINTSTRUCT ps);

    protected override void WndProc(ref Message m)
    {
        const int WM_ERASEBKGND = 0x0014, WM_PAINT = 0x000F;
        // Reporting the background as already erased stops Windows clearing it before PaintBox
        // draws, which would flicker.
        if (m.Msg == WM_ERASEBKGND) { m.Result = (IntPtr)1; return; }
        // WM_PAINT must be answered WITH painting (BeginPaint/EndPaint). Without this the
        // native control repaints over us and the box renders white on repaint. Mono (no user32
        // painting) draws the control itself.
        if (m.Msg == WM_PAINT && m.WParam == IntPtr.Zero && Environment.OSVersion.Platform == PlatformID.Win32NT)
        {
            // BeginPaint validates the update region and returns the DC to draw on; EndPaint in
            // the finally block must pair with it even if drawing throws.
            var dc = BeginPaint(Handle, out var ps);
            try
            {
                // The face is drawn into an off-screen bitmap and copied in one step. Math.Max(1,
                // ...) is needed because Bitmap rejects a zero width or height, which a zero-size
                // control would give.
                using var buf = new Bitmap(Math.Max(1, Width), Math.Max(1, Height));
                using (var bg = Graphics.FromImage(buf)) PaintBox(bg);
                using var g = Graphics.FromHdc(dc);
                g.DrawImageUnscaled(buf, 0, 0);
            }
            finally { EndPaint(Handle, ref ps); }
            // Zero marks the message as handled, and base.WndProc is skipped so the native face
            // never draws over ours.
            m.Result = IntPtr.Zero;
            return;
        }
        // Other messages, WM_PAINT that carries a device context in WParam, and WM_PAINT on other
        // platforms all take the native path.
        base.WndProc(ref m);
    }

    void PaintBox(Graphics g)
    {
        g.Clear(Theme.BackOf(this));
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // The same half-pixel-inset rounded outline as FlatButton's Secondary tile.
        using var path = Theme.Round(new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f), Theme.S(7));
        using (var b = new SolidBrush(!Enabled ? Theme.Mix(Theme.Surface, Theme.Bg, 0.5f)
                                     : hover || DroppedDown ? Theme.Surface2 : Theme.Surface)) g.FillPath(b, path);
        // The border is Line when disabled, then Pink when open or focused, then Purple on hover,
        // and otherwise Line.
        using (var pen = new Pen(!Enabled ? Theme.Line : (DroppedDown || Focused) ? Theme.Pink : hover ? Theme.Purple : Theme.Line, Theme.S(1))) g.DrawPath(pen, path);
        // The right 30 scaled pixels hold the chevron; the text starts 10 in and ends with an
        // ellipsis before that strip.
        int chevW = Theme.S(30);
        var r = new Rectangle(Theme.S(10), 0, Width - chevW - Theme.S(10), Height);
        TextRenderer.DrawText(g, Text, Font, r, Enabled ? ForeColor : Theme.Faint,
            TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
        TextRenderer.DrawText(g, "\uE70D", Theme.Icon(8.5f),
            new Rectangle(Width - chevW, 0, chevW - Theme.S(4), Height),
            Enabled ? (DroppedDown || hover ? Theme.Pink : Theme.Muted) : Theme.Faint,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
    }
}

// --- dark list box ------------------------------------------------------------------
public class DarkList : ListBox
{
    public DarkList()
    {
        DrawMode = DrawMode.OwnerDrawFixed;
        BorderStyle = BorderStyle.None;
        BackColor = Theme.Surface;
        ForeColor = Theme.Ink;
        // With IntegralHeight off, the list can take any height instead of snapping to whole
        // 28-pixel rows.
        ItemHeight = Theme.S(28);
        IntegralHeight = false;
    }

    protected override void OnDrawItem(DrawItemEventArgs e)
    {
        // The row is cleared before the index check, so a call with no valid item still leaves it
        // in Surface.
        using (var b = new SolidBrush(Theme.Surface)) e.Graphics.FillRectangle(b, e.Bounds);
        if (e.Index < 0 || e.Index >= Items.Count) return;
        // Selection shows as Surface2 with a 3-pixel Pink strip on the left edge; the text stays
        // Ink either way.
        if ((e.State & DrawItemState.Selected) != 0)
        {
            using (var b = new SolidBrush(Theme.Surface2)) e.Graphics.FillRectangle(b, e.Bounds);
            using (var pink = new SolidBrush(Theme.Pink))
                e.Graphics.FillRectangle(pink, e.Bounds.X, e.Bounds.Y, Theme.S(3), e.Bounds.Height);
        }
        var r = new Rectangle(e.Bounds.X + Theme.S(12), e.Bounds.Y, e.Bounds.Width - Theme.S(16), e.Bounds.Height);
        TextRenderer.DrawText(e.Graphics, GetItemText(Items[e.Index]), Font, r, Theme.Ink,
            TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
    }
}

// --- dark checked list box ------------------------------------------------------------
public class DarkCheckedList : CheckedListBox
{
    public DarkCheckedList()
    {
        BorderStyle = BorderStyle.None;
        BackColor = Theme.Surface;
        ForeColor = Theme.Ink;
        IntegralHeight = false;
    }

    protected override void OnDrawItem(DrawItemEventArgs e)
    {
        Graphics g = e.Graphics;
        using (var bg = new SolidBrush(Theme.Surface)) g.FillRectangle(bg, e.Bounds);
        if (e.Index < 0 || e.Index >= Items.Count) return;
        if ((e.State & DrawItemState.Selected) != 0)
            using (var b = new SolidBrush(Theme.Surface2)) g.FillRectangle(b, e.Bounds);

        // The box follows GetItemChecked rather than the draw state, so it shows the item's
        // checked value whether or not the row is selected.
        bool on = GetItemChecked(e.Index);
        // The box is capped at two pixels less than the row height: a 14-pixel row gets a 12-pixel
        // box even when S(15) is larger.
        int s = Math.Min(Theme.S(15), e.Bounds.Height - 2);
        var box = new RectangleF(e.Bounds.X + Theme.S(8) + 0.5f, e.Bounds.Y + (e.Bounds.Height - s) / 2f, s - 1, s - 1);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using (var path = Theme.Round(box, Theme.S(4)))
        {
            if (on)
            {
                using (var b = new SolidBrush(Theme.Primary)) g.FillPath(b, path);
                using (var pen = new Pen(Color.White, Theme.S(1.8f)) { StartCap = LineCap.Round, EndCap = LineCap.Round })
                    g.DrawLines(pen, new[] {
                        new PointF(box.X + box.Width * 0.24f, box.Y + box.Height * 0.52f),
                        new PointF(box.X + box.Width * 0.43f, box.Y + box.Height * 0.70f),
                        new PointF(box.X + box.Width * 0.77f, box.Y + box.Height * 0.32f)});
            }
            else using (var pen = new Pen(Theme.Muted, Theme.S(1.2f))) g.DrawPath(pen, path);
        }
        // Anti-aliasing is switched off again once the box is drawn, before the label.
        g.SmoothingMode = SmoothingMode.None;
        // The text starts 9 scaled pixels right of the box and ends 3 short of the row's right
        // edge, since its width is the remaining span minus 12.
        var r = new Rectangle((int)box.Right + Theme.S(9), e.Bounds.Y, e.Bounds.Right - (int)box.Right - Theme.S(12), e.Bounds.Height);
        TextRenderer.DrawText(g, GetItemText(Items[e.Index]), Font, r, Theme.Ink,
            TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
    }
}
