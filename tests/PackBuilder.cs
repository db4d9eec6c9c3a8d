/*
 * Builds pack files in memory for tests: header fields collect in Head, while Blob appends each
 * payload to one shared data stream and records where it landed. Stock, File and SaveEdit each add
 * to the header and return the builder, so calls chain. Write has to come last. It serializes Head
 * as snake_case JSON and then writes the magic, format 1, the JSON length, the JSON and the data
 * stream in that order. Blob offsets therefore count from the start of the data section, not from
 * the start of the file.
 */
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

/// <summary>Writes .rrxxpack files as ModPack's header comment lays them out.</summary>
public class PackBuilder
{
    public ModPack.Header Head = new() { Format = 1, Id = "test-pack", Title = "Test pack", PackVersion = "1.0" };
    readonly MemoryStream data = new();

    ModPack.Blob Blob(byte[] b)
    {
        // Off is read before the write, so it points at the blob's first byte. For example, a
        // 60-byte ops blob written after a 5-byte one gets Off 5 and Len 60, and the next blob
        // starts at 65.
        var blob = new ModPack.Blob { Off = data.Length, Len = b.Length, Sha1 = ModPack.Sha1Hex(b) };
        data.Write(b, 0, b.Length);
        return blob;
    }

    /// <summary>A stock game file (root-relative to game/) the ops may read, as it is on disk now.</summary>
    public PackBuilder Stock(string rel)
    {
        var b = System.IO.File.ReadAllBytes(Path.Combine(Paths.Game, rel));
        Head.Stock.Add(new ModPack.StockFile { Path = rel, Size = b.Length, Sha1 = ModPack.Sha1Hex(b) });
        return this;
    }

    /// <summary>A file to write: its finished bytes, literal section and ops (literal length, source, offset, copy length).</summary>
    public PackBuilder File(string path, byte[] result, string codec, byte[] literal, params (uint lit, int src, long off, uint len)[] ops)
    {
        // Each op takes 20 bytes in the machine's byte order: literal length at 0, source cut to
        // two bytes at 4, bytes 6 and 7 left zero, offset as eight bytes at 8, and copy length at
        // 16. Three ops make a 60-byte blob.
        var o = new byte[ops.Length * 20];
        for (int i = 0; i < ops.Length; i++)
        {
            BitConverter.GetBytes(ops[i].lit).CopyTo(o, i * 20);
            BitConverter.GetBytes((ushort)ops[i].src).CopyTo(o, i * 20 + 4);
            BitConverter.GetBytes(ops[i].off).CopyTo(o, i * 20 + 8);
            BitConverter.GetBytes(ops[i].len).CopyTo(o, i * 20 + 16);
        }
        byte[] stored = literal;
        // Only the literal section is compressed. Any codec other than "deflate" or "brotli"
        // stores the bytes unchanged but still records the codec name, while Size and Sha1 always
        // describe the finished result.
        if (codec == "deflate")
        {
            var m = new MemoryStream();
            using (var z = new DeflateStream(m, CompressionMode.Compress)) z.Write(literal, 0, literal.Length);
            stored = m.ToArray();
        }
        else if (codec == "brotli") stored = BrotliSharpLib.Brotli.CompressBuffer(literal, 0, literal.Length);
        Head.Files.Add(new ModPack.PackFile { Path = path, Size = result.Length, Sha1 = ModPack.Sha1Hex(result), Ops = Blob(o), Lit = Blob(stored), Codec = codec });
        return this;
    }

    public PackBuilder SaveEdit(byte[] bytes, params (long offset, int length)[] regions)
    {
        // The savegame size matches the 873264-byte buffer that Sandbox.Save writes.
        Head.Save = new ModPack.SaveEdit { SavegameSize = 873264, Data = Blob(bytes),
            Regions = regions.Select(r => new ModPack.Region { Offset = r.offset, Length = r.length }).ToList() };
        return this;
    }

    public string Write(string path)
    {
        var json = JsonSerializer.SerializeToUtf8Bytes(Head, new JsonSerializerOptions
            { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull });
        using var f = System.IO.File.Create(path);
        f.Write(Encoding.ASCII.GetBytes("RRXXPACK"), 0, 8);
        // The header is 8 magic bytes, a 4-byte format and a 4-byte JSON length, so the data
        // section starts at 16 + json.Length.
        f.Write(BitConverter.GetBytes(1), 0, 4);
        f.Write(BitConverter.GetBytes(json.Length), 0, 4);
        f.Write(json, 0, json.Length);
        data.WriteTo(f);
        return path;
    }

    public static byte[] Bytes(string s) => Encoding.ASCII.GetBytes(s);
    /// <summary>
    /// Byte i is (i*7+3) mod 256, for example 0→3, 1→10, 36→255, 37→6. Because 7 is odd, the
    /// sequence only repeats after 256 bytes.
    /// </summary>
    public static byte[] Pattern(int n) => Enumerable.Range(0, n).Select(i => (byte)(i * 7 + 3)).ToArray();
}
