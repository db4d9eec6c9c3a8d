/*
 * Paints a ProgressBar itself: a rounded track at most S(8) high, centred vertically, with a
 * pink-to-purple gradient fill over it. In determinate mode the fill follows Value between Minimum
 * and Maximum. In Marquee style a timer advances phase and repaints, sliding a block 30% of the
 * track wide across. The timer is switched on at handle creation only when the style is Marquee,
 * and it stops when the handle is destroyed.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace TalnoTra.Tabs;

/// <summary>
/// Progress bar drawn ourselves: no Windows-blue chunks. Determinate fills
/// pink to purple; marquee (set Style to <see cref="ProgressBarStyle.Marquee"/>)
/// sweeps the pink segment across while the work is going on.
/// </summary>
public class PinkBar : ProgressBar
{
    /// <summary>
    /// Win32 progress-bar messages that change the position or the range.
    /// </summary>
    const int PBM_SETPOS = 0x402, PBM_DELTAPOS = 0x403, PBM_STEPIT = 0x405, PBM_SETRANGE32 = 0x406;

    public PinkBar()
    {
        // UserPaint sends painting to OnPaint, and double buffering with AllPaintingInWmPaint
        // keeps the repaint from flickering.
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint, true);
        anim.Tick += (_, _) => {
            // phase wraps from 1.4 back to 0 in steps of 0.012 every 30 ms, about 117 ticks or 3.5
            // seconds per sweep.
            phase = (phase + 0.012f) % 1.4f;
            Invalidate();
        };
    }

    float phase;
    readonly System.Windows.Forms.Timer anim = new() { Interval = 30 };

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        // Style is read only here, so changing to or from Marquee after the handle exists leaves
        // the timer as it was.
        anim.Enabled = Style == ProgressBarStyle.Marquee;
    }

    protected override void OnHandleDestroyed(EventArgs e)
    {
        anim.Enabled = false;
        base.OnHandleDestroyed(e);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            anim.Dispose();
        }
        base.Dispose(disposing);
    }

    // Position and range messages change the value the bar shows,
    // so repaint (WM_PAINT itself is handled by OnPaint).
    protected override void WndProc(ref Message m)
    {
        base.WndProc(ref m);
        if (m.Msg is PBM_SETPOS or PBM_DELTAPOS or PBM_STEPIT or PBM_SETRANGE32)
        {
            Invalidate();
        }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(Theme.BackOf(this));
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // Height - 1 keeps the track inside a control shorter than S(8).
        float height = Math.Min(Height - 1, Theme.S(8));
        var track = new RectangleF(0.5f, (Height - height) / 2, Width - 1.5f, height);
        using (var back = Theme.Round(track, height / 2))
        using (var brush = new SolidBrush(Theme.Surface2)) g.FillPath(brush, back);

        RectangleF fill;
        if (Style == ProgressBarStyle.Marquee)
        {
            float block = track.Width * 0.3f;
            // The block's left edge runs from track.X - block at phase 0 to the track's right end
            // at phase 1.4, and Intersect clips the part outside the track. With a width of 100
            // and a block of 30, phase 0.7 puts the block at 35 to 65.
            fill = RectangleF.Intersect(new RectangleF(track.X - block + (track.Width + block) * (phase / 1.4f), track.Y, block, height), track);
        }
        else
        {
            // Equal Minimum and Maximum give 0 rather than dividing by zero.
            float ratio = Maximum > Minimum ? (Value - Minimum) / (float)(Maximum - Minimum) : 0;
            // Any nonzero ratio gets at least one track-height of width so the rounded ends still
            // form; for example, 5 of 1000 on a 540-wide track is 2.7, raised to 8.
            fill = new RectangleF(track.X, track.Y, Math.Max(ratio > 0 ? height : 0, track.Width * ratio), height);
        }
        // Nothing is drawn at zero progress or while the marquee block is still left of the track.
        if (fill.Width < 1)
        {
            return;
        }
        using (var forepath = Theme.Round(fill, height / 2))
        using (var gradient = new LinearGradientBrush(new RectangleF(track.X - 1, track.Y, track.Width + 2, height), Theme.Pink, Theme.Purple, LinearGradientMode.Horizontal))
        {
            g.FillPath(gradient, forepath);
        }
    }
}
