/*
 * Tests .rrxxpack mod packs made by PackBuilder, installed and uninstalled through the launcher's
 * switches and through ModPack, with files, settings lines and saves put back afterwards. Damaged,
 * truncated or ill-formed packs must be refused before anything is written. Save edits must end
 * before the checksum, and the checksum sums signed bytes. Stock is laid as game/assets/stock.bin
 * for packs to rebuild from, and LayWithStock lays it both in the sandbox root and in a launcher
 * copy.
 */
using static PackBuilder;

public class ModPackTests
{
    /// <summary>
    /// Stock is the only stock file these packs name, so it is source index 0.
    /// </summary>
    static readonly byte[] Stock = Pattern(1000);

    /// <summary>A pack that rebuilds three files from stock, earlier-file, self and literal bytes, sets toml keys and edits saves.</summary>
    static PackBuilder FullPack()
    {
        // a is "HEAD" followed by stock bytes 100 to 299, 204 bytes in all, the size checked after
        // install.
        var a = Bytes("HEAD").Concat(Stock.Skip(100).Take(200)).ToArray();
        var b = Bytes("XY").Concat(a.Take(50)).ToArray();
        // b is "XY", then a's first 50 bytes, then its own first 20 bytes, 72 bytes in all.
        b = b.Concat(b.Take(20)).ToArray();
        // Each tuple reads as literal bytes taken, source, source offset and length, where 0x8000
        // is the first earlier pack file and 0xFFFF the file being written. So c is its 5 literal
        // bytes and an empty copy.
        var p = new PackBuilder().Stock("assets/stock.bin")
            .File("mods/a.bin", a, "deflate", Bytes("HEAD"), (4, 0, 100, 200))
            .File("mods/sub/b.bin", b, "brotli", Bytes("XY"), (2, 0x8000, 0, 50), (0, 0xFFFF, 0, 20))
            .File("attire/c.txt", Bytes("plain"), "none", Bytes("plain"), (5, 0, 0, 0))
            .SaveEdit(Enumerable.Repeat((byte)0xAB, 12).ToArray(), (100, 8), (2000, 4));
        p.Head.Toml["mods_enabled"] = "mods_enabled = false";
        p.Head.Toml["new_key"] = "new_key = 5";
        return p;
    }

    static void LayWithStock(string root)
    {
        Sandbox.Lay(root);
        File.WriteAllBytes(Path.Combine(root, "game", "assets", "stock.bin"), Stock);
    }

    [Fact]
    public void InstallAndUninstallSwitches()
    {
        using var sandbox = new Sandbox();
        LayWithStock(Paths.Root);
        var pack = FullPack().Write(Path.Combine(Sandbox.Work(), "full.rrxxpack"));
        var dir = Sandbox.CopyLauncher("cli");
        LayWithStock(dir);
        Directory.CreateDirectory(Path.Combine(dir, "mods"));
        File.WriteAllText(Path.Combine(dir, "mods", "a.bin"), "orig");
        var toml = Path.Combine(dir, "game", "RumbleRosesReX.toml");
        File.WriteAllText(toml, "mods_enabled = true\n# comment\n[section]\nx = 1\n");
        var save = Sandbox.Save(root: dir);
        var saveBefore = File.ReadAllBytes(save);

        Assert.Equal(0, Sandbox.Run(dir, "--install-pack", pack).code);
        Assert.Equal(204, new FileInfo(Path.Combine(dir, "mods", "a.bin")).Length);
        Assert.True(File.Exists(Path.Combine(dir, "mods", "sub", "b.bin")));
        Assert.Equal("plain", File.ReadAllText(Path.Combine(dir, "attire", "c.txt")));
        // mods_enabled is changed in place. new_key is new, so Toml.SetLine puts it before the
        // first section line, after the comment.
        Assert.Equal(["mods_enabled = false", "# comment", "new_key = 5", "[section]", "x = 1"], File.ReadAllLines(toml));
        var edited = File.ReadAllBytes(save);
        // The 12 edit bytes fill the 8-byte region at 100 and the 4-byte region at 2000 to 2003,
        // and the checksum is rewritten after them.
        Assert.Equal(0xAB, edited[100]);
        Assert.Equal(0xAB, edited[2003]);
        Assert.Equal(ModPack.SaveChecksum(edited), Sandbox.BE(edited, edited.Length - 4));
        Assert.Equal(1, Sandbox.Run(dir, "--install-pack", pack).code);   // already installed

        File.AppendAllText(toml, "user = 1\n");   // edited by the user since: only the pack's keys go back
        Assert.Equal(0, Sandbox.Run(dir, "--uninstall-pack", "test-pack").code);
        Assert.Equal("orig", File.ReadAllText(Path.Combine(dir, "mods", "a.bin")));
        Assert.False(Directory.Exists(Path.Combine(dir, "mods", "sub")));
        Assert.False(File.Exists(Path.Combine(dir, "attire", "c.txt")));
        // mods_enabled returns to its old value and new_key is removed, while the user's later
        // line stays at the end.
        Assert.Equal(["mods_enabled = true", "# comment", "[section]", "x = 1", "user = 1"], File.ReadAllLines(toml));
        Assert.Equal(saveBefore, File.ReadAllBytes(save));
        Assert.Equal(1, Sandbox.Run(dir, "--uninstall-pack", "test-pack").code);
        var log = File.ReadAllText(Path.Combine(dir, "modpacks", "cli-log.txt"));
        Assert.Contains("ERROR: \"Test pack\" is already installed", log);
        Assert.Contains("ERROR: not installed: test-pack", log);
    }

    [Fact]
    public void UntouchedTomlIsRestoredByteForByte()
    {
        using var sandbox = new Sandbox();
        LayWithStock(Paths.Root);
        // Toml reads with File.ReadAllLines and writes with File.WriteAllLines, which ends each
        // line with Environment.NewLine. Passing these \r\n lines through it could change the
        // bytes, and the untouched file must come back exactly.
        File.WriteAllText(Paths.Toml, "# mine\r\nmods_enabled = true\r\n");
        var before = File.ReadAllBytes(Paths.Toml);
        var p = new PackBuilder();
        p.Head.Toml["mods_enabled"] = "mods_enabled = false";
        ModPack.Install(p.Write(Path.Combine(Sandbox.Work(), "t.rrxxpack")), (_, _) => { }, default);
        Assert.False(new Toml().GetBool("mods_enabled", true));
        ModPack.Uninstall(ModPack.Installed().Single(), (_, _) => { });
        Assert.Equal(before, File.ReadAllBytes(Paths.Toml));
    }

    [Fact]
    public void SaveEditWaitsForASaveThenApplyPendingFinishesIt()
    {
        using var sandbox = new Sandbox();
        LayWithStock(Paths.Root);
        var pack = new PackBuilder().SaveEdit([1, 2, 3, 4], (16, 4)).Write(Path.Combine(Sandbox.Work(), "s.rrxxpack"));
        var dir = Sandbox.CopyLauncher("pending");
        LayWithStock(dir);
        Assert.Equal(0, Sandbox.Run(dir, "--install-pack", pack).code);
        // No save exists yet, so the edit waits and the first --apply-pending exits 1. After
        // Sandbox.Save, the second run writes bytes 1 to 4 at offsets 16 to 19.
        Assert.Contains("One more step", File.ReadAllText(Path.Combine(dir, "modpacks", "cli-log.txt")));
        Assert.Equal(1, Sandbox.Run(dir, "--apply-pending").code);
        var save = Sandbox.Save(root: dir);
        Assert.Equal(0, Sandbox.Run(dir, "--apply-pending").code);
        Assert.Equal([1, 2, 3, 4], File.ReadAllBytes(save).Skip(16).Take(4));
        Assert.EndsWith("OK", File.ReadAllLines(Path.Combine(dir, "modpacks", "cli-log.txt")).Last());
    }

    [Fact]
    public void DamagedPacksAreRefusedBeforeAnythingChanges()
    {
        using var sandbox = new Sandbox();
        LayWithStock(Paths.Root);
        var path = FullPack().Write(Path.Combine(Sandbox.Work(), "d.rrxxpack"));
        var bytes = File.ReadAllBytes(path);
        bytes[bytes.Length - 3] ^= 0xFF;   // inside the last data section
        File.WriteAllBytes(path, bytes);
        Assert.Contains("damaged", Assert.Throws<InvalidDataException>(() => ModPack.Install(path, (_, _) => { }, default)).Message);
        // Cutting the last 10 bytes is reported as truncated rather than damaged.
        File.WriteAllBytes(path, bytes.Take(bytes.Length - 10).ToArray());
        Assert.Contains("truncated", Assert.Throws<InvalidDataException>(() => ModPack.Install(path, (_, _) => { }, default)).Message);
        // Neither refused install creates the mods folder or records the pack.
        Assert.False(Directory.Exists(Paths.Mods));
        Assert.Empty(ModPack.Installed());
    }

    /// <summary>
    /// The first target lies outside saves, mods and attire, while the other two escape with ".."
    /// or an absolute path. Opening the pack with ModPack.Reader refuses all three.
    /// </summary>
    [Theory]
    [InlineData("game/x.bin", "may only write")]
    [InlineData("mods/../game/x.bin", "Bad path")]
    [InlineData("/etc/x", "Bad path")]
    public void PacksMayWriteOnlyUnderSavesModsAndAttire(string target, string error)
    {
        using var sandbox = new Sandbox();
        var path = new PackBuilder().File(target, Bytes("x"), "none", Bytes("x"), (1, 0, 0, 0)).Write(Path.Combine(Sandbox.Work(), "p.rrxxpack"));
        Assert.Contains(error, Assert.Throws<InvalidDataException>(() => new ModPack.Reader(path)).Message);
    }

    [Theory]
    [InlineData(0xFFFF, 0, 5u, "self copy")]        // reads past what is written
    [InlineData(0x8000, 0, 1u, "source index")]     // the file itself as an earlier pack file
    [InlineData(3, 0, 1u, "source index")]          // no such stock file
    public void RebuildRefusesBadSources(int src, long off, uint len, string error)
    {
        using var sandbox = new Sandbox();
        LayWithStock(Paths.Root);
        var path = new PackBuilder().Stock("assets/stock.bin")
            .File("mods/x.bin", Bytes("abcdef"), "none", Bytes("abcd"), (4, src, off, len)).Write(Path.Combine(Sandbox.Work(), "r.rrxxpack"));
        Assert.Contains(error, Assert.Throws<InvalidDataException>(() => ModPack.Install(path, (_, _) => { }, default)).Message);
        Assert.False(File.Exists(Path.Combine(Paths.Mods, "x.bin")));
    }

    /// <summary>
    /// 873260 is 873264 - 4, where the stub game's 873264-byte save keeps its checksum. 873254 + 6
    /// ends exactly there, while 873255 + 6 reaches 873261.
    /// </summary>
    [Theory]
    [InlineData(873260 - 6, 6, true)]    // ends where the checksum starts
    [InlineData(873260 - 5, 6, false)]   // reaches into the checksum
    [InlineData(-1, 2, false)]
    public void SaveRegionsMustFitBeforeTheChecksum(long offset, int length, bool fits)
    {
        using var sandbox = new Sandbox();
        var path = new PackBuilder().SaveEdit(new byte[6], (offset, length)).Write(Path.Combine(Sandbox.Work(), "f.rrxxpack"));
        // Only opening the pack is tried, and Record.Exception gives null when nothing is thrown.
        var e = Record.Exception(() => new ModPack.Reader(path).Dispose());
        Assert.Equal(fits, e == null);
    }

    [Fact]
    public void SaveChecksumSumsSignedBytesBeforeTheLastFour()
    {
        // 0x01 and 0xFF sum to 1 + (-1) = 0, since the four 9s are the checksum's own bytes. 0xFF,
        // 0xFF sum to -2, which is 0xFFFFFFFE as a uint, and 0x7F + 5 gives 132.
        Assert.Equal(0u, ModPack.SaveChecksum([0x01, 0xFF, 9, 9, 9, 9]));
        Assert.Equal(unchecked((uint)-2), ModPack.SaveChecksum([0xFF, 0xFF, 0, 0, 0, 0]));
        Assert.Equal(0x7Fu + 5, ModPack.SaveChecksum([0x7F, 5, 0xAA, 0xAA, 0xAA, 0xAA]));
    }
}
