using System.Security.Cryptography;
using System.Text;

namespace TalnoTra;

/// <summary>
/// Reader of the game's disc image: the Xbox DVD file system (XDVDFS) of its game partition. 2048-byte sectors; the
/// volume descriptor in sector 32 gives the root directory, and each directory is a binary tree of entries.
/// </summary>
public sealed class Xgd : IDisposable
{
    const int SectorSize = 2048;
    static readonly byte[] Magic = Encoding.ASCII.GetBytes("MICROSOFT*XBOX*MEDIA");
    // A plain image, then the known disc layouts' game partition offsets.
    static readonly long[] Partitions = [0, 0x18300000, 0xFD90000, 0x2080000];

    /// <summary>One file: its path inside the image ('/' between folders), first sector and size.</summary>
    public sealed class Entry
    {
        public string Path { get; init; } = "";
        public long Sector { get; init; }
        public long Size { get; init; }
    }

    readonly FileStream fs;
    readonly long partition = -1;
    readonly List<Entry> files = [];

    public Xgd(string isoPath)
    {
        fs = new FileStream(isoPath, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 16);
        try
        {
            foreach (long p in Partitions)
            {
                byte[] vd = Read(p + 32L * SectorSize, SectorSize);
                if (vd.Length == SectorSize && vd.AsSpan(0, Magic.Length).SequenceEqual(Magic)
                    && vd.AsSpan(SectorSize - Magic.Length).SequenceEqual(Magic))
                {
                    partition = p;
                    ReadDir(BitConverter.ToUInt32(vd, 0x14), BitConverter.ToUInt32(vd, 0x18), "", 0);
                    return;
                }
            }
            throw new InvalidDataException("This file is not an Xbox disc image (no XDVDFS volume found).");
        }
        catch { fs.Dispose(); throw; }
    }

    byte[] Read(long offset, long length)
    {
        if (offset >= fs.Length) return [];
        fs.Position = offset;
        var b = new byte[Math.Min(length, fs.Length - offset)];
        fs.ReadExactly(b);
        return b;
    }

    void ReadDir(long sector, long size, string prefix, int depth)
    {
        if (size == 0) return;
        if (depth > 64) throw new InvalidDataException("The disc image's folders are damaged.");
        byte[] dir = Read(partition + sector * SectorSize, size);
        var seen = new HashSet<int>();
        var todo = new Stack<int>([0]);
        while (todo.Count > 0)
        {
            int o = todo.Pop();
            // 0xFF fills the rest of a sector; an offset seen before would loop.
            if (o + 14 > dir.Length || !seen.Add(o) || BitConverter.ToUInt16(dir, o) == 0xFFFF) continue;
            int left = BitConverter.ToUInt16(dir, o), right = BitConverter.ToUInt16(dir, o + 2), nameLen = dir[o + 13];
            if (o + 14 + nameLen > dir.Length) throw new InvalidDataException("The disc image's folders are damaged.");
            var entry = new Entry
            {
                Path = prefix + Encoding.ASCII.GetString(dir, o + 14, nameLen),
                Sector = BitConverter.ToUInt32(dir, o + 4),
                Size = BitConverter.ToUInt32(dir, o + 8),
            };
            if ((dir[o + 12] & 0x10) != 0) ReadDir(entry.Sector, entry.Size, entry.Path + "/", depth + 1);
            else files.Add(entry);
            if (left != 0) todo.Push(left * 4);
            if (right != 0) todo.Push(right * 4);
        }
    }

    /// <summary>The file at this path (any letter case), null when absent.</summary>
    public Entry? Find(string name) => files.FirstOrDefault(f => f.Path.Equals(name.Replace('\\', '/'), StringComparison.OrdinalIgnoreCase));

    /// <summary>Streams a file's bytes to the action, a chunk at a time.</summary>
    void Copy(Entry e, Action<byte[], int> chunk, CancellationToken ct = default)
    {
        var buf = new byte[1 << 20];
        fs.Position = partition + e.Sector * SectorSize;
        for (long left = e.Size; left > 0;)
        {
            ct.ThrowIfCancellationRequested();
            int n = fs.Read(buf, 0, (int)Math.Min(buf.Length, left));
            if (n <= 0) throw new InvalidDataException(e.Path + " runs past the end of the disc image.");
            chunk(buf, n);
            left -= n;
        }
    }

    /// <summary>Lowercase hex SHA-1 of the file's bytes.</summary>
    public string Sha1(Entry e)
    {
        using var h = IncrementalHash.CreateHash(HashAlgorithmName.SHA1);
        Copy(e, (b, n) => h.AppendData(b, 0, n));
        return Convert.ToHexString(h.GetHashAndReset()).ToLowerInvariant();
    }

    /// <summary>
    /// Writes every file under dir with its folders. With repair, a file already on disk with the disc's size and
    /// content is left as it is and the rest are rewritten.
    /// </summary>
    public void ExtractAll(string dir, IProgress<(string, double)> progress, CancellationToken ct, bool repair)
    {
        long total = Math.Max(1, files.Sum(f => f.Size)), done = 0;
        foreach (var e in files)
        {
            ct.ThrowIfCancellationRequested();
            progress.Report((e.Path, done / (double)total));
            string target = Path.Combine(dir, e.Path.Replace('/', Path.DirectorySeparatorChar));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            if (!(repair && File.Exists(target) && new FileInfo(target).Length == e.Size && ModPack.Sha1File(target, ct) == Sha1(e)))
            {
                using (var o = File.Create(target + ".part"))
                    Copy(e, (b, n) => o.Write(b, 0, n), ct);
                File.Move(target + ".part", target, true);
            }
            done += e.Size;
        }
        progress.Report(("", 1));
    }

    public void Dispose() => fs.Dispose();
}
