/*
 * Covers the Settings side: the GPU adapter list taken from TORRINIX_DXGI_ADAPTERS, the adapter
 * hint and combo box in the Settings tab, and the bug report zip. Tests that set the variable
 * clear it in finally so the override does not carry into other tests.
 */
using System.IO.Compression;
using TalnoTra.Tabs;

public class SettingsTests
{
    [Fact]
    public void AdapterNamesSkipDuplicatesAndSoftwareAdapters()
    {
        // Entries are split on ';'. The repeated "GPU A" and the entry with the "software:" prefix
        // must be dropped, and the first-seen order kept.
        Environment.SetEnvironmentVariable("TORRINIX_DXGI_ADAPTERS", "GPU A;software:Basic Render Driver;GPU A;GPU B");
        try { Assert.Equal(["GPU A", "GPU B"], Gpu.AdapterNames()); }
        finally { Environment.SetEnvironmentVariable("TORRINIX_DXGI_ADAPTERS", null); }
    }

    [Fact]
    public void TheAdapterHintShowsOnlyForAGpuThisPcLacks()
    {
        using var sandbox = new Sandbox();
        Sandbox.Lay();
        Environment.SetEnvironmentVariable("TORRINIX_DXGI_ADAPTERS", "GPU A;GPU B");
        try
        {
            var tab = new SettingsTab();
            var t = new Toml();
            // "GPU C" is missing from the two adapters, so OnShown must add the warning label.
            // Choosing "GPU B" must select it and remove the label.
            t.SetStr(Gpu.TomlKey, "GPU C");
            t.Save();
            tab.OnShown();
            Assert.Contains("\"GPU C\", which this PC does not have", Ui.Find<Label>(tab.View, l => l.Text.Contains("GPU C")).Text);
            t.SetStr(Gpu.TomlKey, "GPU B");
            t.Save();
            tab.OnShown();
            var combo = Ui.Find<DarkCombo>(tab.View, c => c.Items.Contains("Automatic"));
            Assert.Equal("GPU B", combo.SelectedItem);
            Assert.DoesNotContain(tab.View.Controls[0].Controls.Cast<Control>(), c => c.Text.Contains("does not have"));
            // Setting index 0 saves right away; the key is read back from a fresh Toml to show it
            // left the file.
            combo.SelectedIndex = 0;                                     // Automatic removes the key
            Assert.Null(new Toml().Get(Gpu.TomlKey));
        }
        finally { Environment.SetEnvironmentVariable("TORRINIX_DXGI_ADAPTERS", null); }
    }

    [Fact]
    public void BugReportZipsTheLogsScrubbed()
    {
        using var sandbox = new Sandbox();
        Sandbox.Lay();
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // The home path in the log must be replaced by the C:\Users\<user> placeholder, with the
        // rest of the line, forward slash included, left as it was.
        File.WriteAllText(Path.Combine(Paths.Game, "log.txt"), $"opened {home}/saves/x");
        File.WriteAllText(Paths.Toml, "a = 1");
        using var zip = ZipFile.OpenRead(BugReport.Create(Sandbox.Work("report")));
        string Read(string name) { using var r = new StreamReader(zip.GetEntry(name)!.Open()); return r.ReadToEnd(); }
        Assert.Equal(@"opened C:\Users\<user>/saves/x", Read("game/log.txt"));
        Assert.Equal("a = 1", Read("game/RumbleRosesReX.toml"));
        // Files the report expects but cannot find are listed in info.txt as "missing:" lines
        // instead of failing the report.
        Assert.Contains("missing: launcher/cli-log.txt", Read("info.txt"));
        Assert.Contains("missing: game/shader_cache.stamp", Read("info.txt"));
    }
}
