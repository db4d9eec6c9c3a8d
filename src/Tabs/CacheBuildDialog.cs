/*
 * Runs the shader-cache build on a worker thread behind a modal dialog the user cannot close, and
 * hands back the outcome. Run does nothing when ShaderCache.Current is set. Otherwise ShowDialog
 * blocks while OnShown starts NativeRenderer.PrepareCache, streams its progress strings into the
 * status label and closes the form when the task ends. That leaves the result in failed for Run to
 * return.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace TalnoTra.Tabs;

// Shown while the shader cache builds from the user's own game files. A build that
// throws falls back to emulated rendering.
internal sealed class CacheBuildDialog : Form
{
    readonly Label line = new() { Text = "Starting...", AutoSize = false, AutoEllipsis = true, UseMnemonic = false,
        Font = Theme.Font(9f), ForeColor = Theme.Muted, Size = new(Theme.S(440), Theme.S(22)), Margin = new(0, Theme.S(2), 0, 0) };
    /// <summary>
    /// Null after a successful build, or the message PrepareCache returned or the exception
    /// message; Run returns it once the dialog closes.
    /// </summary>
    string? failed;

    CacheBuildDialog(bool preview = false)
    {
        Text = "Rumble Roses XX - native renderer";
        FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = MinimizeBox = false;
        // With no control box the user cannot dismiss the dialog, so only the Close in OnShown
        // ends it.
        ControlBox = false; StartPosition = FormStartPosition.CenterParent;
        AutoScaleMode = AutoScaleMode.None; Theme.DarkWindow(this);

        var pad = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true,
            BackColor = Theme.Bg, Padding = new(Theme.S(24), Theme.S(18), Theme.S(24), Theme.S(18)), Location = Point.Empty };
        pad.Controls.Add(Ui.Head("Preparing the native renderer"));
        pad.Controls[0]!.Margin = new(0, 0, 0, Theme.S(6));
        pad.Controls.Add(Ui.Text("Building the shader cache from your game files. This only happens once (and again after an update).", false, 440));
        pad.Controls.Add(new PinkBar { Style = ProgressBarStyle.Marquee, Width = Theme.S(440), Height = Theme.S(14), Margin = new(0, Theme.S(12), 0, Theme.S(6)) });
        pad.Controls.Add(line);
        Controls.Add(pad); ClientSize = pad.GetPreferredSize(Size.Empty);

        // Preview returns before Shown is hooked, so no build starts and the sample line just
        // stays on screen.
        if (preview) { line.Text = "317 containers (pass 2 of 3: compiling pixel shaders)"; return; }
        Shown += OnShown;
    }

    // Shows the dialog in its build-time state without building.
    internal static Form Preview() => new CacheBuildDialog(preview: true);

    // Returns null on success, or the failure message. A current cache skips the dialog.
    public static string? Run(IWin32Window? owner = null)
    {
        if (ShaderCache.Current) return null;
        using var d = new CacheBuildDialog();
        d.ShowDialog(owner);
        return d.failed;
    }

    async void OnShown(object? sender, EventArgs e)
    {
        // Created on the UI thread inside the Shown handler, so Progress posts each report back to
        // that thread and the label can be set directly.
        var progress = new Progress<string>(s =>
        {
            // Long reports are cut, so a 100-character string shows its first 90 characters plus
            // "...".
            line.Text = s.Length > 90 ? s[..90] + "..." : s;
        });
        // PrepareCache's return value becomes failed; if it throws instead, the exception message
        // is kept and rendering switches to emulated before the dialog closes.
        try { failed = await Task.Run(() => NativeRenderer.PrepareCache(progress)); }
        catch (Exception ex) { failed = ex.Message; NativeRenderer.UseEmulated(); }
        Close();
    }
}
