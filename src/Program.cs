using System.Runtime.InteropServices;
using TalnoTra.Tabs;

namespace TalnoTra;

internal static class Program
{
    // GetAsyncKeyState, not Control.ModifierKeys: the latter keeps a stale value when focus
    // changes process.
    [DllImport("user32.dll")] private static extern short GetAsyncKeyState(int vKey);

    [STAThread]
    private static void Main(string[] args)
    {
        ApplicationConfiguration.Initialize();
        // The optional third argument is a UI scale in percent. "--screenshot-all X 125" gives
        // 125; without it uiScale stays null and the screenshot run uses 100.
        int ui = Array.IndexOf(args, "--screenshot-all");   // --screenshot-all <target> [<scale percent>]
        int? uiScale = ui >= 0 && ui + 2 < args.Length && int.TryParse(args[ui + 2], out int sc)
            ? sc : null;
        // The theme is set up before any window or screenshot, so the shared scaling is in place
        // from the first control created.
        Tabs.Theme.Init(uiScale);

        if (ui >= 0 && ui + 1 < args.Length)
            Environment.Exit(Tabs.Shots.Run(args[ui + 1], uiScale ?? 100));

        // Hold Shift to skip the auto-launch and see the tabs. Read once, at start.
        bool shiftHeld = (GetAsyncKeyState(0x10) & 0x8000) != 0;

        // This matches only when there are exactly two arguments: the command and its pack path or
        // pack id.
        if (args is [("--install-pack" or "--uninstall-pack") and var cmd, _])
            Environment.Exit(PackCli(cmd, args[1]));
        if (args.Length == 2 && args[0] == "--bug-report")
        {
            Console.Error.WriteLine(BugReport.Create(args[1]));
            Environment.Exit(0);
        }
        if (args is ["--apply-pending"])
            Environment.Exit(PendingCli());

        if (args is ["--update" or "--repair", ..])
            Environment.Exit(Updater.Cli(args));
        if (args.Length > 0 && args[0] == "--shader-cache")
            Environment.Exit(ShaderCacheCli(args));
        if (args is ["--play"])
        {
            // Headless, for the native renderer's device-failure fallback: start the game
            // the same way Play does (native if chosen); exit 0 when it ran, 1 when it could
            // not start.
            PlayTab.Headless = true;
            // The failure text goes to the log, not a message box, because a headless run has no
            // window to show it in.
            if (PlayTab.Launch(m =>
                {
                    NativeRenderer.Log("--play: could not start the game: " + m);
                }))
            {
                PlayTab.AfterGame();
                Environment.Exit(0);
            }
            Environment.Exit(1);
        }

        // every start: pending mod pack save edits are finished as soon as they can be
        List<string> saveEdits = ModPack.FinishPending();                       // the mod pack save edits
        SavesTab.AutoApply();                         // restore over the new game's blank save

        // Save-edit results are shown only when the tab window is going to open. On a plain
        // auto-launch start they are not reported.
        if (saveEdits.Count > 0 && (!TalnoTra.Paths.IsInstalled || !Config.Load().SkipLauncher
                                    || shiftHeld))
        {
            DarkBox.Show(string.Join(Environment.NewLine + Environment.NewLine, saveEdits), "TORRINIX Launcher - mod pack save edit");
        }

        // When the auto-launch fails, the error box is shown and execution falls through to open
        // the tab window.
        if (!shiftHeld && !args.Contains("--settings") && !args.Contains("--updated")
            && TalnoTra.Paths.IsInstalled && Config.Load().SkipLauncher)
        {
            if (PlayTab.Launch(err =>
                {
                    DarkBox.Show("Could not start the game: " + err, "TORRINIX Launcher");
                }))
            {
                PlayTab.AfterGame();
                // Return here so the tab window never opens after an auto-launched game.
                return;
            }
        }

        // --settings lands on the Settings tab, --tab <title> on that tab; --updated (the
        // updater's relaunch) reports the update that was installed
        int ti = Array.IndexOf(args, "--tab");
        Application.Run(new MainForm(
            args.Contains("--settings"),
            ti >= 0 && ti + 1 < args.Length ? args[ti + 1] : null,
            args.Contains("--updated")));
        // This runs once the window has closed, covering games started from the Play tab.
        PlayTab.AfterGame();
    }

    // Dev tool: build the native renderer's shader cache file without launching the game.
    //   --shader-cache          build it only when it is missing or the game files changed
    //   --shader-cache --force  rebuild it regardless
    // Exit codes: 0 done (or already there), 1 failed, 2 this build has no native renderer.
    private static int ShaderCacheCli(string[] args)
    {
        NativeRenderer.Log("--shader-cache " + string.Join(' ', args.Skip(1)));
        if (!NativeRenderer.Available)
        {
            NativeRenderer.Log("--shader-cache: this build has no native renderer, nothing to build");
            return 2;
        }
        ShaderCache.Result r = args.Contains("--force")
            ? ShaderCache.Build(TalnoTra.Paths.Assets)
            : ShaderCache.EnsurePresent(TalnoTra.Paths.Assets);
        NativeRenderer.Log("--shader-cache: " + (r.Ok ? "OK " : "FAILED ") + r.Message.Replace('\n', ' '));
        return !r.Ok ? 1 : 0;
    }

    // --apply-pending: finish any pending mod pack save edits, log the outcome to
    // cli-log.txt, exit 1 while one is still pending.
    private static int PendingCli()
    {
        List<string> log = [$"{DateTime.Now:yyyy-MM-dd HH:mm:ss} --apply-pending"];
        log.AddRange(ModPack.FinishPending());
        int left = ModPack.Installed().Count(r => r.PendingSave != null);
        log.Add(left == 0 ? "OK" : $"PENDING: {left}");
        Directory.CreateDirectory(ModPack.Dir);
        File.AppendAllLines(Path.Combine(ModPack.Dir, "cli-log.txt"), log);
        return left != 0 ? 1 : 0;
    }

    /// <summary>
    /// "--install-pack &lt;path&gt;" or "--uninstall-pack &lt;id&gt;". Both append to cli-log.txt
    /// and exit 0 on success and 1 on any exception.
    /// </summary>
    private static int PackCli(string cmd, string arg)
    {
        List<string> log = [$"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {cmd} {arg}"];
        int code;
        try
        {
            // The install path is made absolute before use. On uninstall, an id that is not
            // installed throws and is logged as ERROR.
            if (cmd == "--install-pack")
                log.AddRange(ModPack.Install(Path.GetFullPath(arg), (_, _) => { }, CancellationToken.None));
            else
                log.AddRange(ModPack.Uninstall(
                    ModPack.Installed().FirstOrDefault(r => r.Id == arg)
                        ?? throw new InvalidOperationException("not installed: " + arg),
                    (_, _) => { }));
            log.Add("OK");
            code = 0;
        }
        catch (Exception e)
        {
            log.Add("ERROR: " + e.Message);
            code = 1;
        }
        // The log is written on both success and failure, so every CLI call leaves a record.
        Directory.CreateDirectory(ModPack.Dir);
        File.AppendAllLines(Path.Combine(ModPack.Dir, "cli-log.txt"), log);
        return code;
    }
}
