using System.Text;

namespace TalnoTra;

/// <summary>
/// Outfit mods: each <c>mods/costumes/&lt;name&gt;/</c> folder contains a cos.dat
/// (its costume id), a DLcosN.pac, and the matching e&lt;N&gt; model folder.
/// An enabled mod is copied into a free DLC slot (448 up, skipping official
/// DLC ids and ids held by ModPacks or other mods) as mods/dlc/RRXXMOD0&lt;id&gt;,
/// with its files renamed and its costume record patched to the new id, and a
/// matching headers/RRXXMOD0&lt;id&gt;.header. A disabled mod has both removed.
/// </summary>
public static class Costumes
{
    /// <summary>
    /// Ids never given to a mod, and a held id found here is always reassigned. Range(412, 36)
    /// covers 412 to 447, so 448 is the first id past that run.
    /// </summary>
    private static readonly HashSet<int> OfficialDlc =
        [..Enumerable.Range(400, 8), ..Enumerable.Range(412, 36), 460, 461, 462, 463,
         ..Enumerable.Range(468, 12), ..Enumerable.Range(500, 5), ..Enumerable.Range(507, 13),
         ..Enumerable.Range(530, 5), 540, 541, 542, 544, 546, 548, 549];
    /// <summary>
    /// The search starts here and steps past anything taken, so with 460 to 463 official and 448 to
    /// 459 in use the next id is 464.
    /// </summary>
    private const int FirstFree = 448;
    public const string Prefix = "RRXXMOD0";

    public record ModFolder(string Name, string Path, int OldId);

    public static List<ModFolder> Scan()
    {
        var result = new List<ModFolder>();
        if (!Directory.Exists(Paths.CostumeMods)) return result;
        // The sort makes assignment order repeatable, so earlier folders get lower ids. Folders
        // without a cos.dat that parses as an integer are skipped.
        foreach (var dir in Directory.GetDirectories(Paths.CostumeMods).OrderBy(d => d, StringComparer.OrdinalIgnoreCase))
        {
            var dat = Path.Combine(dir, "cos.dat");
            if (File.Exists(dat) && int.TryParse(File.ReadAllText(dat).Trim(), out var id))
                result.Add(new ModFolder(Path.GetFileName(dir), dir, id));
        }
        return result;
    }

    /// <summary>
    /// Ids taken by anything else that will be installed: vanilla DLC, ModPacks,
    /// and other installed slots. exceptFolder keeps a slot's own id out of a retry.
    /// </summary>
    private static HashSet<int> UsedIds(string? exceptFolder = null)
    {
        var used = new HashSet<int>(OfficialDlc);
        used.UnionWith(ModPack.ReservedDlcIds());
        if (!Directory.Exists(Paths.Dlc)) return used;
        foreach (var dir in Directory.GetDirectories(Paths.Dlc))
        {
            // An exact, case-sensitive match with the slot folder name.
            if (Path.GetFileName(dir) == exceptFolder) continue;
            var dat = Path.Combine(dir, "cos.dat");
            if (File.Exists(dat) && int.TryParse(File.ReadAllText(dat).Trim(), out var id))
                used.Add(id);
        }
        return used;
    }

    /// <summary>
    /// Brings mods/dlc and mods/headers in line with what the UI settled on.
    /// With masterOn false every costume is removed; otherwise each one's slot is
    /// taken over or freed to match its toggle. Returns the actions taken.
    /// </summary>
    public static List<string> Apply(Config cfg, bool masterOn)
    {
        var actions = new List<string>();
        var mods = Scan();
        var names = mods.Select(m => m.Name).ToHashSet();
        // ToList takes a snapshot because entries are removed from cfg.Costumes inside the loop.
        foreach (var gone in cfg.Costumes.Keys.Where(k => !names.Contains(k)).ToList())
        {
            Uninstall(cfg.Costumes[gone].Id);
            cfg.Costumes.Remove(gone);
            actions.Add($"{gone}: folder removed, slot freed");
        }

        foreach (var m in mods)
        {
            if (!cfg.Costumes.TryGetValue(m.Name, out var st)) cfg.Costumes[m.Name] = st = new CostumeState();
            if (!masterOn || !st.Enabled)
            {
                // The id stays in the config, so re-enabling tries the same slot again.
                if (st.Id != 0 && Uninstall(st.Id)) actions.Add($"{m.Name}: turned off");
                continue;
            }
            // Re-assigned if the held id is an official DLC id or now collides
            // with another mod's slot; new ids are taken from 448 up.
            var used = UsedIds(st.Id == 0 ? null : Prefix + st.Id);
            // Entries that are turned off but still hold an id also block that id.
            foreach (var kv in cfg.Costumes.Where(kv => kv.Key != m.Name && kv.Value.Id != 0)) used.Add(kv.Value.Id);
            if (st.Id == 0 || OfficialDlc.Contains(st.Id) || used.Contains(st.Id))
            {
                var id = FirstFree;
                while (used.Contains(id)) id++;
                st.Id = id;
            }
            // An existing slot folder counts as installed; its contents aren't checked.
            if (Directory.Exists(InstalledPath(st.Id)))
            {
                actions.Add($"{m.Name}: on (costume {st.Id})");
                continue;
            }
            // A failed install is removed again, so its half-made folder never counts as installed.
            try { Install(m, st.Id); } catch { Uninstall(st.Id); throw; }
            actions.Add($"{m.Name}: installed as costume {st.Id}");
        }

        // Anything left that no enabled costume owns — a folder dropped in and
        // reassigned by hand, a stale slot, a removed mod's leftover.
        var owned = cfg.Costumes.Values.Where(s => s.Id != 0 && masterOn && s.Enabled)
            .Select(s => Prefix + s.Id).ToHashSet();
        // ModPack slots count as owned, so the sweep below leaves them in place.
        owned.UnionWith(ModPack.ReservedDlcIds().Select(id => Prefix + id));
        if (Directory.Exists(Paths.Dlc))
            foreach (var dir in Directory.GetDirectories(Paths.Dlc, Prefix + "*"))
            {
                if (owned.Contains(Path.GetFileName(dir))) continue;
                var tail = Path.GetFileName(dir)[Prefix.Length..];
                // A tail that isn't the plain slot number (letters, leading zeros) names no slot: the folder itself goes.
                if (int.TryParse(tail, out var id) && id.ToString() == tail) Uninstall(id); else Directory.Delete(dir, true);
                actions.Add("removed unowned slot " + Path.GetFileName(dir));
            }
        // Saved once at the end, which also records ids assigned above.
        cfg.Save();
        return actions;
    }

    private static string InstalledPath(int id) => Path.Combine(Paths.Dlc, Prefix + id);

    private static bool Uninstall(int id)
    {
        var did = false;
        var dir = InstalledPath(id);
        if (Directory.Exists(dir)) { Directory.Delete(dir, true); did = true; }
        var header = Path.Combine(Paths.DlcHeaders, Prefix + id + ".header");
        if (File.Exists(header)) { File.Delete(header); did = true; }
        return did;
    }

    private static void Install(ModFolder m, int newId)
    {
        var dst = InstalledPath(newId);
        // Cleared first so files from an earlier install don't survive into this one.
        if (Directory.Exists(dst)) Directory.Delete(dst, true);
        CopyDir(m.Path, dst);
        var (o, n) = (m.OldId.ToString(), newId.ToString());
        // The pac is always renamed. The model folder and its .def and figure.txt files are
        // renamed only when the id changes.
        File.Move(Path.Combine(dst, $"DLcos{o}.pac"), Path.Combine(dst, $"DLcos{n}.pac"));
        if (o != n)
        {
            Directory.Move(Path.Combine(dst, "e" + o), Path.Combine(dst, "e" + n));
            foreach (var suffix in new[] { ".def", "figure.txt" })
                File.Move(Path.Combine(dst, "e" + n, "e" + o + suffix),
                          Path.Combine(dst, "e" + n, "e" + n + suffix));
        }
        // Rewritten with the new id so UsedIds sees this slot as holding it.
        File.WriteAllText(Path.Combine(dst, "cos.dat"), n);
        PatchRecord(Path.Combine(dst, "DLcos" + n + ".pac"), newId);
        Directory.CreateDirectory(Paths.DlcHeaders);
        WriteHeader(Prefix + newId, null);
    }

    // The .pac's costume record is keyed by its entry id. Replacing the id in
    // place keeps pac, e<N> folder and record in agreement for any slot.
    private static void PatchRecord(string pac, int newId)
    {
        var b = File.ReadAllBytes(pac);
        // u32 entry count at offset 4, then 12-byte table rows from offset 8: entry id, offset,
        // length. Fields are read in host order.
        var n = BitConverter.ToUInt32(b, 4);
        for (var i = 0; i < n; i++)
        {
            var entry = BitConverter.ToUInt32(b, 8 + 12 * i);
            var off = BitConverter.ToUInt32(b, 12 + 12 * i);
            var len = BitConverter.ToUInt32(b, 16 + 12 * i);
            if (entry != 0) continue;
            // Offsets count from the end of the table. For example, with n = 3 the table ends at 8
            // + 36 = 44, so the record sits at 44 + off.
            long rec = 8 + 12 * n + off;
            // Needs at least the 16-byte head so the name area below isn't negative.
            if (rec + len > b.Length || len < 16)
                throw new InvalidDataException("bad costume record in " + pac);
            // The id is written big-endian, unlike the table fields.
            b[rec] = (byte)(newId >> 24); b[rec+1] = (byte)(newId >> 16);
            b[rec+2] = (byte)(newId >> 8); b[rec+3] = (byte)newId;
            // The name follows the 0x10-byte head as UTF-16BE; it's zeroed
            // first so a shorter name leaves no stale fragment.
            Array.Clear(b, (int)rec + 16, (int)len - 16);
            var name = Encoding.BigEndianUnicode.GetBytes("dl_bat" + newId);
            // Truncated to the record's name area. For example, "dl_bat448" is 9 chars, which is
            // 18 bytes.
            Array.Copy(name, 0, b, rec + 16, Math.Min(name.Length, len - 16));
            File.WriteAllBytes(pac, b);
            return;
        }
        throw new InvalidDataException("no costume record (entry 0) in " + pac);
    }

    /// <summary>Writes a DLC header. Title null = no title text.</summary>
    public static void WriteHeader(string fileName, string? title)
    {
        Directory.CreateDirectory(Paths.DlcHeaders);
        // A fixed 0x148-byte layout. The title starts at 8 with up to 0xFE bytes (127 UTF-16
        // chars, never half a char). The file name starts at 0x108 with up to 0x2A bytes.
        // Unwritten bytes stay zero.
        var b = new byte[0x148];
        b[3] = 1; b[7] = 2;
        if (title != null)
        {
            var t = Encoding.BigEndianUnicode.GetBytes(title);
            Array.Copy(t, 0, b, 8, Math.Min(t.Length, 0xFE));
        }
        // ASCII encoding turns any non-ASCII character into '?'.
        var f = Encoding.ASCII.GetBytes(fileName);
        Array.Copy(f, 0, b, 0x108, Math.Min(f.Length, 0x2A));
        b[0x140] = 0x4B; b[0x141] = 0x4E; b[0x142] = 0x07; b[0x143] = 0xD1;
        File.WriteAllBytes(Path.Combine(Paths.DlcHeaders, fileName + ".header"), b);
    }

    private static void CopyDir(string src, string dst)
    {
        Directory.CreateDirectory(dst);
        foreach (var f in Directory.GetFiles(src))
            File.Copy(f, Path.Combine(dst, Path.GetFileName(f)), true);
        foreach (var d in Directory.GetDirectories(src))
            CopyDir(d, Path.Combine(dst, Path.GetFileName(d)));
    }
}
