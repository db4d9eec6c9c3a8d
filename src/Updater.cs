/*
 * Looks up the newest GitHub release and downloads its game zip into update-download, refusing any
 * file whose SHA-256 does not match the release's digest. It then updates the installed copy from
 * that zip. FetchLatest turns the release JSON into Release and Asset records, and Download
 * fetches and verifies the asset. Apply hashes each program-file entry against the installed file,
 * moves changed originals into a timestamped backup folder, and puts them back if any write fails.
 * Repair and RepairFromRelease wrap Apply to fill in late-added files once per installed version.
 * Cli chains these steps for command-line use and appends its log to cli-log.txt.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace TalnoTra;

/// <summary>
/// GitHub Releases lookup + safe updater for already-installed launchers.
///
/// Program files inside the game zip are replaced in place; files a user
/// could have edited are never touched by an update.
/// Every download is checked against the GitHub-provided SHA-256, the
/// previous files land in <c>update-backups\</c>, and a failed replace
/// restores everything.
/// </summary>
public static class Updater
{
    public const string Repo = "melraren/RumbleRosesReX";
    public const string ReleasesPage = $"https://github.com/{Repo}/releases/latest";
    /// <summary>
    /// When the environment variable is set, its value replaces the GitHub endpoint; otherwise the
    /// public latest-release URL is used.
    /// </summary>
    static string Api => Environment.GetEnvironmentVariable("TORRINIX_RELEASES_API") ?? $"https://api.github.com/repos/{Repo}/releases/latest";
    public const string LauncherName = "TORRINIX Launcher.exe";

    static readonly Regex GameZip = new(@"^TORRINIX-Recomp-[\w.\-]+\.zip$", RegexOptions.IgnoreCase);
    /// <summary>Files a release added after the initial zip shipped. A missing
    /// one triggers a one-time repair.</summary>
    static readonly string[] LateFiles = ["game/pipelines_seed.bin"];

    public static string BackupRoot => Path.Combine(Paths.Root, "update-backups");
    static string DownloadDir => Path.Combine(Paths.Root, "update-download");

    /// <summary>
    /// Each call builds a new client with its own timeout, and callers dispose it through using.
    /// </summary>
    static HttpClient Http(TimeSpan timeout)
    {
        var h = new HttpClient { Timeout = timeout };
        // GitHub's API rejects requests that carry no User-Agent header.
        h.DefaultRequestHeaders.UserAgent.ParseAdd("TORRINIX-Launcher/" + AppVersion.Launcher);
        return h;
    }

    /// <summary>Latest release + its game zip asset. Throws on network errors
    /// so callers can tell "offline" from "up to date".</summary>
    public static async Task<Release> FetchLatest(CancellationToken ct = default)
    {
        using HttpClient http = Http(TimeSpan.FromSeconds(15));
        http.DefaultRequestHeaders.Accept.ParseAdd("application/vnd.github+json");
        string json = await http.GetStringAsync(Api, ct);
        using JsonDocument doc = JsonDocument.Parse(json);

        var root = doc.RootElement;
        Asset? game = null;
        foreach (var a in root.GetProperty("assets").EnumerateArray())
        {
            string name = a.GetProperty("name").GetString() ?? "";
            // A digest looks like "sha256:<hex>". The 7-character prefix is cut off and the rest
            // is lowercased to match the lowercase hex from Sha256(). Any other algorithm or a
            // missing digest gives null, and Download then refuses the asset.
            string? digest = a.TryGetProperty("digest", out var d) && d.ValueKind == JsonValueKind.String
                ? d.GetString() : null;
            string? sha = digest != null && digest.StartsWith("sha256:", StringComparison.OrdinalIgnoreCase)
                ? digest[7..].ToLowerInvariant() : null;
            var asset = new Asset(name, a.GetProperty("size").GetInt64(),
                a.GetProperty("browser_download_url").GetString() ?? "", sha);
            // If several assets match the zip pattern, the last one listed wins; if none match,
            // Release.Game stays null.
            if (GameZip.IsMatch(name)) game = asset;
        }
        // GetProperty throws when a field is absent, while a JSON null gives the "" or
        // ReleasesPage fallback.
        return new Release(root.GetProperty("tag_name").GetString() ?? "",
            root.GetProperty("name").GetString() ?? "",
            root.GetProperty("html_url").GetString() ?? ReleasesPage, game);
    }

    /// <summary>Downloads an asset to the launcher folder, reporting 0..1, and
    /// returns the path once the SHA-256 matched.</summary>
    public static async Task<string> Download(Asset a, IProgress<double>? progress, CancellationToken ct)
    {
        if (a.Sha256 == null)
            throw new InvalidDataException($"{a.Name}: the release lists no SHA-256 digest, so it can't be checked. Download it from the release page instead.");
        Directory.CreateDirectory(DownloadDir);
        string path = Path.Combine(DownloadDir, a.Name);
        // A file left by an earlier run is reused without any network access, but only when its
        // hash already matches.
        if (File.Exists(path) && Sha256(path) == a.Sha256)
        {
            progress?.Report(1);
            return path;
        }

        using HttpClient http = Http(TimeSpan.FromMinutes(30));
        // ResponseHeadersRead streams the body instead of buffering the whole zip in memory.
        using (HttpResponseMessage resp = await http.GetAsync(a.Url, HttpCompletionOption.ResponseHeadersRead, ct))
        {
            resp.EnsureSuccessStatusCode();
            // Without a Content-Length the asset size from the release is used. Progress is only
            // reported when the total is positive, which avoids dividing by zero: 32 MiB read of
            // 64 MiB reports 0.5.
            long total = resp.Content.Headers.ContentLength ?? a.Size;
            using Stream src = await resp.Content.ReadAsStreamAsync(ct);
            using FileStream dst = File.Create(path + ".part");
            byte[] buf = new byte[64 * 1024];
            long done = 0;
            int n;
            while ((n = await src.ReadAsync(buf, ct)) > 0)
            {
                await dst.WriteAsync(buf.AsMemory(0, n), ct);
                done += n;
                if (total > 0) progress?.Report((double)done / total);
            }
        }
        // overwrite replaces a stale file with the same name whose hash did not match at the reuse
        // check.
        File.Move(path + ".part", path, overwrite: true);
        string got = Sha256(path);
        if (got != a.Sha256)
        {
            File.Delete(path);
            throw new InvalidDataException($"{a.Name}: SHA-256 mismatch (got {got}, want {a.Sha256}). File deleted.");
        }
        return path;
    }

    public static string Sha256(string path)
    {
        // The share flags let the file be hashed while another process holds it open, such as the
        // running launcher exe.
        using var s = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        return Convert.ToHexString(SHA256.HashData(s)).ToLowerInvariant();
    }

    static string Sha256(ZipArchiveEntry e)
    {
        using Stream s = e.Open();
        return Convert.ToHexString(SHA256.HashData(s)).ToLowerInvariant();
    }

    /// <summary>True for paths inside the game zip that belong to the program,
    /// not to the user. Everything else is skipped.</summary>
    public static bool IsProgramFile(string rel) =>
        Regex.IsMatch(rel, @"^game/[^/]+\.(exe|dll)$", RegexOptions.IgnoreCase)
        || rel.Equals("game/pipelines_seed.bin", StringComparison.OrdinalIgnoreCase)
        || rel.Equals(LauncherName, StringComparison.OrdinalIgnoreCase)
        || (Regex.IsMatch(rel, @"^[^/]+\.(md|html|txt)$", RegexOptions.IgnoreCase)
            && !rel.Equals("version.txt", StringComparison.OrdinalIgnoreCase))
        || Regex.IsMatch(rel, @"^licenses/[^/]+$", RegexOptions.IgnoreCase);

    /// <summary>True while rumble_roses_xx.exe from this folder is running.</summary>
    public static bool GameRunning()
    {
        // The trailing separator stops "C:\Game" from matching an exe under "C:\Game2\".
        string root = Path.GetFullPath(Paths.Root).TrimEnd('\\') + '\\';
        foreach (Process p in Process.GetProcessesByName("rumble_roses_xx"))
        {
            try
            {
                // A copy found outside this folder is skipped. A null path, or one that cannot be
                // read, falls through and counts as this folder's game.
                string? f = p.MainModule?.FileName;
                if (f != null && !f.StartsWith(root, StringComparison.OrdinalIgnoreCase)) continue;
            }
            catch { /* path not readable: assume it's ours */ }
            return true;
        }
        return false;
    }

    /// <summary>
    /// Builds the four-part file version from the exe's version resource so two launcher builds can
    /// be compared.
    /// </summary>
    static Version FileVer(string exe)
    {
        FileVersionInfo i = FileVersionInfo.GetVersionInfo(exe);
        return new Version(i.FileMajorPart, i.FileMinorPart, i.FileBuildPart, i.FilePrivatePart);
    }

    /// <summary>
    /// Collects what Apply did. BackupDir is set once a backup folder exists, and RestartExe only
    /// when the running launcher's own exe was replaced.
    /// </summary>
    public class Result
    {
        public List<string> Log { get; } = [];
        public string? BackupDir { get; set; }
        public string? RestartExe { get; set; }
        public int Replaced { get; set; }
    }

    /// <summary>Updates all replaceable program files from a game zip.
    /// Throws when the game is running; a failed replace is rolled back.</summary>
    public static Result Apply(string zipPath, string tag, bool dryRun = false)
    {
        // Checked first so no file is moved while the game holds it open.
        if (GameRunning()) throw new InvalidOperationException("Close the game first.");
        var res = new Result();

        using ZipArchive zip = ZipFile.OpenRead(zipPath);
        // The zip wraps everything in the game release folder.
        string anchor = (zip.Entries.FirstOrDefault(
            e => e.FullName.Replace('\\', '/').EndsWith("game/rumble_roses_xx.exe", StringComparison.OrdinalIgnoreCase))
            ?? throw new InvalidDataException("Not a game zip (no game/rumble_roses_xx.exe)."))
            .FullName.Replace('\\', '/');
        // The zip wraps everything in one release folder, so the prefix is whatever precedes the
        // game exe. For example, an anchor of "TORRINIX-Recomp-1.6/game/rumble_roses_xx.exe" gives the
        // prefix "TORRINIX-Recomp-1.6/", and a zip with no wrapping folder gives "".
        string prefix = anchor[..^"game/rumble_roses_xx.exe".Length];

        string me = System.Reflection.Assembly.GetEntryAssembly()?.Location ?? "";
        var jobs = new List<(ZipArchiveEntry e, string rel, string dst)>();
        foreach (ZipArchiveEntry e in zip.Entries)
        {
            string full = e.FullName.Replace('\\', '/');
            // Directory entries and anything outside the wrapping folder are ignored.
            if (full.EndsWith('/') || !full.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) continue;
            string rel = full[prefix.Length..];
            // Entries containing ".." are dropped so the destination cannot leave Paths.Root.
            // IsProgramFile then limits updates to program files.
            if (rel.Contains("..") || !IsProgramFile(rel)) continue;
            string dst = Path.Combine(Paths.Root, rel.Replace('/', Path.DirectorySeparatorChar));
            // Only missing files or files whose content hash differs become jobs. Hashing a zip
            // entry decompresses it fully.
            if (!File.Exists(dst) || Sha256(dst) != Sha256(e))
            {
                // A launcher newer than the release's copy is kept. The entry is extracted to a
                // temp file because FileVersionInfo reads from disk. Equal versions with different
                // bytes are still replaced.
                if (rel.Equals(LauncherName, StringComparison.OrdinalIgnoreCase) && File.Exists(dst))
                {
                    string probe = Path.Combine(Path.GetTempPath(),
                        $"torrinix-launcher-probe-{Environment.ProcessId}.exe");
                    e.ExtractToFile(probe, overwrite: true);
                    Version releaseV = FileVer(probe), installedV = FileVer(dst);
                    File.Delete(probe);
                    if (releaseV < installedV)
                    {
                        res.Log.Add($"kept {rel} {installedV} (release has {releaseV})");
                        continue;
                    }
                }
                jobs.Add((e, rel, dst));
            }
        }

        // A dry run only lists jobs. Nothing is moved, no backup folder is made and version.txt is
        // left alone.
        if (dryRun)
        {
            res.Log.AddRange(jobs.Select(p => (File.Exists(p.dst) ? "would replace " : "would add     ") + p.rel));
            res.Log.Add(jobs.Count == 0 ? "All program files are already up to date."
                                        : $"check only: {jobs.Count} files would change");
            return res;
        }
        if (jobs.Count == 0)
        {
            res.Log.Add("All program files are already up to date.");
            // Even with nothing to copy, the tag is recorded as the installed version, so "v1.6"
            // is written as "1.6".
            File.WriteAllText(AppVersion.File, tag.TrimStart('v', 'V') + Environment.NewLine);
            return res;
        }

        // The folder name is the local time in the given format followed by the target version;
        // for example, tag "v1.6" ends it with "-to-v1.6".
        string stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-to-v" + tag.TrimStart('v', 'V');
        string backup = Path.Combine(BackupRoot, stamp);
        Directory.CreateDirectory(backup);
        res.BackupDir = backup;

        // Holds each destination and its backup path in order (null for newly added files), which
        // is what the rollback walks.
        var done = new List<(string dst, string? bak)>();
        try
        {
            foreach (var (e, rel, dst) in jobs)
            {
                string? bak = null;
                if (File.Exists(dst))
                {
                    bak = Path.Combine(backup, rel.Replace('/', Path.DirectorySeparatorChar));
                    Directory.CreateDirectory(Path.GetDirectoryName(bak)!);
                    // The original is moved, not copied, so the backup holds the exact old file
                    // and the destination is free for the new one.
                    File.Move(dst, bak);
                }
                // The job is recorded before the new file is written, so a failure during
                // extraction is still undone.
                done.Add((dst, bak));
                Directory.CreateDirectory(Path.GetDirectoryName(dst)!);
                using (Stream src = e.Open())
                using (FileStream output = File.Create(dst + ".new"))
                    src.CopyTo(output);
                File.Move(dst + ".new", dst); // same directory → atomic per file
                res.Log.Add((bak == null ? "added    " : "replaced ") + rel);
                // RestartExe is set only when the replaced launcher is the exe this process was
                // started from.
                if (rel.Equals(LauncherName, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(Path.GetFullPath(dst), Path.GetFullPath(me), StringComparison.OrdinalIgnoreCase))
                    res.RestartExe = dst;
            }
        }
        catch (Exception ex)
        {
            res.Log.Add("ERROR: " + ex.Message + " - restoring the old files");
            bool restored = true;
            // Rollback runs in reverse order. For each job it removes any leftover ".new" file and
            // the new file, then moves the backup back. Added files have no backup and are simply
            // deleted.
            for (int j = done.Count - 1; j >= 0; j--)
            {
                var (dst, bak) = done[j];
                try { if (File.Exists(dst + ".new")) File.Delete(dst + ".new"); } catch { }
                try { if (File.Exists(dst)) File.Delete(dst); } catch { }
                // A failed restore is logged and flips restored to false. The old file then stays
                // in the backup folder, and the exception message names that folder.
                try { if (bak != null && File.Exists(bak)) File.Move(bak, dst); }
                catch (Exception rx) { restored = false; res.Log.Add("ERROR: could not restore " + dst + ": " + rx.Message); }
            }
            res.RestartExe = null;
            // The log is written before throwing, because the caller never receives the Result.
            File.WriteAllLines(Path.Combine(backup, "update-log.txt"), res.Log);
            throw new IOException(ex.Message + (restored ? " (old files restored)" : " (some old files could not be restored: they are in " + backup + ")"), ex);
        }

        res.Replaced = jobs.Count;

        // Record the installed version.
        File.WriteAllText(AppVersion.File, tag.TrimStart('v', 'V') + Environment.NewLine);
        res.Log.Add($"Updated to v{tag.TrimStart('v', 'V')}: {jobs.Count} files, old ones in update-backups\\{Path.GetFileName(backup)}");
        File.WriteAllLines(Path.Combine(backup, "update-log.txt"), res.Log);
        return res;
    }

    /// <summary>
    /// The marker name carries the installed version, so after an update to another version the
    /// repair check runs again.
    /// </summary>
    static string RepairMarker => Path.Combine(BackupRoot, "repaired-v" + AppVersion.Installed + ".txt");

    /// <summary>True when the installed copy lacks one of the <see cref="LateFiles"/>
    /// and no repair has been recorded for this version yet.</summary>
    public static bool NeedsRepair =>
        Paths.IsInstalled && !File.Exists(RepairMarker)
        && LateFiles.Any(f => !File.Exists(Path.Combine(Paths.Root, f.Replace('/', Path.DirectorySeparatorChar))));

    /// <summary>Applies the given zip and writes a marker so every later start
    /// skips the repair.</summary>
    public static Result Repair(string zipPath, string tag)
    {
        // If Apply throws, no marker is written and the repair is attempted again on the next
        // start.
        Result r = Apply(zipPath, tag);
        Directory.CreateDirectory(BackupRoot);
        File.WriteAllLines(RepairMarker, [DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " repair pass v" + tag.TrimStart('v', 'V'), .. r.Log]);
        return r;
    }

    /// <summary>One-time repair: if a file the launcher expects is missing and the
    /// installed version equals the latest release, the newest zip fills the gap.</summary>
    public static async Task<Result?> RepairFromRelease(CancellationToken ct = default)
    {
        // Null means nothing was done. Network errors from FetchLatest propagate to the caller.
        if (!NeedsRepair || GameRunning()) return null;
        Release rel = await FetchLatest(ct);
        // The repair only goes ahead when the latest tag parses equal to the installed version, so
        // it never turns into an upgrade.
        if (rel.Game == null || AppVersion.Parse(rel.Tag) != AppVersion.Parse(AppVersion.Installed)) return null;
        string zip = await Download(rel.Game, null, ct);
        // Task.Run keeps the synchronous hashing and file moves off the caller's thread.
        Result r = await Task.Run(() => Repair(zip, rel.Tag), ct);
        CleanDownloads();
        return r;
    }

    public static void CleanDownloads()
    {
        // Failures are ignored; a leftover download is only disk space.
        try { if (Directory.Exists(DownloadDir)) Directory.Delete(DownloadDir, true); }
        catch { }
    }

    /// <summary>Command-line entry point (update or --repair) → 0/1.</summary>
    public static int Cli(string[] args)
    {
        // The first line records the arguments and both versions, so each run in cli-log.txt is
        // self-describing.
        var log = new List<string>
        {
            $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {string.Join(' ', args)} (installed v{AppVersion.Installed}, launcher v{AppVersion.Launcher})",
        };
        int code = 0;
        try
        {
            // Run is a local function that shares log and args. Every exception it throws becomes
            // exit code 1 in the catch below.
            Run();
        }
        catch (Exception ex)
        {
            log.Add("ERROR: " + ex.Message);
            code = 1;
        }
        log.Add(code == 0 ? "OK" : "FAILED");
        // The log is appended even when the run failed.
        Directory.CreateDirectory(BackupRoot);
        File.AppendAllLines(Path.Combine(BackupRoot, "cli-log.txt"), log);
        return code;

        void Run()
        {
            // An empty argument array throws here, and the catch turns that into exit code 1.
            bool repair = args[0] == "--repair";
            if (repair && !NeedsRepair) { log.Add("repair: nothing to do"); return; }

            string? zip;
            string tag;
            bool checkOnly;
            if (repair && Arg("--zip") == null)
            {
                // Repair without a zip: fetch the latest release and fill in missing files.
                Result? r = RepairFromRelease().GetAwaiter().GetResult();
                log.AddRange(r != null ? r.Log.Prepend("repair from GitHub release:") :
                    ["repair: latest release is not the installed version, skipped"]);
                return;
            }

            // A supplied zip needs --tag and --sha, and its hash is checked before anything is
            // applied.
            if ((zip = Arg("--zip")) != null)
            {
                tag = Arg("--tag") ?? throw new ArgumentException("--tag missing");
                // Lowercased to match the lowercase hex from Sha256().
                string want = (Arg("--sha") ?? throw new ArgumentException("--sha missing")).ToLowerInvariant();
                if (Sha256(zip) != want) throw new InvalidDataException("SHA-256 mismatch");
                if (repair && AppVersion.Parse(tag) != AppVersion.Parse(AppVersion.Installed))
                    throw new ArgumentException("--repair: --tag " + tag + " is not the installed v" + AppVersion.Installed);
            }
            else
            {
                Release rel = FetchLatest().GetAwaiter().GetResult();
                log.Add($"latest {rel.Tag} '{rel.Name}', game zip {rel.Game?.Name} {rel.Game?.Sha256}");
                log.Add(rel.IsNewer ? "Update available v" + rel.Version : "Up to date");
                // Stops after the report for --check-only, or when nothing newer exists unless
                // --force is given.
                if (args.Contains("--check-only") || (!rel.IsNewer && !args.Contains("--force"))) return;
                zip = Download(rel.Game ?? throw new InvalidDataException("release has no game zip"), null,
                    CancellationToken.None).GetAwaiter().GetResult();
                log.Add("downloaded + SHA-256 ok: " + zip);
                tag = rel.Tag;
            }

            checkOnly = args.Contains("--check-only");
            // Only a normal update honours --check-only as a dry run; Repair always applies.
            Result res = repair ? Repair(zip, tag) : Apply(zip, tag, dryRun: checkOnly);
            log.AddRange(res.Log);
            if (res.RestartExe != null) log.Add("launcher replaced: restart needed");

            // The download folder is kept for check-only runs or when --keep-download is given.
            if (!checkOnly && !args.Contains("--keep-download")) CleanDownloads();
        }

        string? Arg(string k)
        {
            int i = Array.IndexOf(args, k);
            // A flag's value is the next argument: for ["--zip","a.zip","--tag","v1.6"],
            // Arg("--tag") gives "v1.6". A flag given as the last argument gives null.
            return i >= 0 && i + 1 < args.Length ? args[i + 1] : null;
        }
    }

    /// <summary>
    /// Sha256 is null when the release gave no digest or one that is not SHA-256.
    /// </summary>
    public record Asset(string Name, long Size, string Url, string? Sha256);
    public record Release(string Tag, string Name, string Page, Asset? Game)
    {
        /// <summary>
        /// Strips leading v or V, so "v1.6" becomes "1.6".
        /// </summary>
        public string Version => Tag.TrimStart('v', 'V');
        public bool IsNewer => AppVersion.Newer(Tag, AppVersion.Installed);
    }
}
