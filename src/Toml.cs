using System.Text.RegularExpressions;

namespace TalnoTra;

/// <summary>
/// The game's settings file (RumbleRosesReX.toml), read and edited line by line: comments, order,
/// sections and blank lines stay as they were; only the lines of the keys set change.
/// </summary>
public class Toml
{
    readonly List<string> lines = [];

    /// <summary>Reads Paths.Toml; a missing file is an empty one.</summary>
    public Toml()
    {
        if (File.Exists(Paths.Toml)) lines.AddRange(File.ReadAllLines(Paths.Toml));
    }

    int Find(string key)
    {
        var re = new Regex(@"^\s*" + Regex.Escape(key) + @"\s*=");
        return lines.FindIndex(l => re.IsMatch(l));
    }

    /// <summary>The key's value: a quoted string without its quotes, a bare value as written, null when absent.</summary>
    public string? Get(string key)
    {
        int i = Find(key);
        if (i < 0) return null;
        string v = lines[i][(lines[i].IndexOf('=') + 1)..].Trim();
        if (v.StartsWith("\""))
        {
            var m = Regex.Match(v, @"^""((?:[^""\\]|\\.)*)""");
            return m.Success ? Regex.Unescape(m.Groups[1].Value) : v.Trim('"');
        }
        int hash = v.IndexOf('#');
        return (hash >= 0 ? v[..hash] : v).Trim();
    }

    public string GetStr(string key, string def) => Get(key) ?? def;

    public bool GetBool(string key, bool def) => bool.TryParse(Get(key), out var b) ? b : def;

    public void SetStr(string key, string text) => Set(key, "\"" + text.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"");

    public void Set(string key, bool value) => Set(key, value ? "true" : "false");

    /// <summary>Writes the given TOML value text as it is.</summary>
    public void Set(string key, string value) => SetLine(key, key + " = " + value);

    /// <summary>The key's whole line as it stands, "" when absent.</summary>
    public string GetLine(string key) => Find(key) is var i and >= 0 ? lines[i] : "";

    /// <summary>Puts the whole line in the key's place; a new key goes at the top level, and "" removes the key.</summary>
    public void SetLine(string key, string line)
    {
        int i = Find(key);
        if (line.Length == 0) { if (i >= 0) lines.RemoveAt(i); return; }
        if (i >= 0) { lines[i] = line; return; }
        int section = lines.FindIndex(l => l.TrimStart().StartsWith("["));
        lines.Insert(section < 0 ? lines.Count : section, line);
    }

    public void Save()
    {
        Directory.CreateDirectory(Paths.Game);
        File.WriteAllLines(Paths.Toml, lines);
    }
}
