/*
 * Builds a timestamped zip on the desktop, or in a given folder. It holds the game logs, the
 * game's toml and the launcher CLI log, and, when the native renderer is available, its log and
 * the shader cache stamp and failure list. Each file goes through Scrub, which masks the user's
 * home path and name. An info.txt entry records the launcher version, time, OS and any files that
 * were not found.
 */
using System.IO.Compression;
using System.Text.RegularExpressions;

namespace TalnoTra;

public static class BugReport
{
    /// <summary>Zip of every TORRINIX log and our config, personal bits scrubbed.</summary>
    public static string Create(string? outDir = null)
    {
        outDir ??= Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        Directory.CreateDirectory(outDir);
        var zip = System.IO.Path.Combine(outDir, $"TORRINIX-bug-report-{DateTime.Now:yyyyMMdd-HHmmss}.zip");
        var files = new List<(string src, string name)>();
        if (Directory.Exists(Paths.Game))
            foreach (var f in Directory.GetFiles(Paths.Game, "log*.txt"))
                files.Add((f, "game/" + System.IO.Path.GetFileName(f)));
        files.Add((Paths.Toml, "game/RumbleRosesReX.toml"));
        files.Add(( System.IO.Path.Combine(ModPack.Dir, "cli-log.txt"), "launcher/cli-log.txt" ));
        if (NativeRenderer.Available)
        {
            files.Add((NativeRenderer.LogFile, "launcher/launcher-native.log"));
            files.Add((ShaderCache.StampFile, "game/shader_cache.stamp"));
            files.Add((ShaderCache.CacheFile + ".failures.txt", "game/shader_cache.bin.failures.txt"));
        }

        // infoWriter is declared after z, so it is disposed first and flushed before the archive is
        // closed.
        using var z = ZipFile.Open(zip, ZipArchiveMode.Create);
        var info = new List<string>
        {
            "TORRINIX launcher " + AppVersion.Installed,
            $"{DateTime.Now:u}",
            Environment.OSVersion.ToString(),
        };
        foreach (var (src, name) in files)
        {
            // An absent file is noted in info.txt and skipped, so one missing log does not stop
            // the report being written.
            if (!File.Exists(src)) { info.Add("missing: " + name); continue; }
            // logs are written live by the game, so read past the writer's exclusive lock
            using var fs = new FileStream(src, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var sr = new StreamReader(fs);
            using var w = new StreamWriter(z.CreateEntry(name, CompressionLevel.Optimal).Open());
            // Each file is read whole into memory, then scrubbed before it is compressed into its
            // entry.
            w.Write(Scrub(sr.ReadToEnd()));
        }
        using var infoWriter = new StreamWriter(z.CreateEntry("info.txt").Open());
        infoWriter.Write(string.Join("\n", info));
        return zip;
    }

    public static string Scrub(string text)
    {
        var s = text;
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        if (!string.IsNullOrEmpty(home))
        {
            // The home path is replaced in both backslash and forward-slash forms,
            // case-insensitively, so paths written either way are masked.
            s = Regex.Replace(s, Regex.Escape(home), @"C:\Users\<user>", RegexOptions.IgnoreCase);
            s = Regex.Replace(s, Regex.Escape(home.Replace('\\', '/')), "C:/Users/<user>", RegexOptions.IgnoreCase);
        }
        // Home paths are replaced before the bare user name. In the other order the name inside
        // the path would already be masked, and the full-path pattern would no longer match.
        var user = Environment.UserName;
        if (user.Length >= 3) // very short names like "al" would redact random words
            s = Regex.Replace(s, Regex.Escape(user), "<user>", RegexOptions.IgnoreCase);
        return s;
    }
}
