using System.Text.Json;

namespace TalnoTra;

/// <summary>
/// Character wiring for the launcher's Attire tab: 30 wrestler slots and the installed outfits,
/// with preview art from the attire folder or the costume mod.
/// </summary>
public static class Attire
{
    public const string Key = "lambda_model_overrides";
    public const int Colours = 4;

    public static string Dir => System.IO.Path.Combine(Paths.Root, "attire");
    public static string BackupDir => System.IO.Path.Combine(Paths.Root, "attire-backups");

    static readonly JsonSerializerOptions Json = new() { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };

    public class CatalogDiva { public int Edit { get; set; } public string Name { get; set; } = ""; public int Default { get; set; } }
    public class CatalogCostume { public int Id { get; set; } public int Edit { get; set; } public string Label { get; set; } = ""; }
    public class Catalog { public List<CatalogDiva> Divas { get; set; } = []; public List<CatalogCostume> Costumes { get; set; } = []; }

    public record Outfit(int Id, int Edit, string Label, string? Preview, bool FromMod);
    public record Slot(int Edit, string Name, int? Default);

    public static Catalog LoadCatalog()
    {
        var f = System.IO.Path.Combine(Dir, "attire.json");
        try { if (File.Exists(f)) return JsonSerializer.Deserialize<Catalog>(File.ReadAllText(f), Json) ?? new(); }
        catch { }
        return new();
    }

    public static HashSet<int> InstalledIds()
    {
        var set = new HashSet<int>();
        if (!Directory.Exists(Paths.Dlc)) return set;
        // A mod counts only when cos.dat holds an integer id and an "e<id>" folder sits beside it.
        foreach (var d in Directory.GetDirectories(Paths.Dlc, Costumes.Prefix + "*"))
        {
            var dat = System.IO.Path.Combine(d, "cos.dat");
            if (File.Exists(dat) && int.TryParse(File.ReadAllText(dat).Trim(), out var id)
                && Directory.Exists(System.IO.Path.Combine(d, "e" + id)))
                set.Add(id);
        }
        return set;
    }

    /// <summary>The 30 switch-chooser slots, in game order.</summary>
    public static List<Slot> Slots(Catalog cat)
    {
        var result = new List<Slot>();
        for (var s = 1; s <= 30; s++)
        {
            var c = cat.Divas.FirstOrDefault(x => x.Edit == s);
            // Slots that are missing from the catalog or have an empty name get a generic label
            // and a null Default.
            result.Add(new Slot(s, !string.IsNullOrEmpty(c?.Name) ? c!.Name : $"Created wrestler {s}", c?.Default));
        }
        return result;
    }

    /// <summary>
    /// Selectable outfits: one card per installed costume. Costume mods that don't appear in the
    /// catalog use their folder name from the launcher settings, and anything else gets a generic label.
    /// </summary>
    public static List<Outfit> Outfits(Catalog cat, Config cfg)
    {
        var have = InstalledIds();
        var result = new List<Outfit>();
        // Order is catalog costumes, then config folders, then leftover ids.
        foreach (var c in cat.Costumes.Where(c => have.Contains(c.Id)))
            result.Add(new Outfit(c.Id, c.Edit, c.Label, Img(System.IO.Path.Combine(Dir, $"{c.Id}.jpg")), false));
        var known = result.Select(o => o.Id).ToHashSet();
        // known.Add skips id 0 and repeats, so the first folder alphabetically wins a shared id.
        foreach (var (folder, st) in cfg.Costumes.OrderBy(kv => kv.Key, StringComparer.OrdinalIgnoreCase))
            if (st.Id != 0 && have.Contains(st.Id) && known.Add(st.Id))
            {
                var dir = System.IO.Path.Combine(Paths.CostumeMods, folder);
                var prev = new[] { "preview.jpg", "preview.png" }.Select(f => System.IO.Path.Combine(dir, f)).FirstOrDefault(File.Exists);
                result.Add(new Outfit(st.Id, 0, folder, prev, true));
            }
        foreach (var id in have.Where(i => !known.Contains(i)).OrderBy(i => i))
            result.Add(new Outfit(id, 0, $"Costume {id}", Img(System.IO.Path.Combine(Dir, $"{id}.jpg")), false));
        return result;
    }

    static string? Img(string p) => File.Exists(p) ? p : null;

    /// <summary>slot edit# -> per-text-colour picks (index 0-3), only for slots that are overridden.
    /// A slot written as a single number applies it to every colour.</summary>
    public static Dictionary<int, int[]> Current(Toml t)
    {
        var d = new Dictionary<int, int[]>();
        foreach (var (slot, rest) in Entries(t.Get(Key) ?? ""))
        {
            // Tokens always returns four entries. A first pick of 0 means the slot isn't
            // overridden, so it is left out.
            var picks = Tokens(rest).Select(Lead).ToArray();
            if (picks[0] > 0) d[slot] = picks;
        }
        return d;
    }

    /// <summary>
    /// Reads only leading digits: "12abc" gives 12, and "x5", "" or an overflowing number give 0.
    /// </summary>
    static int Lead(string tok) => int.TryParse(new string(tok.TakeWhile(char.IsDigit).ToArray()), out var n) ? n : 0;

    /// <summary>One token per colour; missing or non-numeric ones repeat the first.</summary>
    static string[] Tokens(string rest)
    {
        var t = rest.Split('/').Select(x => x.Trim()).ToArray();
        var tokens = new string[Colours];
        for (var c = 0; c < Colours; c++)
            tokens[c] = (t.Length == 1 || c >= t.Length || Lead(t[c]) == 0) ? t[0] : t[c];
        return tokens;
    }

    /// <summary>
    /// Entries without "=" or with a non-integer slot are dropped. Duplicate slots stay in order,
    /// so Apply updates the first and Current keeps the last.
    /// </summary>
    static List<(int slot, string rest)> Entries(string v) =>
        v.Split(',').Select(e => e.Trim()).Where(e => e.Length > 0)
         .Select(e => (i: e.IndexOf('='), e))
         .Where(x => x.i > 0 && int.TryParse(x.e[..x.i].Trim(), out _))
         .Select(x => (int.Parse(x.e[..x.i].Trim()), x.e[(x.i + 1)..].Trim()))
         .ToList();

    /// <summary>Merge picks into the toml array, keep the user's other entries, back it up first.</summary>
    public static string Apply(Dictionary<int, int[]> picks)
    {
        var t = new Toml();
        var list = Entries(t.Get(Key) ?? "");
        foreach (var (slot, wanted) in picks)
        {
            var i = list.FindIndex(e => e.slot == slot);
            // A new slot has all-null tokens, so every colour is written as a bare number.
            var cur = i >= 0 ? Tokens(list[i].rest) : new string?[Colours];
            var tok = new string[Colours];
            for (var c = 0; c < Colours; c++)
                tok[c] = cur[c] is { } k && Lead(k) == wanted[c] ? k : wanted[c].ToString();
            // Four equal tokens collapse to one, e.g. 5,5,5,5 gives "5"; otherwise "5/7/5/5".
            var val = tok.All(x => x == tok[0]) ? tok[0] : string.Join("/", tok);
            if (i >= 0) list[i] = (slot, val); else list.Add((slot, val));
        }
        // The backup is taken before Save so it holds the previous file. It is "" when no toml
        // exists yet.
        var backup = Backup();
        // Only entries that Entries parsed are written back, sorted by slot and quoted as one TOML
        // string.
        t.Set(Key, "\"" + string.Join(", ", list.OrderBy(e => e.slot).Select(e => $"{e.slot}={e.rest}")) + "\"");
        t.Save();
        return backup;
    }

    /// <summary>Copy the current RumbleRosesReX.toml to attire-backups/, keep the last 10.</summary>
    static string Backup()
    {
        if (!File.Exists(Paths.Toml)) return "";
        Directory.CreateDirectory(BackupDir);
        // Names have one-second resolution, so two backups in the same second overwrite each
        // other.
        var p = System.IO.Path.Combine(BackupDir, $"RumbleRosesReX-{DateTime.Now:yyyyMMdd-HHmmss}.toml");
        File.Copy(Paths.Toml, p, true);
        // timestamps sort lexically; keep the 10 newest
        foreach (var old in Directory.GetFiles(BackupDir, "RumbleRosesReX-*.toml").OrderByDescending(f => f).Skip(10))
            File.Delete(old);
        return p;
    }
}
