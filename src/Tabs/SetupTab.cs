namespace TalnoTra.Tabs;

/// <summary>The Setup tab: import the game from the disc image (or verify and repair it), and import DLC.</summary>
public class SetupTab : ILauncherTab
{
    public string Title => "Setup";
    public Control View => root;
    /// <summary>Raised after an import, so the window refreshes what it shows.</summary>
    public event Action? InstallChanged;

    readonly Panel root = new() { Dock = DockStyle.Fill, BackColor = Theme.Bg };
    readonly Label state = Ui.Text("");
    readonly Label status = Ui.Text("");
    readonly Label current = Ui.Text("", smaller: true);
    readonly PinkBar bar = new() { Width = Theme.S(540), Height = Theme.S(18), Maximum = 1000 };
    readonly Button isoBtn, dlcBtn, cancelBtn;
    CancellationTokenSource? cts;

    public SetupTab()
    {
        var c = Ui.Column();
        c.Controls.Add(Ui.Head("Game files"));
        state.ForeColor = Theme.PinkText;
        c.Controls.Add(state);
        c.Controls.Add(Ui.Text("The recomp plays the game from your own copy: choose the disc image (ISO) of your Rumble Roses XX disc " +
            "and its files are copied into the game folder. Choosing it again later checks every file and repairs the ones that differ. " +
            "DLC you own can be imported from a folder of its packages."));
        var row = new FlowLayoutPanel { AutoSize = true, Margin = new Padding(0, Theme.S(8), 0, 0) };
        row.Controls.Add(isoBtn = Ui.Primary(Ui.AutoBtn("Choose your ISO...", async (_, _) => await ChooseIso())));
        row.Controls.Add(dlcBtn = Ui.AutoBtn("Import DLC...", async (_, _) => await ChooseDlc()));
        row.Controls.Add(cancelBtn = Ui.Btn("Cancel", (_, _) => cts?.Cancel(), 90));
        cancelBtn.Enabled = false;
        c.Controls.Add(row);
        c.Controls.Add(bar);
        c.Controls.Add(current);
        c.Controls.Add(status);
        root.Controls.Add(c);
    }

    public void OnShown()
    {
        state.Text = Paths.IsInstalled
            ? "The game is installed. Choose your ISO again to verify and repair the game files."
            : "The game is not installed yet: choose your ISO.";
    }

    async Task ChooseIso()
    {
        using var d = new OpenFileDialog { Title = "Choose your Rumble Roses XX disc image", Filter = "Disc image (*.iso)|*.iso|All files|*.*" };
        if (d.ShowDialog() != DialogResult.OK) return;
        bool repair = Paths.IsInstalled;
        await Run((p, ct) =>
        {
            Setup.ImportIso(d.FileName, p, ct, repair);
            return (repair ? "Game files verified and repaired." : "The game is installed.") + Setup.BuildShaderCacheAfterImport(p, ct);
        });
    }

    async Task ChooseDlc()
    {
        using var d = new FolderBrowserDialog { Description = "Choose the folder with your DLC packages" };
        if (d.ShowDialog() != DialogResult.OK) return;
        await Run((p, ct) => string.Join("\n", Setup.ImportDlc(d.SelectedPath, p, ct)), "Cancelled. Choose the DLC folder again to finish the import.");
    }

    async Task Run(Func<IProgress<(string, double)>, CancellationToken, string> work, string cancelled = "Cancelled. Choose your ISO again to finish the import.")
    {
        cts = new CancellationTokenSource();
        isoBtn.Enabled = dlcBtn.Enabled = false;
        cancelBtn.Enabled = true;
        status.Text = "";
        // Made on the UI thread, so the worker's reports update the controls there.
        var progress = new Progress<(string Name, double Fraction)>(p =>
        {
            bar.Value = (int)Math.Clamp(p.Fraction * 1000, 0, 1000);
            current.Text = p.Name;
        });
        try { status.Text = await Task.Run(() => work(progress, cts.Token)); }
        catch (OperationCanceledException) { status.Text = cancelled; }
        catch (Exception e) { status.Text = e.Message; }
        finally
        {
            cts = null;
            isoBtn.Enabled = dlcBtn.Enabled = true;
            cancelBtn.Enabled = false;
            bar.Value = 0;
            current.Text = "";
            InstallChanged?.Invoke();
        }
    }
}
