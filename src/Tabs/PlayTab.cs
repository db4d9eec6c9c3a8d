using System.Diagnostics;

namespace TalnoTra.Tabs;

/// <summary>The Play tab: the launch button, the few settings, and the update area.</summary>
public class PlayTab : ILauncherTab
{
    public string Title => "Play";
    public Control View => root;
    /// <summary>Raised (on the UI thread) when a check or the startup check finds an update.</summary>
    public event Action<Updater.Release>? UpdateFound;
    /// <summary>Raised (on the UI thread) when an update has been applied: the header is refreshed.</summary>
    public event Action? Updated;

    private readonly Panel root = new() { Dock = DockStyle.Fill, BackColor = Theme.Bg };
    private readonly Button play;
    private readonly CheckBox skip = new DarkCheck
    {
        Text = "Skip the launcher next time (hold Shift while starting to bring it back)",
        AutoSize = true,
    };
    private readonly CheckBox checkUpd = new DarkCheck { Text = "Check for updates when the launcher opens", AutoSize = true };
    private readonly Label info = Ui.Text("", smaller: false, maxWidth: 600);
    private readonly Label header = Ui.Text($"Rumble Roses XX Recomp  v{AppVersion.Installed}", smaller: false, maxWidth: 600);
    private readonly FlowLayoutPanel updRow = new()
    {
        AutoSize = true,
        WrapContents = false,
        Margin = new Padding(0, Theme.S(8), 0, 0),
        Visible = false,
    };
    private readonly Label updText = Ui.Text("", smaller: true, maxWidth: 330);
    private readonly Button updBtn;
    private readonly ProgressBar updBar = new PinkBar { Width = Theme.S(540), Height = Theme.S(14), Maximum = 1000, Visible = false };
    private readonly Label updInfo = Ui.Text("", smaller: false, maxWidth: 600);
    private Updater.Release? latest;
    private bool loading;
    private bool updating;

    // The last launch this session, kept for the renderer fallback.
    private static Process? Started;
    /// <summary>True when the game was started on the native renderer.</summary>
    private static bool StartedNative;

    /// <summary>
    /// True when the launcher itself was started from outside (Steam, a
    /// desktop shortcut): it plays the window-end jobs and waits for the game,
    /// because nobody else will.
    /// </summary>
    public static bool Headless;

    public PlayTab()
    {
        var c = Ui.Column();
        c.Controls.Add(header);
        play = new FlatButton
        {
            Kind = BtnKind.Play,
            Text = "Play",
            Width = Theme.S(320), Height = Theme.S(82),
            // The glyph fills its square: it sits tight to the label, and its
            // own margin gap comes off it
            Margin = new Padding(-Theme.S(7), Theme.S(6), 0, Theme.S(8)),
        };
        play.Click += (_, _) => Launch();
        c.Controls.Add(play);

        skip.CheckedChanged += (_, _) =>
        {
            // OnShown sets loading while it fills the boxes from the config. Without this guard,
            // that fill would save the config back and could write the shortcut.
            if (loading) return;
            try
            {
                var cfg = Config.Load();
                cfg.SkipLauncher = skip.Checked;
                cfg.Save();
            }
            catch (Exception ex) { info.Text = "Could not save the launcher settings: " + ex.Message; return; }
            // The shortcut is written only once the setting has saved; a failed save returns
            // above.
            if (skip.Checked) WriteSettingsShortcut();
        };
        checkUpd.CheckedChanged += (_, _) =>
        {
            if (loading) return;
            try
            {
                var cfg = Config.Load();
                cfg.CheckForUpdates = checkUpd.Checked;
                cfg.Save();
            }
            catch (Exception ex) { info.Text = "Could not save the launcher settings: " + ex.Message; }
        };
        c.Controls.Add(skip);
        c.Controls.Add(info);

        updBtn = Ui.Primary(Ui.AutoBtn("Update", async (_, _) => await RunUpdate()));
        updText.ForeColor = Theme.PinkText;
        updText.Margin = new Padding(0, Theme.S(13), Theme.S(10), 0);
        updRow.Controls.AddRange(new Control[]
        {
            updText, updBtn,
            Ui.AutoBtn("What's new", (_, _) => OpenUrl(latest?.Page ?? "https://updates.example/releases/latest")),
        });
        c.Controls.Add(updRow);
        c.Controls.Add(updBar);
        c.Controls.Add(updInfo);
        c.Controls.Add(Ui.Head("Updates"));
        c.Controls.Add(checkUpd);
        c.Controls.Add(Ui.AutoBtn("Check now", async (_, _) => await CheckForUpdates(manual: true)));

        root.Controls.Add(c);
        // Added last, so it lies behind the content
        root.Controls.Add(new PlayBanner());
    }

    /// <summary>Design preview only: shows how an update looks.</summary>
    internal void PreviewUpdate()
    {
        updText.Text = "Update available: v9.9 (you have v" + AppVersion.Installed + ")";
        updRow.Visible = true;
        updBar.Visible = true;
        updBar.Value = 420;
        updInfo.Text = "Downloading RumbleRosesXX-Recomp-v9.9.zip...";
    }

    public void OnShown()
    {
        // Guards the CheckedChanged handlers against the programmatic fill below.
        loading = true;
        var cfg = Config.Load();
        skip.Checked = cfg.SkipLauncher;
        checkUpd.Checked = cfg.CheckForUpdates;
        loading = false;
        // Play stays off while an update or repair holds the updating flag.
        play.Enabled = Paths.IsInstalled && !updating;
        info.Text = Paths.IsInstalled ? "" :
            "Game files are not installed yet: open the Setup tab and choose your ISO.";
        UpdatePlayText();
    }

    /// <summary>Play reflects the renderer choice: the player sees what will run.</summary>
    private void UpdatePlayText()
    {
        play.Text = NativeRenderer.Selected ? "Play (Native renderer)" : "Play";
    }

    // ---- update check / update --------------------------------------------

    /// <summary>Fetches the top release. Manual checks report problems in the Updates area.</summary>
    public async Task CheckForUpdates(bool manual)
    {
        // An update or repair owns the update area, so a check during one does nothing.
        if (updating) return;
        if (manual) updInfo.Text = "Checking...";
        try
        {
            latest = await Updater.FetchLatest();
            if (latest.IsNewer)
            {
                updText.Text = $"Update available: v{latest.Version} (you have v{AppVersion.Installed})";
                updRow.Visible = true;
                updInfo.Text = latest.Game == null ? "This release has no game zip; use \"What's new\"." : "";
                // The Update button works only with a game zip; RunUpdate also returns when Game
                // is null.
                updBtn.Enabled = latest.Game != null;
                UpdateFound?.Invoke(latest);
            }
            else if (manual)
                updInfo.Text = $"Up to date (v{AppVersion.Installed}; latest release v{latest.Version}).";
        }
        catch (Exception e)
        {
            // Automatic checks fail silently; only a manual check reports the error.
            if (manual) updInfo.Text = "Could not check for updates: " + e.Message;
        }
    }

    /// <summary>
    /// Fetches program files the installed version needs but the previous
    /// update skipped.
    /// </summary>
    public async Task RepairMissing()
    {
        // Shares the updating flag with RunUpdate, so the two never run together.
        if (updating || !Updater.NeedsRepair) return;
        updating = true;
        play.Enabled = false;
        try
        {
            updInfo.Text = "Fetching program files the previous update skipped...";
            var r = await Updater.RepairFromRelease();
            // A null result or zero replaced files leaves the area blank.
            updInfo.Text = r == null ? "" : r.Replaced > 0
                ? $"Added {r.Replaced} missing program files."
                : "";
        }
        catch (Exception e) { updInfo.Text = "Could not fetch the missing program files: " + e.Message; }
        finally
        {
            updating = false;
            play.Enabled = Paths.IsInstalled;
        }
    }

    private async Task RunUpdate()
    {
        // Taken into a local so a later check replacing latest can't change the release halfway
        // through this update.
        var rel = latest;
        // An update or repair already running owns the updating flag, so this click does nothing.
        if (rel?.Game == null || updating) return;
        if (Updater.GameRunning())
        { updInfo.Text = "Close the game first."; return; }
        if (DarkBox.Show(
                $"Download v{rel.Version} ({rel.Game.Size / 1048576.0:0} MB) and replace the changed program files?\n\n" +
                "Your settings (game\\RumbleRosesReX.toml), saves, mods and game files are not touched. Replaced files are kept in update-backups.",
                "Update", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK)
            return;

        updating = true;
        updBtn.Enabled = play.Enabled = false;
        updBar.Visible = true;
        updBar.Value = 0;
        try
        {
            // Progress<T> created here posts each report back to the UI thread, so the bar can be
            // set from the download. The fraction 0..1 is scaled to the bar's Maximum of 1000 and
            // clamped, because ProgressBar.Value throws outside its range; 0.42 gives 420.
            var prog = new Progress<double>(f => updBar.Value = (int)Math.Clamp(f * 1000, 0, 1000));
            updInfo.Text = "Downloading " + rel.Game.Name + "...";
            string zip = await Updater.Download(rel.Game, prog, CancellationToken.None);       // SHA-256 already checked
            updInfo.Text = "SHA-256 ok. Replacing files...";
            // Apply runs on a pool thread so the window keeps painting while files are replaced.
            var result = await Task.Run(() => Updater.Apply(zip, rel.Tag, false));
            // Downloads are cleared only after a successful apply; on an exception the zip stays.
            Updater.CleanDownloads();
            updRow.Visible = false;
            // A non-null RestartExe means the new launcher did the replacing. It is started with
            // --updated and this one exits, leaving the rest of this method unrun.
            if (result.RestartExe != null)
            {
                // the new launcher did the replacing: run it and step aside
                Process.Start(new ProcessStartInfo(result.RestartExe, "--updated") { WorkingDirectory = Paths.Root, UseShellExecute = false });
                Application.Exit();
                return;
            }
            updInfo.Text = result.Log.LastOrDefault() ?? $"Updated to v{rel.Version}.";
            header.Text = $"Rumble Roses XX Recomp  v{AppVersion.Installed}";
            Updated?.Invoke();
        }
        catch (Exception e) { updInfo.Text = "Update failed: " + e.Message; updBtn.Enabled = true; }
        finally
        {
            // Reset on every path. The Update button comes back only through the failure branch,
            // because after success the row is hidden.
            updating = false;
            updBar.Visible = false;
            play.Enabled = Paths.IsInstalled;
        }
    }

    /// <summary>
    /// UseShellExecute must be true for a URL to open in the default browser on .NET.
    /// </summary>
    private static void OpenUrl(string url) => Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });

    /// <summary>Writes a batch file next to the exe that opens the launcher's settings.</summary>
    private static void WriteSettingsShortcut()
    {
        // A failure here is ignored; the setting itself is already saved.
        try
        {
            // %~dp0 is the batch file's own folder, so it finds the exe beside it wherever the
            // folder is moved. The empty "" is the window title that start takes from its first
            // quoted argument.
            File.WriteAllText(Path.Combine(Paths.Root, "Launcher Settings.bat"),
                "@echo off\r\nstart \"\" \"%~dp0TORRINIX Launcher.exe\" --settings\r\n");
        }
        catch { }
    }

    // ---- what happens after the last window closes -------------------------

    /// <summary>
    /// After the last window closes: on a native launch, waits for the game
    /// and falls back to the Emulated renderer if the native one could not
    /// start; when the launcher was started from outside, waits out the game.
    /// A pending mod-pack save edit is then played once the game has closed.
    /// </summary>
    public static void AfterGame()
    {
        // Nothing was launched this session, so there is nothing to wait for.
        if (Started == null) return;
        if (StartedNative)
        {
            // Headless passes no question, so no dialog opens when nobody is at the window.
            Func<bool>? ask = Headless ? null : () =>
                DarkBox.Show(NativeRenderer.DeviceFailedText,
                    "TORRINIX Launcher - native renderer", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes;
            var emu = NativeRenderer.WaitAndFallBack(Started, ask);
            // From here on, the waits follow the emulated process that replaced the native one.
            if (emu != null) { Started = emu; StartedNative = false; }
        }
        if (Headless)
        {
            // An error while waiting must not stop the pending save step below.
            try { Started.WaitForExit(); } catch { }
        }
        if (!ModPack.Installed().Any(r => r.PendingSave != null)) return;
        // the game writes savegame.txt just before it closes: wait for it,
        // then give the write a moment to finish
        try { Started.WaitForExit(); Thread.Sleep(1500); } catch { return; }
        var notes = ModPack.FinishPending();
        if (notes.Count > 0)
            DarkBox.Show(string.Join(Environment.NewLine + Environment.NewLine, notes),
                "TORRINIX Launcher - mod pack save edit", MessageBoxButtons.OK, MessageBoxIcon.None);
    }

    /// <summary>
    /// Starts the game and remembers the process for the renderer fallback.
    /// On failure the reason goes to fail();
    /// true on a successful start.
    /// </summary>
    public static bool Launch(Action<string>? fail = null, IWin32Window? owner = null)
    {
        if (!Paths.IsInstalled) { fail?.Invoke("Game files are not installed."); return false; }
        // Adds readback_resolve = "some" to the game's toml when an older
        // install lacks it.
        try
        {
            var toml = new Toml();
            // The key is added only when absent, so a value already in the toml is kept. A failure
            // is only logged and the launch goes on.
            if (toml.Get("readback_resolve") == null) { toml.SetStr("readback_resolve", "some"); toml.Save(); }
        }
        catch (Exception e) { NativeRenderer.Log("could not add readback_resolve to the toml: " + e.Message); }
        try
        {
            if (NativeRenderer.Selected)
            {
                // Native starts only once the shader cache is built. On a
                // build failure the Emulated renderer starts instead.
                string? fallback = Headless
                    ? NativeRenderer.PrepareCache(null)          // no window to stand on
                    : CacheBuildDialog.Run(owner);
                // A non-null result is the reason the cache build failed; the game then starts
                // Emulated.
                if (fallback != null)
                {
                    if (!Headless)                               // a shortcut can't be standing to answer its popup
                        DarkBox.Show(NativeRenderer.FallbackText(fallback),
                            "TORRINIX Launcher", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    Started = NativeRenderer.LaunchEmulated();
                    StartedNative = false;
                }
                else
                {
                    // When NativeRenderer.KeyMissing, SetChoice(true) runs before the native
                    // start.
                    if (NativeRenderer.KeyMissing) NativeRenderer.SetChoice(true);
                    Started = NativeRenderer.Launch();
                    StartedNative = true;
                    NativeRenderer.Log("game started on the native renderer");
                }
            }
            else
            {
                Started = NativeRenderer.Launch();     // Emulated: everything stays as it was
                StartedNative = false;
            }
            // Also true when the game started on the Emulated fallback.
            return true;
        }
        catch (Exception e) { fail?.Invoke(e.Message); return false; }
    }

    private void Launch()
    {
        // Only a successful start closes the launcher; on failure the reason stays in info.
        if (Launch(m => info.Text = "Could not start the game: " + m, root.FindForm()))
            Application.Exit();
    }

}
