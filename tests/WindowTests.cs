/*
 * Opens the main window in preview mode inside a sandbox, checks the seven tab titles in order,
 * shows each tab in turn, then checks that tab stepping wraps at both ends.
 */
using TalnoTra.Tabs;

public class WindowTests
{
    [Fact]
    public void EveryTabOpensInTurn()
    {
        using var sandbox = new Sandbox();
        using var form = new MainForm(false, preview: true);
        form.Show();
        Assert.Equal(["Play", "Settings", "Mods", "Mod packs", "Attire", "Saves", "Setup"], form.Tabs.Select(t => t.Title));
        for (int i = 0; i < form.Tabs.Count; i++)
        {
            form.Nav.SelectedIndex = i;
            // Pumps pending window messages so the tab switch takes effect before visibility is
            // checked.
            Application.DoEvents();
            Assert.True(form.Tabs[i].View.Visible);
        }
        // The loop leaves index 6 selected, so stepping forward wraps to 0 and stepping back wraps
        // to 6.
        form.Nav.Next(1);
        Assert.Equal(0, form.Nav.SelectedIndex);
        form.Nav.Next(-1);
        Assert.Equal(6, form.Nav.SelectedIndex);
    }
}
