/*
 * Tests costume mods installed from Paths.CostumeMods into DLC slot folders RRXXMOD0<id>, through
 * the mods tab and through Costumes.Apply. Mod builds a minimal mod with cos.dat, two files under
 * e<id> and a DLcos<id>.pac whose record the install must renumber. The tests check that slots
 * skip ids held by a pack, by official DLC or by a disabled mod. They check that unchecking,
 * deleting or switching off mods removes their slots and headers, and that a damaged record leaves
 * no slot behind.
 */
using System.Text;

public class CostumeTests
{
    /// <summary>A costume mod folder as its makers ship it: cos.dat, DLcos&lt;N&gt;.pac with its record table, e&lt;N&gt;/.</summary>
    static void Mod(string name, int id, int recordLength = 48, uint entry = 0)
    {
        var dir = Path.Combine(Paths.CostumeMods, name);
        Directory.CreateDirectory(Path.Combine(dir, "e" + id));
        File.WriteAllText(Path.Combine(dir, "cos.dat"), id.ToString());
        File.WriteAllText(Path.Combine(dir, "e" + id, $"e{id}.def"), "def");
        File.WriteAllText(Path.Combine(dir, "e" + id, $"e{id}figure.txt"), "figure");
        // By default the pac is 96 bytes: the entry count 2 at offset 4, two table entries of
        // three little-endian words at 8 and 20, and the record at 48.
        var pac = new byte[8 + 24 + 16 + recordLength];
        BitConverter.GetBytes(2u).CopyTo(pac, 4);
        BitConverter.GetBytes(7u).CopyTo(pac, 8);                       // another entry first
        BitConverter.GetBytes(entry).CopyTo(pac, 20);
        BitConverter.GetBytes(16u).CopyTo(pac, 24);                     // record 16 bytes after the table
        BitConverter.GetBytes((uint)recordLength).CopyTo(pac, 28);
        // The name sits 16 bytes into the record as big-endian UTF-16, cut to fit. For id 401 and
        // length 48, "dl_bat401_long_old_name" (46 bytes) keeps its first 32 bytes,
        // "dl_bat401_long_o". A record of 16 bytes or less gets no name.
        if (recordLength > 16) Encoding.BigEndianUnicode.GetBytes("dl_bat" + id + "_long_old_name").Take(recordLength - 16).ToArray().CopyTo(pac, 48 + 16);
        File.WriteAllBytes(Path.Combine(dir, $"DLcos{id}.pac"), pac);
    }

    static string Slot(int id) => Path.Combine(Paths.Dlc, "RRXXMOD0" + id);

    [Fact]
    public void ModsTabApplyPutsCostumesIntoFreeSlots()
    {
        using var sandbox = new Sandbox();
        Sandbox.Lay();
        Directory.CreateDirectory(ModPack.Dir);
        File.WriteAllText(Path.Combine(ModPack.Dir, "pack.json"), "{\"id\":\"pack\",\"dlc_ids\":[448]}");   // held by a pack
        Mod("a", 401);
        Mod("b", 900);
        var tab = new TalnoTra.Tabs.ModsTab();
        tab.OnShown();
        Ui.Click(tab.View, "Apply");

        Assert.True(new Toml().GetBool("mods_enabled", false));
        // Slot 448 is held by the pack, so a (401) takes 449 and b (900) takes 450.
        Assert.Equal("449", File.ReadAllText(Path.Combine(Slot(449), "cos.dat")));
        Assert.True(File.Exists(Path.Combine(Slot(449), "e449", "e449figure.txt")));
        Assert.True(File.Exists(Path.Combine(Slot(449), "e449", "e449.def")));
        var pac = File.ReadAllBytes(Path.Combine(Slot(449), "DLcos449.pac"));
        Assert.Equal(449u, Sandbox.BE(pac, 48));
        // The record's id and name are renumbered, and the shorter new name leaves zeros in the
        // rest of its 32 bytes.
        Assert.Equal("dl_bat449", Encoding.BigEndianUnicode.GetString(pac, 64, 32).TrimEnd('\0'));
        var header = File.ReadAllBytes(Path.Combine(Paths.DlcHeaders, "RRXXMOD0449.header"));
        // The header names its slot in 11 ASCII bytes at offset 0x108.
        Assert.Equal("RRXXMOD0449", Encoding.ASCII.GetString(header, 0x108, 11));
        Assert.True(Directory.Exists(Slot(450)));

        var list = Ui.Find<CheckedListBox>(tab.View);
        list.SetItemChecked(1, false);                                    // b off
        Ui.Click(tab.View, "Apply");
        Assert.False(Directory.Exists(Slot(450)));
        Assert.False(File.Exists(Path.Combine(Paths.DlcHeaders, "RRXXMOD0450.header")));

        Directory.Delete(Path.Combine(Paths.CostumeMods, "a"), true);    // a removed: its slot is freed
        tab.OnShown();
        Ui.Click(tab.View, "Apply");
        Assert.False(Directory.Exists(Slot(449)));
        Assert.False(Config.Load().Costumes.ContainsKey("a"));

        Ui.Find<CheckBox>(tab.View).Checked = false;                     // the master switch off removes all
        list.SetItemChecked(0, true);
        Ui.Click(tab.View, "Apply");
        Assert.False(new Toml().GetBool("mods_enabled", true));
        Assert.Empty(Directory.GetDirectories(Paths.Dlc));
    }

    [Fact]
    public void TakenIdsAreSkippedAndAHeldIdIsKept()
    {
        using var sandbox = new Sandbox();
        Mod("a", 401);
        Mod("off", 402);
        var cfg = new Config();
        cfg.Costumes["a"] = new CostumeState { Id = 460 };               // official DLC id: reassigned
        cfg.Costumes["off"] = new CostumeState { Id = 448, Enabled = false };   // turned off, still holds 448
        Costumes.Apply(cfg, true);
        // Id 460 is not kept, and 448 is still held by the disabled mod, so a moves to 449. The
        // second Apply keeps that id, and it is saved with the config.
        Assert.Equal(449, cfg.Costumes["a"].Id);
        Costumes.Apply(cfg, true);
        Assert.Equal(449, Config.Load().Costumes["a"].Id);
        // Only a's slot is on disk, because the disabled mod holds 448 without a folder.
        Assert.Single(Directory.GetDirectories(Paths.Dlc));
    }

    /// <summary>
    /// A 12-byte record is shorter than the 16 bytes before the name, and the value 5 at offset 20
    /// in place of 0 leaves no matching record.
    /// </summary>
    [Theory]
    [InlineData(12, 0u, "bad costume record")]
    [InlineData(48, 5u, "no costume record")]
    public void ADamagedCostumeRecordIsRefused(int recordLength, uint entry, string error)
    {
        using var sandbox = new Sandbox();
        Mod("a", 401, recordLength, entry);
        Assert.Contains(error, Assert.Throws<InvalidDataException>(() => Costumes.Apply(new Config(), true)).Message);
        Assert.False(Directory.Exists(Slot(448)));                       // no half-made slot left to count as installed
    }
}
