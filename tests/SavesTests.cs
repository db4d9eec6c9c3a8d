/*
 * Drives the Saves tab in a sandbox against saves made by Sandbox.Save. The tests cover a manual
 * backup, the check/fix button with its message boxes answered automatically, and the Super Star
 * pass that AutoApply starts from config. Each test then checks the save bytes and counts the
 * files in the single backup folder under Paths.Backups.
 */
using TalnoTra.Tabs;

public class SavesTests
{
    [Fact]
    public void BackUpSavesNowSkipsTheTopLevelCache()
    {
        using var sandbox = new Sandbox();
        Sandbox.Save();
        // The top-level cache must be left out of the backup while the profile's own cache is
        // copied, which gives 2 files: savegame.txt and y.bin.
        Directory.CreateDirectory(Path.Combine(Paths.Saves, "cache"));
        File.WriteAllText(Path.Combine(Paths.Saves, "cache", "x.bin"), "x");
        Directory.CreateDirectory(Path.Combine(Paths.Saves, "E000000000000001", "cache"));
        File.WriteAllText(Path.Combine(Paths.Saves, "E000000000000001", "cache", "y.bin"), "y");
        var tab = new SavesTab();
        Ui.Click(tab.View, "Back up saves now");
        var backup = Directory.GetDirectories(Paths.Backups).Single();
        Assert.False(Directory.Exists(Path.Combine(backup, "cache")));
        Assert.True(File.Exists(Path.Combine(backup, "E000000000000001", "cache", "y.bin")));
        Assert.Contains("Backed up 2 files", Ui.Find<Label>(tab.View, l => l.Text.StartsWith("Backed up")).Text);
    }

    [Fact]
    public void CheckFixRecomputesAChecksumAndFillsAnEmptySave()
    {
        using var sandbox = new Sandbox();
        var bad = Sandbox.Save("E000000000000001");
        var d = File.ReadAllBytes(bad);
        d[500] = 9;                                              // checksum no longer matches
        File.WriteAllBytes(bad, d);
        var copy = Sandbox.Save("E000000000000002", fill: 3);    // a valid save where the game does not read it
        File.Move(copy, Path.Combine(Paths.Saves, "E000000000000002", "savegame.txt"));
        // This file sits at the game's path and is emptied next. Because byte 4 later reads 3, the
        // fill of the moved copy, the fix is expected to refill it from that copy.
        var empty = Sandbox.Save("E000000000000002");
        File.WriteAllBytes(empty, []);
        var tab = new SavesTab();
        using var form = new Form();
        form.Controls.Add(tab.View);
        form.Show();
        // Answering clicks OK on each box as it opens and collects its text, so the count and
        // order of the prompts can be checked.
        var boxes = Ui.Answering(() => Ui.Click(tab.View, "Check / fix my save"));

        Assert.Equal(3, boxes.Count);
        Assert.Contains("BadChecksum", boxes[0]);
        var fixedSave = File.ReadAllBytes(bad);
        Assert.Equal(ModPack.SaveChecksum(fixedSave), Sandbox.BE(fixedSave, fixedSave.Length - 4));
        Assert.Equal(3, File.ReadAllBytes(empty)[4]);
        // Only the two saves the fix rewrote are backed up; the valid copy is not.
        Assert.Equal(2, Directory.GetFiles(Directory.GetDirectories(Paths.Backups).Single()).Length);
    }

    [Fact]
    public void SuperStarRaisesEveryValidSaveOutsideBlocks20To29()
    {
        using var sandbox = new Sandbox();
        var profile = Sandbox.Save();
        var other = Path.Combine(Paths.Saves, "old", "savegame.txt");
        Directory.CreateDirectory(Path.GetDirectoryName(other)!);
        File.Copy(profile, other);
        var broken = Sandbox.Save("E000000000000003");
        File.WriteAllBytes(broken, [1, 2, 3]);
        // AutoApply acts only when AutoSuperStar is set in the launcher config.
        File.WriteAllText(Paths.Config, "{\"AutoSuperStar\": true}");
        SavesTab.AutoApply();
        foreach (var p in new[] { profile, other })
        {
            var d = File.ReadAllBytes(p);
            // Blocks are 660 bytes apart with the value at offset 542. Block 0 (byte 542) and
            // block 49 (byte 32882) become 100, while block 25 inside the 20–29 range stays 0. The
            // folder "old" outside a profile counts too.
            Assert.Equal(100, d[0 * 660 + 542]);
            Assert.Equal(100, d[49 * 660 + 542]);
            Assert.Equal(0, d[25 * 660 + 542]);
            Assert.Equal(ModPack.SaveChecksum(d), Sandbox.BE(d, d.Length - 4));
        }
        Assert.Equal(2, Directory.GetFiles(Directory.GetDirectories(Paths.Backups).Single()).Length);
        // On a second pass both saves are already unlocked, and the three-byte save is counted as
        // skipped instead of failing the run.
        Assert.StartsWith("Super Star unlocked in 0 save(s), 2 already unlocked, 1 skipped", SavesTab.ApplySuperStar());
    }
}
