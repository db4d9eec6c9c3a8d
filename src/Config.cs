/*
 * Holds the launcher's settings and per-costume state, and reads and writes them as indented JSON
 * at the config path.
 */
using System.Text.Json;

namespace TalnoTra;

public class CostumeState
{
    public int Id { get; set; }
    public bool Enabled { get; set; } = true;
}

public class Config
{
    public bool SkipLauncher { get; set; }
    public bool CheckForUpdates { get; set; } = true;
    public bool AutoSuperStar { get; set; } = true;
    public Dictionary<string, CostumeState> Costumes { get; set; } = new();

    static readonly JsonSerializerOptions Opts = new() { WriteIndented = true };

    public static Config Load()
    {
        // Any read or parse failure, or a file containing a JSON null, yields default settings
        // instead of throwing.
        try { return JsonSerializer.Deserialize<Config>(File.ReadAllText(Paths.Config)) ?? new(); }
        catch { return new(); }
    }

    public void Save() => File.WriteAllText(Paths.Config, JsonSerializer.Serialize(this, Opts));
}
