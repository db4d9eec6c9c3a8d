/*
 * Shows the global mods switch from the Toml settings and one checkbox per costume folder found by
 * Costumes.Scan, with each box seeded from the saved Config. Apply copies the checkboxes back into
 * cfg, saves the switch, passes both to Costumes.Apply, then calls OnShown to reload everything.
 * The shown list and the checkbox items must stay in the same order, because Apply pairs them by
 * position.
 */
using System.Windows.Forms;

namespace TalnoTra.Tabs;

/// <summary>
/// Mods and costumes: the master switch for the replacement-files overlay
/// and one checkbox per costume folder (mods\costumes\).
/// </summary>
public class ModsTab : ILauncherTab
{
    readonly Panel root = new() { Dock = DockStyle.Fill, BackColor = Theme.Bg };
    readonly CheckBox master = new DarkCheck { Text = "Mods enabled (turns off the replacement-files overlay and all costumes)", AutoSize = true };
    readonly CheckedListBox list = new DarkCheckedList { Width = Theme.S(560), Height = Theme.S(220), CheckOnClick = true };
    readonly Label info = Ui.Text("");
    /// <summary>
    /// Same order as the items in list; Apply relies on this to match a checkbox to its folder.
    /// </summary>
    List<Costumes.ModFolder> shown = new();
    Config cfg = new();

    public string Title => "Mods";
    public Control View => root;

    public ModsTab()
    {
        var col = Ui.Column();
        col.Controls.Add(master);
        col.Controls.Add(Ui.Head("Costumes"));
        col.Controls.Add(Ui.Text("Costume folders from mods\\costumes\\ (each needs a cos.dat). " +
            "Every one gets its own free slot and shows up under Others > Locker Room."));
        col.Controls.Add(list);
        var buttons = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.LeftToRight, Margin = new Padding(0, Theme.S(8), 0, 0) };
        buttons.Controls.Add(Ui.Primary(Ui.Btn("Apply", (_, _) => Apply(), 100)));
        buttons.Controls.Add(Ui.Btn("Open mods folder", (_, _) => Ui.OpenFolder(Paths.Mods), 150));
        buttons.Controls.Add(Ui.Btn("Open costumes folder", (_, _) => Ui.OpenFolder(Paths.CostumeMods), 150));
        col.Controls.Add(buttons);
        col.Controls.Add(info);
        root.Controls.Add(col);
    }

    public void OnShown()
    {
        cfg = Config.Load();
        master.Checked = new Toml().GetBool("mods_enabled", true);
        shown = Costumes.Scan();
        list.Items.Clear();
        foreach (var folder in shown)
        {
            // A folder with no saved state starts checked; otherwise its saved Enabled flag
            // decides. state is null when the lookup fails.
            bool on = !cfg.Costumes.TryGetValue(folder.Name, out var state) || state.Enabled;
            // Show the costume slot once one has been given out.
            string id = state != null && state.Id != 0 ? $"  (costume {state.Id})" : "";
            list.Items.Add(folder.Name + id, on);
        }
        info.Text = shown.Count == 0 ? "No costume mods found." : "";
    }

    void Apply()
    {
        try
        {
            for (int i = 0; i < shown.Count; i++)
            {
                // Newly found folders get a fresh CostumeState stored in cfg, so Costumes.Apply
                // sees them too.
                if (!cfg.Costumes.TryGetValue(shown[i].Name, out var state))
                {
                    cfg.Costumes[shown[i].Name] = state = new CostumeState();
                }
                state.Enabled = list.GetItemChecked(i);
            }
            var toml = new Toml();
            // The switch is saved before Costumes.Apply runs, and the same value is passed to it.
            toml.Set("mods_enabled", master.Checked);
            toml.Save();
            var notes = Costumes.Apply(cfg, master.Checked);
            // OnShown reloads cfg and rebuilds the list, so newly assigned costume ids appear. It
            // also resets info, which is why the result text is set after it.
            OnShown();
            info.Text = notes.Count == 0 ? "Applied." : string.Join("\n", notes);
        }
        catch (Exception ex)
        {
            // Any failure, including one partway through the loop or the save, ends here and shows
            // only the message.
            info.Text = "Error: " + ex.Message;
        }
    }

}
