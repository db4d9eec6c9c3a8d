/*
 * Reports the launcher's version and compares version strings. Installed returns the text of
 * version.txt under the root, without a leading v, when it parses, and otherwise the built-in
 * constant. Parse drops a leading v, turns a trailing letter into a revision and pads a bare
 * number to major.minor. Newer then compares two versions, treating missing parts as 0.
 */
namespace TalnoTra;

public static class AppVersion
{
    public const string Launcher = "1.5";

    public static string File => System.IO.Path.Combine(Paths.Root, "version.txt");

    public static string Installed
    {
        get
        {
            try
            {
                var text = System.IO.File.ReadAllText(File).Trim();
                if (Parse(text) != null) return text.TrimStart('v', 'V');
            }
            catch { }
            return Launcher;
        }
    }

    public static System.Version? Parse(string? s)
    {
        s = s?.Trim().TrimStart('v', 'V');
        if (string.IsNullOrEmpty(s)) return null;
        var rev = 0;
        if (char.IsAsciiLetter(s[^1]))
        {
            // A trailing letter becomes the revision: "1.5b" gives rev 2 and leaves "1.5", which
            // parses to 1.5.0.2.
            rev = char.ToLowerInvariant(s[^1]) - 'a' + 1;
            s = s[..^1];
            if (s.Length == 0 || !char.IsAsciiDigit(s[^1])) return null;
        }
        if (!s.Contains('.')) s += ".0";
        return System.Version.TryParse(s, out var v)
            ? rev == 0 ? v
            : v.Revision >= 0 ? null
            : new System.Version(v.Major, v.Minor, System.Math.Max(v.Build, 0), rev)
            : null;
    }

    /// <summary>True if a is newer than b (missing parts count as 0, "a" as 1).</summary>
    public static bool Newer(string? a, string? b)
    {
        static System.Version N(System.Version v) => new(v.Major, v.Minor, System.Math.Max(v.Build, 0), System.Math.Max(v.Revision, 0));
        var va = Parse(a);
        var vb = Parse(b);
        return va != null && vb != null && N(va) > N(vb);
    }
}
