namespace TalnoTra.Tabs;

/// <summary>The Settings tab: the renderer, the native renderer's GPU, and the bug report.</summary>
public class SettingsTab : ILauncherTab
{
    public string Title => "Settings";
    public Control View => root;

    readonly Panel root = new() { Dock = DockStyle.Fill, BackColor = Theme.Bg };
    readonly DarkCombo renderer = new() { Width = Theme.S(320) };
    readonly Label rendererNote = Ui.Text("", smaller: true);
    readonly DarkCombo adapter = new() { Width = Theme.S(320) };
    readonly Label adapterHint = Ui.Text("", smaller: true);
    readonly Label info = Ui.Text("");
    readonly ToolTip tip = DarkTip.Create();
    bool loading;

    public SettingsTab()
    {
        var c = Ui.Column();
        c.Controls.Add(Ui.Head("Renderer"));
        renderer.Items.AddRange(["Native", "Emulated"]);
        renderer.SelectedIndexChanged += (_, _) => Write(() => NativeRenderer.SetChoice(renderer.SelectedIndex == 0));
        c.Controls.Add(renderer);
        c.Controls.Add(rendererNote);
        c.Controls.Add(Ui.Head("GPU for the native renderer"));
        adapter.SelectedIndexChanged += (_, _) => Write(() =>
        {
            var toml = new Toml();
            if (adapter.SelectedIndex <= 0) toml.SetLine(Gpu.TomlKey, "");
            else toml.SetStr(Gpu.TomlKey, (string)adapter.SelectedItem!);
            toml.Save();
            adapterHint.Text = "";
        });
        c.Controls.Add(adapter);
        c.Controls.Add(adapterHint);
        c.Controls.Add(Ui.Head("Problems?"));
        var report = Ui.AutoBtn("Create bug report", (_, _) => CreateReport());
        c.Controls.Add(report);
        info.ForeColor = Theme.PinkText;
        c.Controls.Add(info);
        tip.SetToolTip(renderer, "Native draws with your graphics card directly and is faster; Emulated runs everywhere. " +
            "The game goes back to Emulated by itself when Native can't start.");
        tip.SetToolTip(adapter, "Which graphics card the native renderer uses. Automatic lets the game choose.");
        tip.SetToolTip(report, "Makes a zip of the game and launcher logs and settings on your Desktop, with your user name taken out.");
        root.Controls.Add(c);
    }

    public void OnShown()
    {
        loading = true;
        try
        {
            info.Text = "";
            renderer.SelectedIndex = NativeRenderer.Chosen ? 0 : 1;
            renderer.Enabled = NativeRenderer.Available;
            rendererNote.Text = NativeRenderer.Available ? "" : "This game build has no native renderer, so the game runs on Emulated.";
            var names = Gpu.AdapterNames();
            string? configured = new Toml().Get(Gpu.TomlKey);
            adapter.Items.Clear();
            adapter.Items.Add("Automatic");
            foreach (var n in names) adapter.Items.Add(n);
            adapter.SelectedIndex = configured != null && names.Contains(configured) ? names.IndexOf(configured) + 1 : 0;
            adapterHint.Text = configured != null && !names.Contains(configured)
                ? $"The settings name the GPU \"{configured}\", which this PC does not have: the native renderer chooses one itself."
                : "";
        }
        finally { loading = false; }
    }

    void Write(Action change)
    {
        if (loading) return;
        try { change(); info.Text = "Saved."; }
        catch (Exception e) { info.Text = "Could not save the game settings: " + e.Message; }
    }

    void CreateReport()
    {
        try { DarkBox.Show("Bug report saved:\n" + BugReport.Create(), "TORRINIX Launcher"); }
        catch (Exception e) { info.Text = "Could not create the bug report: " + e.Message; }
    }
}
