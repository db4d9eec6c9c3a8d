/*
 * Builds small disc images and content packages byte by byte and runs the readers and importers on
 * them. Dir and Image lay out 2048-byte sectors with a directory tree; Package lays out
 * 0x1000-byte blocks with a file table and hash-table chaining. The tests check Xgd lookup,
 * hashing, extraction and repair, the ways ImportIso refuses a disc, ImportDlc's filtering by
 * content type, and Stfs following a chain to blocks placed after the deeper tables.
 */
using System.Security.Cryptography;
using System.Text;

public class SetupTests
{
    /// <summary>A directory sector: entries chained to the right, 0xFF after them.</summary>
    static byte[] Dir(params (string name, bool dir, uint sector, uint size)[] entries)
    {
        // The sector starts as all 0xFF, so everything after the last entry reads as 0xFF.
        var b = Enumerable.Repeat((byte)0xFF, 2048).ToArray();
        int o = 0;
        for (int i = 0; i < entries.Length; i++)
        {
            var e = entries[i];
            // An entry is 14 header bytes plus its name, rounded up to a multiple of 4. For
            // "default.xex" at 0 that is (0+14+11+3)&~3 = 28, and "media" at 28 then ends at 48.
            // The link is stored in 4-byte units (28 → 7) and is 0 on the last entry, and the left
            // link is always 0.
            int next = (o + 14 + e.name.Length + 3) & ~3;
            BitConverter.GetBytes((ushort)0).CopyTo(b, o);
            BitConverter.GetBytes((ushort)(i + 1 < entries.Length ? next / 4 : 0)).CopyTo(b, o + 2);
            BitConverter.GetBytes(e.sector).CopyTo(b, o + 4);
            BitConverter.GetBytes(e.size).CopyTo(b, o + 8);
            // 0x10 marks a directory and 0x20 a file.
            b[o + 12] = (byte)(e.dir ? 0x10 : 0x20);
            b[o + 13] = (byte)e.name.Length;
            Encoding.ASCII.GetBytes(e.name).CopyTo(b, o + 14);
            o = next;
        }
        return b;
    }

    /// <summary>A made disc image: default.xex (unless left out), media/sub/deep.bin over two sectors.</summary>
    public static string Image(string path, byte[]? xex, byte[] deep)
    {
        // The image is 44 sectors. The magic string opens sector 32 and also ends it, and the root
        // directory is recorded there as sector 33 with size 2048.
        var img = new byte[2048 * 44];
        var magic = Encoding.ASCII.GetBytes("MICROSOFT*XBOX*MEDIA");
        magic.CopyTo(img, 32 * 2048);
        magic.CopyTo(img, 33 * 2048 - magic.Length);
        BitConverter.GetBytes(33u).CopyTo(img, 32 * 2048 + 0x14);
        BitConverter.GetBytes(2048u).CopyTo(img, 32 * 2048 + 0x18);
        // The layout is: root at 33, media at 34, sub at 35, default.xex at 40 and deep.bin at 41.
        // A 3000-byte deep.bin runs into sector 42, which still fits in 44 sectors. default.xex
        // goes first, so the root entries keep their order.
        var root = new List<(string, bool, uint, uint)> { ("media", true, 34, 2048) };
        if (xex != null) root.Insert(0, ("default.xex", false, 40, (uint)xex.Length));
        Dir([.. root]).CopyTo(img, 33 * 2048);
        Dir(("sub", true, 35, 2048)).CopyTo(img, 34 * 2048);
        Dir(("deep.bin", false, 41, (uint)deep.Length)).CopyTo(img, 35 * 2048);
        xex?.CopyTo(img, 40 * 2048);
        deep.CopyTo(img, 41 * 2048);
        File.WriteAllBytes(path, img);
        return path;
    }

    [Fact]
    public void XgdReadsExtractsAndRepairs()
    {
        using var sandbox = new Sandbox();
        var deep = PackBuilder.Pattern(3000);
        using var x = new Xgd(Image(Path.Combine(Sandbox.Work(), "a.iso"), PackBuilder.Bytes("xex"), deep));
        // An unknown path returns null rather than throwing.
        Assert.Null(x.Find("nope"));
        var e = x.Find("media/sub/deep.bin")!;
        using (var sha = SHA1.Create())
            Assert.Equal(BitConverter.ToString(sha.ComputeHash(deep)).Replace("-", "").ToLowerInvariant(), x.Sha1(e));
        var dir = Sandbox.Work("out");
        x.ExtractAll(dir, new Progress<(string, double)>(), default, false);
        var xexFile = Path.Combine(dir, "default.xex");
        var deepFile = Path.Combine(dir, "media", "sub", "deep.bin");
        Assert.Equal(deep, File.ReadAllBytes(deepFile));

        // The repair run must leave the matching default.xex alone, so its timestamp survives. It
        // must still rewrite deep.bin even though the size is unchanged, so content is compared
        // and not just length.
        File.SetLastWriteTimeUtc(xexFile, new DateTime(2000, 1, 1));
        File.WriteAllBytes(deepFile, new byte[3000]);                   // same size, other content
        x.ExtractAll(dir, new Progress<(string, double)>(), default, true);
        Assert.Equal(new DateTime(2000, 1, 1), File.GetLastWriteTimeUtc(xexFile));
        Assert.Equal(deep, File.ReadAllBytes(deepFile));
    }

    [Fact]
    public void ImportIsoRefusesOtherDiscsWithoutWriting()
    {
        using var sandbox = new Sandbox();
        var progress = new Progress<(string, double)>();
        // Each disc is refused in its own way: no default.xex, a default.xex with other bytes, and
        // 100000 zero bytes with no magic at all. None of them may create the game folder.
        var noXex = Image(Path.Combine(Sandbox.Work(), "b.iso"), null, [1]);
        Assert.Contains("not a game disc", Assert.Throws<InvalidDataException>(() => Setup.ImportIso(noXex, progress, default)).Message);
        var other = Image(Path.Combine(Sandbox.Work(), "c.iso"), PackBuilder.Bytes("another xex"), [1]);
        Assert.Contains("Wrong game version", Assert.Throws<InvalidDataException>(() => Setup.ImportIso(other, progress, default)).Message);
        File.WriteAllBytes(Path.Combine(Sandbox.Work(), "d.iso"), new byte[100000]);
        Assert.Throws<InvalidDataException>(() => Setup.ImportIso(Path.Combine(Sandbox.Work(), "d.iso"), progress, default));
        Assert.False(Directory.Exists(Paths.Game));
    }

    /// <summary>A made package: sub/big.bin over blocks 1 and 3 (chained by the hash table), a.txt consecutive in block 2,
    /// an unused slot in the file table.</summary>
    static void Package(string path, uint contentType, byte[] big)
    {
        // Block(n) skips the header and the two hash-table copies, so data block 0 is at 0x3000
        // and block 3 ends at 0x7000, the end of the buffer.
        var p = new byte[0x1000 + 6 * 0x1000];                        // header, two hash-table copies, four data blocks
        Encoding.ASCII.GetBytes("CON ").CopyTo(p, 0);
        // The value 0x400 goes at 0x340 and the content type at 0x344. In the import test, type 2
        // is taken and type 1 is skipped.
        Sandbox.SetBE(p, 0x340, 0x400);
        Sandbox.SetBE(p, 0x344, contentType);
        p[0x37C] = 1;                                                   // one file-table block, block 0
        long Block(int n) => 0x1000 + (n + 2) * 0x1000;
        // File-table slots are 0x40 bytes in data block 0. The low byte of the first block goes at
        // 0x2F, a big-endian parent at 0x32 and a big-endian size at 0x34. Flags are ORed with the
        // name length, so 0x40 here marks a.txt as consecutive and 0x80 marks sub as a folder.
        void Entry(int i, string name, int flags, int first, int parent, int size)
        {
            long o = Block(0) + i * 0x40;
            Encoding.ASCII.GetBytes(name).CopyTo(p, o);
            p[o + 0x28] = (byte)(flags | name.Length);
            p[o + 0x2F] = (byte)first;
            p[o + 0x32] = (byte)(parent >> 8); p[o + 0x33] = (byte)parent;
            Sandbox.SetBE(p, (int)o + 0x34, (uint)size);
        }
        Entry(0, "a.txt", 0x40, 2, 0xFFFF, 5);                          // slot 1 unused: parents still count it
        Entry(2, "sub", 0x80, 0, 0xFFFF, 0);
        // Parent 2 is sub's slot index, which is only right if the reader counts the unused slot
        // 1.
        Entry(3, "big.bin", 0, 1, 2, big.Length);
        // The 5000 bytes split into 4096 in block 1 and the last 904 in block 3, so reading block
        // 2 next would be wrong.
        Array.Copy(big, 0, p, Block(1), 0x1000);
        Array.Copy(big, 0x1000, p, Block(3), big.Length - 0x1000);
        Encoding.ASCII.GetBytes("hello").CopyTo(p, Block(2));
        // Hash entries are 24 bytes from 0x1000, and byte 0x17 of entry 1 is the low byte of block
        // 1's next block.
        p[0x1000 + 1 * 24 + 0x17] = 3;                                  // block 1's next block
        File.WriteAllBytes(path, p);
    }

    [Fact]
    public void ImportDlcTakesPackagesAndSkipsTheRest()
    {
        using var sandbox = new Sandbox();
        var folder = Sandbox.Work("dlc");
        var big = PackBuilder.Pattern(5000);
        Package(Path.Combine(folder, "DLCPACK1"), 2, big);
        Package(Path.Combine(folder, "THEME1"), 1, big);
        File.WriteAllText(Path.Combine(folder, "readme.txt"), "not a package");
        var lines = Setup.ImportDlc(folder, new Progress<(string, double)>(), default);
        // readme.txt yields no line at all, while the wrong-type package is named as skipped.
        Assert.Equal(["1 DLC package(s) imported.", "skipped (not DLC): THEME1"], lines);
        Assert.Equal(big, File.ReadAllBytes(Path.Combine(Paths.Dlc, "DLCPACK1", "sub", "big.bin")));
        Assert.Equal("hello", File.ReadAllText(Path.Combine(Paths.Dlc, "DLCPACK1", "a.txt")));
        Assert.True(File.Exists(Path.Combine(Paths.DlcHeaders, "DLCPACK1.header")));
        Assert.False(Directory.Exists(Path.Combine(Paths.Dlc, "THEME1")));
    }

    [Fact]
    public void StfsReadsBlocksPastTheSecondLevelTables()
    {
        using var sandbox = new Sandbox();
        var path = Path.Combine(Sandbox.Work(), "FAR");
        // 0x1003 bytes put 4096 in block 28,900 and the last 3 bytes in 28,901.
        var data = PackBuilder.Pattern(0x1003);
        using (var f = new FileStream(path, FileMode.Create))
        {
            // One copy of each table: data block 28,899 sits at block 29,070, then the level-2, level-1 and level-0 tables,
            // data block 28,900 at 29,074 and 28,901 at 29,075.
            f.SetLength(0x1000 + 29076L * 0x1000);
            // At takes a physical block index, counting from the 0x1000-byte header with no table
            // blocks skipped.
            void At(long block, int o, params byte[] b) { f.Position = 0x1000 + block * 0x1000 + o; f.Write(b, 0, b.Length); }
            var h = new byte[0x384];
            Encoding.ASCII.GetBytes("CON ").CopyTo(h, 0);
            Sandbox.SetBE(h, 0x340, 0x400);
            Sandbox.SetBE(h, 0x344, 2);
            h[0x37B] = 1; h[0x37C] = 1;                                 // one table copy, one file-table block (block 0)
            f.Write(h, 0, h.Length);
            At(1, 0, Encoding.ASCII.GetBytes("far.bin"));
            At(1, 0x28, 7);
            // The first block is three bytes, low byte first: E4 70 00 is 0x70E4, which is 28,900.
            At(1, 0x2F, 0xE4, 0x70);                                     // first block 28,900
            At(1, 0x32, 0xFF, 0xFF, 0, 0, 0x10, 0x03);                   // no parent, 0x1003 bytes
            // Block 28,900's entry opens this level-0 table, so its next-block field is bytes
            // 0x15–0x17, big-endian 0x0070E5, which is 28,901.
            At(29073, 0x15, 0, 0x70, 0xE5);                              // block 28,900's next block: 28,901
            At(29074, 0, data.Take(0x1000).ToArray());
            At(29075, 0, data.Skip(0x1000).ToArray());
        }
        using (var pkg = new Stfs(path)) pkg.Extract(Sandbox.Work("far"));
        Assert.Equal(data, File.ReadAllBytes(Path.Combine(Sandbox.Work("far"), "far.bin")));
    }
}
