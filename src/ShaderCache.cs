using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;

namespace TalnoTra;

/// <summary>
/// The native renderer's shader cache: built by the game build itself (--torrinix_build_shader_cache) from the game
/// files, and stamped with a fingerprint of the game exe and the assets, so a changed build or changed files make it stale.
/// </summary>
public static class ShaderCache
{
    /// <summary>ThisRunOnly: the failure says nothing about this PC's renderer (the build could not start or run).</summary>
    public record Result(bool Ok, string Message, bool ThisRunOnly = false);

    public static string CacheFile => Path.Combine(Paths.Game, "shader_cache.bin");
    public static string StampFile => Path.Combine(Paths.Game, "shader_cache.stamp");

    /// <summary>The cache file exists and the stamp matches the game files as they are now.</summary>
    public static bool Current => IsCurrent(Paths.Assets);

    static bool IsCurrent(string assets)
    {
        try { return File.Exists(CacheFile) && File.Exists(StampFile) && File.ReadAllText(StampFile) == Fingerprint(assets); }
        catch { return false; }
    }

    static string Fingerprint(string assets)
    {
        var text = new StringBuilder();
        var exe = new FileInfo(Paths.GameExe);
        text.Append($"exe {exe.Length} {exe.LastWriteTimeUtc.Ticks}\n");
        foreach (var f in Directory.GetFiles(assets, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
        {
            var i = new FileInfo(f);
            text.Append($"{Path.GetRelativePath(assets, f)} {i.Length} {i.LastWriteTimeUtc.Ticks}\n");
        }
        return ModPack.Sha1Hex(Encoding.UTF8.GetBytes(text.ToString()));
    }

    public static Result EnsurePresent(string assets, IProgress<string>? progress = null, CancellationToken ct = default)
        => IsCurrent(assets) ? new Result(true, "the shader cache is up to date") : Build(assets, progress, ct);

    /// <summary>Runs the game build to make the cache; a cancel kills it and throws OperationCanceledException.</summary>
    public static Result Build(string assets, IProgress<string>? progress = null, CancellationToken ct = default)
    {
        string failures = CacheFile + ".failures.txt";
        Process p;
        try
        {
            if (File.Exists(failures)) File.Delete(failures);
            p = Process.Start(new ProcessStartInfo(Paths.GameExe, "--torrinix_build_shader_cache")
            {
                WorkingDirectory = Paths.Game, UseShellExecute = false, RedirectStandardOutput = true, CreateNoWindow = true,
            }) ?? throw new InvalidOperationException("rumble_roses_xx.exe did not start");
        }
        catch (Exception e)
        {
            NativeRenderer.Log("shader cache: could not start the game build: " + e.Message);
            return new Result(false, "The game could not be started to build the shader cache: " + e.Message, true);
        }
        using (p)
        using (ct.Register(() => { try { p.Kill(); } catch { } }))
        {
            string? line;
            while ((line = p.StandardOutput.ReadLine()) != null)
                if (!ct.IsCancellationRequested) progress?.Report(line);
            p.WaitForExit();
            ct.ThrowIfCancellationRequested();
            if (p.ExitCode == 0 && File.Exists(CacheFile))
            {
                File.WriteAllText(StampFile, Fingerprint(assets));
                NativeRenderer.Log("shader cache built");
                return new Result(true, "the shader cache was built");
            }
            if (File.Exists(failures) && File.ReadAllLines(failures) is { Length: > 0 } failed)
            {
                NativeRenderer.Log("shader cache: the game failed on " + string.Join("; ", failed));
                return new Result(false, $"The native renderer failed to build {failed.Length} shader container(s) on this PC: {failed[0]}");
            }
            NativeRenderer.Log($"shader cache: the build stopped with exit code {p.ExitCode}");
            return new Result(false, $"The shader cache build stopped early (exit code {p.ExitCode}).", true);
        }
    }
}
