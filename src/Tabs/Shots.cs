using System.Drawing.Imaging;

namespace TalnoTra.Tabs;

/// <summary>--screenshot-all: a PNG of the window on every tab, then the update and shader-cache previews, for the design.</summary>
public static class Shots
{
    /// <returns>0 when every picture was written, 1 (with the reason on stderr) otherwise</returns>
    public static int Run(string folder, int scale)
    {
        try
        {
            Directory.CreateDirectory(folder);
            using var form = new MainForm(false, preview: true);
            form.Show();
            for (int i = 0; i < form.Tabs.Count; i++)
            {
                form.Nav.SelectedIndex = i;
                Save(form, Path.Combine(folder, $"{i + 1}-{form.Tabs[i].Title.Replace(' ', '-').ToLowerInvariant()}.png"));
            }
            form.Nav.SelectedIndex = 0;
            ((PlayTab)form.Tabs[0]).PreviewUpdate();
            Save(form, Path.Combine(folder, $"{form.Tabs.Count + 1}-play-update.png"));
            using var dialog = CacheBuildDialog.Preview();
            dialog.StartPosition = FormStartPosition.CenterScreen;
            dialog.Show();
            Save(dialog, Path.Combine(folder, $"{form.Tabs.Count + 2}-shader-cache.png"));
            return 0;
        }
        catch (Exception e)
        {
            Console.Error.WriteLine($"--screenshot-all at {scale}%: {e.Message}");
            return 1;
        }
    }

    static void Save(Form f, string path)
    {
        // Painted for real on the display, then read back from the screen.
        f.Activate();
        for (int i = 0; i < 10; i++) { Application.DoEvents(); Thread.Sleep(30); }
        using var bmp = new Bitmap(f.Width, f.Height);
        using (var g = Graphics.FromImage(bmp)) g.CopyFromScreen(f.Location, Point.Empty, f.Size);
        bmp.Save(path, ImageFormat.Png);
    }
}
