/*
 * Builds an owner-drawn ToolTip in the theme colours. The Popup handler sizes the tip by measuring
 * its text word-wrapped to at most S(360) wide and adding padding, and the Draw handler paints
 * that area, outlines it in pink and draws the text inside it.
 */
using System.Drawing;
using System.Windows.Forms;

namespace TalnoTra.Tabs;

/// <summary>Dark tooltips: the stock ones are light grey and stand out badly.</summary>
public static class DarkTip
{
    public static ToolTip Create()
    {
        var tip = new ToolTip { OwnerDraw = true, BackColor = Theme.Surface2, ForeColor = Theme.Ink };
        tip.Popup += (_, e) => {
            var size = TextRenderer.MeasureText(tip.GetToolTip(e.AssociatedControl), Theme.Body, new Size(Theme.S(360), 0), TextFormatFlags.WordBreak);
            // The S(20) and S(14) added here are exactly twice the S(10) and S(7) inset used in
            // Draw, so the wrapped text fits inside the padded box.
            e.ToolTipSize = new Size(size.Width + Theme.S(20), size.Height + Theme.S(14));
        };
        tip.Draw += (_, e) => {
            using (var back = new SolidBrush(Theme.Surface2))
            {
                e.Graphics.FillRectangle(back, e.Bounds);
            }
            using (var border = new Pen(Theme.Pink))
            {
                // Width - 1 and Height - 1 keep the right and bottom edges of the outline inside
                // the bounds.
                e.Graphics.DrawRectangle(border, 0, 0, e.Bounds.Width - 1, e.Bounds.Height - 1);
            }
            var text = Rectangle.Inflate(e.Bounds, -Theme.S(10), -Theme.S(7));
            TextRenderer.DrawText(e.Graphics, e.ToolTipText, Theme.Body, text, Theme.Ink, TextFormatFlags.WordBreak);
        };
        return tip;
    }
}
