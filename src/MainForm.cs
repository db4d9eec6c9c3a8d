/*
 * Builds the launcher window: a fixed list of tabs is registered with a NavHost, each with a glyph
 * picked by its title, and selecting a tab calls that tab's OnShown. When the window is first
 * shown, it picks the start tab from the install state and the constructor flags, then either
 * reports a finished update or starts an update check. Events from the Play tab rewrite the window
 * title. In preview mode the window does not take focus and the Shown handler does nothing.
 */
using TalnoTra.Tabs;

namespace TalnoTra;

internal class MainForm : Form
{
    private readonly bool preview;
    // preview window (screenshots): shown without taking the focus
    protected override bool ShowWithoutActivation => preview;
    // the tab host, for the screenshot tool (Tabs.Shots)
    internal NavHost Nav => nav;
    internal IReadOnlyList<ILauncherTab> Tabs => tabs;

    private readonly List<ILauncherTab> tabs = [];
    private readonly NavHost nav = new();

    public MainForm(bool startOnSettings, string? startTab = null, bool updated = false, bool preview = false)
    {
        this.preview = preview;
        Text = "Rumble Roses XX Recomp - Launcher";
        AutoScaleMode = AutoScaleMode.None;
        Theme.DarkWindow(this);
        ClientSize = new Size(Theme.S(940), Theme.S(640));
        StartPosition = FormStartPosition.CenterScreen;
        MinimumSize = SizeFromClientSize(new Size(Theme.S(780), Theme.S(540)));

        var setup = new SetupTab();
        var play = new PlayTab();

        // The order is relied on: Play at index 0 is the default start tab, index 1 must be
        // Settings for startOnSettings, and the nav indexes match this list because the tabs are
        // added in this order.
        tabs.AddRange([play, new SettingsTab(), new ModsTab(), new ModPacksTab(), new AttireTab(), new SavesTab(), setup]);
        play.UpdateFound += r => Text = "Rumble Roses XX Recomp - Launcher  (update available: v" + r.Version + ", see Play)";
        play.Updated += () => Text = "Rumble Roses XX Recomp - Launcher";

        foreach (ILauncherTab t in tabs)
            nav.Add(t.Title, Glyph(t.Title), t.View, t is not (PlayTab or AttireTab));
        // Works because nav indexes and tabs indexes line up one to one.
        nav.SelectedIndexChanged += (_, _) => tabs[nav.SelectedIndex].OnShown();
        Controls.Add(nav);
        Theme.DarkScroll(this);

        // After an install or uninstall, the tab on screen reloads its view.
        setup.InstallChanged += () => tabs[nav.SelectedIndex].OnShown();
        Shown += (_, _) =>
        {
            // Preview windows select no tab, show no dialogs and start no update check.
            if (preview) return;
            int start = 0;
            // Examples: not installed selects Setup (index 6). Installed with startOnSettings
            // selects 1. Otherwise an unmatched or null startTab leaves Play (0), since
            // Equals(null) is false.
            if (!Paths.IsInstalled) start = tabs.IndexOf(setup);
            else if (startOnSettings) start = 1;
            else
            {
                int i = tabs.FindIndex(t => t.Title.Equals(startTab, StringComparison.OrdinalIgnoreCase));
                if (i >= 0) start = i;
            }
            nav.SelectedIndex = start;
            // After an update, the message replaces the update check. The repair below still runs
            // when updated or when update checks are on.
            if (updated)
                DarkBox.Show("Updated to v" + AppVersion.Installed + ". The replaced files are in the update-backups folder.",
                             "TORRINIX Launcher");
            else if (Paths.IsInstalled && Config.Load().CheckForUpdates)
                play.CheckForUpdates(false);
            if (Paths.IsInstalled)
                if (updated || Config.Load().CheckForUpdates)
                    play.RepairMissing();
        };
    }

    /// <summary>
    /// Unknown titles get the fallback glyph.
    /// </summary>
    private static string Glyph(string title) => title switch
    {
        "Play" => "\uE768", "Settings" => "\uE713", "Mods" => "\uEA86",
        "Mod packs" => "\uE7B8", "Attire" => "\uE790", "Saves" => "\uE74E",
        "Setup" => "\uE896", _ => "\uE8A5"
    };

    // Ctrl+Tab / Ctrl+Shift+Tab: next / previous tab.
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // Returning true consumes the key, so the focused control never sees Ctrl+Tab.
        if (keyData == (Keys.Control | Keys.Tab)) { nav.Next(1); return true; }
        if (keyData == (Keys.Control | Keys.Shift | Keys.Tab)) { nav.Next(-1); return true; }
        return base.ProcessCmdKey(ref msg, keyData);
    }
}
