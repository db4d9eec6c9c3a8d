/// <summary>
/// Tests how outfit choices reach the Attire.Key line of the settings file, once through the attire
/// tab and once through Attire.Current and Attire.Apply. Catalog lays a one-diva catalog with six
/// outfits and a DLC folder for each outfit. The tab test picks outfits per colour and slot, then
/// reads back the written value, the user's other lines and the backup. The token test starts from
/// hand-written text and checks what is parsed and what Apply keeps.
/// </summary>
public class AttireTests
{
    /// <summary>
    /// Outfits 501 to 505 belong to edit 1 and 506 to edit 2, and each id gets an
    /// RRXXMOD0&lt;id&gt; folder with cos.dat and an e&lt;id&gt; subfolder.
    /// </summary>
    static void Catalog()
    {
        Directory.CreateDirectory(Attire.Dir);
        File.WriteAllText(Path.Combine(Attire.Dir, "attire.json"),
            "{\"divas\":[{\"edit\":1,\"name\":\"Reiko\",\"default\":501}],\"costumes\":[" +
            string.Join(",", Enumerable.Range(501, 6).Select(i => $"{{\"id\":{i},\"edit\":{(i < 506 ? 1 : 2)},\"label\":\"Outfit {i}\"}}")) + "]}");
        foreach (var id in Enumerable.Range(501, 6))
        {
            Directory.CreateDirectory(Path.Combine(Paths.Dlc, "RRXXMOD0" + id, "e" + id));
            File.WriteAllText(Path.Combine(Paths.Dlc, "RRXXMOD0" + id, "cos.dat"), id.ToString());
        }
    }

    [Fact]
    public void AttireTabPicksAnOutfitIntoAColourAndApplies()
    {
        using var sandbox = new Sandbox();
        Sandbox.Lay();
        Catalog();
        // The existing "1=501" gives slot 1 a single outfit, and the comment and "other" lines let
        // the test check that Apply leaves them alone.
        File.WriteAllText(Paths.Toml, "# mine\nlambda_model_overrides = \"1=501\"\nother = 1\n");
        var tab = new TalnoTra.Tabs.AttireTab();
        using var form = new Form();
        form.Controls.Add(tab.View);
        form.Show();
        tab.OnShown();
        // Control.OnClick is protected, so the panel that wraps the outfit's label is clicked by
        // reflection.
        void Pick(string label) => typeof(Control).GetMethod("OnClick", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!
            .Invoke(Ui.Find<Panel>(tab.View, p => p.Controls.Count == 1 && p.Controls[0].Controls.OfType<Label>().Any(l => l.Text == label)), [EventArgs.Empty]);
        Ui.Click(tab.View, "Colour 2");
        Pick("Outfit 504");
        Assert.Contains("1 change(s)", Ui.Find<Label>(tab.View, l => l.Text.Contains("press Apply")).Text);
        Ui.Click(tab.View, "Apply");

        // One outfit per colour, with '/' between them: colour 2 became 504, while colours 1, 3
        // and 4 kept the old 501.
        Assert.Equal("1=501/504/501/501", new Toml().Get(Attire.Key));
        Assert.Equal("# mine", File.ReadLines(Paths.Toml).First());
        Assert.Equal("1", new Toml().Get("other"));
        Assert.Single(Directory.GetFiles(Attire.BackupDir));
        Assert.Equal([501, 504, 501, 501], Attire.Current(new Toml())[1]);

        Ui.Click(tab.View, "Colour 1");
        Ui.Click(tab.View, "Reset all to default");
        Ui.Click(tab.View, "Apply");
        Assert.Equal("1=501/504/501/501", new Toml().Get(Attire.Key));   // colour 1 was the default already

        Ui.Find<ListBox>(tab.View).SelectedIndex = 1;                     // slot 2 has one outfit of its own: it borrows slot 1's
        Ui.Find<CheckBox>(tab.View).Checked = true;
        Pick("Outfit 503");
        Ui.Click(tab.View, "Apply");
        // Slot 2 is written as "2=503" after slot 1's entry, and ", " joins the two.
        Assert.Equal("1=501/504/501/501, 2=503", new Toml().Get(Attire.Key));
    }

    [Fact]
    public void TokensKeepTheUsersTextAndOtherEntries()
    {
        using var sandbox = new Sandbox();
        File.WriteAllText(EnsureGame(), "lambda_model_overrides = \"2=6a/7, junk, 3=x5, 4=9/0/8, 2=3\"\n");
        var cur = Attire.Current(new Toml());
        Assert.Equal([3, 3, 3, 3], cur[2]);               // the last of a repeated slot
        Assert.False(cur.ContainsKey(3));                 // no leading number: not overridden
        Assert.Equal([9, 9, 8, 9], cur[4]);               // a non-numeric or 0 token repeats the first
        Attire.Apply(new() { [2] = [6, 8, 6, 6], [5] = [1, 1, 1, 1] });
        // Slot 2's first entry is rewritten: 6 is unchanged, so the user's "6a" stays and is
        // repeated for colours 3 and 4, and 8 replaces 7. "junk" is dropped, the later "2=3" and
        // the entries for slots 3 and 4 stay, and [1,1,1,1] is added as "5=1".
        Assert.Equal("2=6a/8/6a/6a, 2=3, 3=x5, 4=9/0/8, 5=1", new Toml().Get(Attire.Key));
    }

    /// <summary>
    /// Creates the game folder so the settings file can be written there, and returns the file's
    /// path.
    /// </summary>
    static string EnsureGame() { Directory.CreateDirectory(Paths.Game); return Paths.Toml; }
}
