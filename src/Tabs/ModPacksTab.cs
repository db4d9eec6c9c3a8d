/*
 * Lists installed mod packs and runs install or uninstall on a worker thread. OnShown shows any
 * messages returned by ModPack.FinishPending, then rebuilds the list and the button states from
 * ModPack.Installed(). InstallPack and RemovePack confirm with the user and hand their work to
 * Run. Run owns the cancellation source, disables the buttons, relays progress to the bar and
 * calls OnShown again when it finishes. While a job runs, the cts field also serves as the busy
 * flag.
 */
using System.Diagnostics;
using System.Windows.Forms;

namespace TalnoTra.Tabs;

/// <summary>
/// Install and remove .rrxxpack mod packs: users receive one file and get
/// a working mod, with an uninstall that puts back what was changed (mods,
/// game settings, save slots).
/// </summary>
public class ModPacksTab : ILauncherTab
{
    readonly Panel root;
    readonly ListBox list;
    readonly Label status;
    readonly Label current;
    readonly ProgressBar bar;
    readonly Button installBtn, removeBtn, cancelBtn;
    /// <summary>
    /// Kept in the same order as the list items, so a selected index maps straight to its record.
    /// </summary>
    List<ModPack.Record> installed = new();
    /// <summary>
    /// Non-null only while Run is working. OnShown checks it, and the Cancel button uses it.
    /// </summary>
    CancellationTokenSource? cts;

    public string Title => "Mod packs";
    public Control View => root;

    public ModPacksTab()
    {
        root = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = Theme.Bg };
        list = new DarkList { Width = Theme.S(560), Height = Theme.S(120) };
        status = Ui.Text("");
        current = Ui.Text("");
        // progress bar (0 to 1000), current step below
        bar = new PinkBar { Width = Theme.S(540), Height = Theme.S(18), Maximum = 1000 };

        var col = Ui.Column();
        status.ForeColor = Theme.PinkText;
        col.Controls.Add(status);
        col.Controls.Add(Ui.Text("A mod pack (.rrxxpack) holds only the changes: the launcher rebuilds its files from your own game files " +
            "(the ISO you chose in Setup), so it first checks that your ISO is the right version. Everything it changes is recorded and can be " +
            "removed again with Uninstall. Close the game before installing or removing a pack."));
        col.Controls.Add(Ui.Head("Installed"));
        col.Controls.Add(list);

        var buttons = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.LeftToRight, Margin = new Padding(0, Theme.S(8), 0, 0) };
        installBtn = Ui.Primary(Ui.Btn("Install a pack...", async (_, _) => await InstallPack(), 150));
        removeBtn = Ui.Btn("Uninstall selected", async (_, _) => await RemovePack(), 150);
        // cts?.Cancel does nothing when no job is running.
        cancelBtn = Ui.Btn("Cancel", (_, _) => cts?.Cancel(), 90);
        cancelBtn.Enabled = false;
        buttons.Controls.Add(installBtn);
        buttons.Controls.Add(removeBtn);
        buttons.Controls.Add(cancelBtn);
        col.Controls.Add(buttons);
        col.Controls.Add(bar);
        col.Controls.Add(current);

        root.Controls.Add(col);
    }

    public void OnShown()
    {
        // Skips the reload while a job is running so the list and buttons stay as Run set them.
        if (cts != null)
        {
            return;
        }
        var done = ModPack.FinishPending();
        installed = ModPack.Installed();
        list.Items.Clear();
        foreach (var rec in installed)
        {
            // A record with PendingSave still needs the user to save in the game once, so the line
            // says so.
            list.Items.Add($"{rec.Title}  (version {rec.PackVersion}, installed {rec.Installed})" + (rec.PendingSave != null ? "  - one more step: play once and save in the game" : ""));
        }
        if (list.Items.Count > 0)
        {
            list.SelectedIndex = 0;
        }
        installBtn.Enabled = Paths.IsInstalled;
        removeBtn.Enabled = installed.Count > 0;
        // Status precedence: "game not installed" comes first, then FinishPending messages, and
        // the "none installed" text is shown only when the status is blank, so it never overwrites
        // Run's result text.
        if (!Paths.IsInstalled)
        {
            status.Text = "Install the game first (Setup tab: choose your ISO).";
        }
        else if (done.Count > 0)
        {
            status.Text = string.Join(" ", done);
        }
        else if (installed.Count == 0 && status.Text.Length == 0)
        {
            status.Text = "No mod packs installed.";
        }
    }

    /// <summary>
    /// Only detects a process with exactly this name.
    /// </summary>
    static bool GameRunning() => Process.GetProcessesByName("rumble_roses_xx").Length > 0;

    async Task Run(Func<Action<string, double>, CancellationToken, List<string>> work)
    {
        // The check comes before cts is created, so a refusal leaves the buttons and the busy flag
        // untouched.
        if (GameRunning())
        {
            status.Text = "The game is running: close it first.";
            return;
        }
        cts = new CancellationTokenSource();
        installBtn.Enabled = removeBtn.Enabled = false;
        cancelBtn.Enabled = true;
        status.Text = "";
        // Progress is created on the UI thread and posts its callback back there. The fraction is
        // scaled to the bar's 0 to 1000 range, so 0.37 becomes 370 and anything above 1 is clamped
        // to 1000.
        IProgress<(string Name, double Fraction)> progress = new Progress<(string Name, double Fraction)>(p => {
            bar.Value = (int)Math.Clamp(p.Fraction * 1000, 0, 1000);
            current.Text = p.Name;
        });
        try
        {
            // The work runs on the thread pool. Its progress delegate forwards each (name,
            // fraction) pair into progress, and it receives the token for cancellation.
            var notes = await Task.Run(() => work((name, f) => progress.Report((name, f)), cts.Token));
            // Blank notes are dropped so the status has no empty lines.
            status.Text = string.Join("\n", notes.Where(l => l.Length > 0));
        }
        catch (OperationCanceledException)
        {
            status.Text = "Cancelled. If files were already written, the pack shows as installed: Uninstall it to undo, then install again.";
        }
        catch (Exception ex)
        {
            status.Text = ex.Message;
        }
        finally
        {
            // cts is cleared before OnShown so OnShown's busy check lets the reload run; OnShown
            // then re-enables the buttons.
            cts = null;
            cancelBtn.Enabled = false;
            bar.Value = 0;
            current.Text = "";
            OnShown();
        }
    }

    Task InstallPack()
    {
        using var dialog = new OpenFileDialog { Title = "Choose a mod pack", Filter = "Mod pack (*.rrxxpack)|*.rrxxpack|All files|*.*" };
        if (dialog.ShowDialog() != DialogResult.OK)
        {
            return Task.CompletedTask;
        }
        var path = dialog.FileName;
        try
        {
            // The pack is opened here only to read its header for the confirmation. The reader is
            // disposed before Run, and Install opens the file again by path.
            using var pack = new ModPack.Reader(path);
            var head = pack.Head;
            var total = head.Files.Sum(f => f.Size);
            // The size is shown in decimal gigabytes: 2,500,000,000 bytes prints as "2.5 GB".
            if (DarkBox.Show($"{head.Title}\nversion {head.PackVersion}\n\n{head.Description}\n\n" +
                $"Writes {head.Files.Count} files ({total / 1e9:0.0} GB) into mods\\ and saves\\" +
                (head.Toml.Count > 0 ? ", sets " + string.Join(", ", head.Toml.Keys) : "") +
                (head.Save != null ? $" and fills {head.Save.Regions.Count} save slots (created wrestlers and movesets) in every profile" : "") +
                ".\nAll of it can be undone with Uninstall.\n\nInstall now?",
                "Install mod pack", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            {
                return Task.CompletedTask;
            }
        }
        catch (Exception ex)
        {
            // A file that cannot be read as a pack shows the reader's error, and nothing is
            // installed.
            status.Text = ex.Message;
            return Task.CompletedTask;
        }
        return Run((p, ct) => ModPack.Install(path, p, ct));
    }

    Task RemovePack()
    {
        // Index is -1 when nothing is selected; checking against installed.Count also guards a
        // list that has drifted from the records.
        if (list.SelectedIndex < 0 || list.SelectedIndex >= installed.Count)
        {
            return Task.CompletedTask;
        }
        var rec = installed[list.SelectedIndex];
        if (DarkBox.Show($"Uninstall \"{rec.Title}\"?\n\nIts files are removed, anything it replaced is put back, " +
            "its game settings are restored and its save slots get their old contents back (the rest of your save stays as it is).",
            "Uninstall mod pack", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
        {
            return Task.CompletedTask;
        }
        // The token is not passed on, so an uninstall runs to its end once started.
        return Run((p, _) => ModPack.Uninstall(rec, p));
    }
}
