/*
 * Imports game data. ImportIso checks the disc's default.xex against a fixed SHA-1 and copies the
 * disc into the assets folder, with a marker file left in place until the copy is done.
 * BuildShaderCacheAfterImport then builds the native renderer's shader cache and may set the
 * renderer back to Emulated. ImportDlc goes through every file in a folder and extracts each
 * package with content type 2 into the DLC folder, writing a header for each. It returns a list of
 * problems, with a summary line first.
 */
namespace TalnoTra;

public static class Setup
{
    // An unfinished import leaves Paths.ImportMarker behind, so the game does not count as
    // installed until the copy has completed.
    public static void ImportIso(string iso, IProgress<(string, double)> progress,
                                 CancellationToken ct, bool repair = false)
    {
        using var x = new Xgd(iso);
        Xgd.Entry xex = x.Find("default.xex") ?? throw new InvalidDataException("default.xex not found: this is not a game disc.");
        progress.Report(("Checking game version...", 0));
        // The hash is checked before anything is written, so a wrong disc leaves the game folder
        // untouched.
        if (x.Sha1(xex) != "78c5df22b3ed4527cc9f8b1f43321a46b62d9ddf")
            throw new InvalidDataException("Wrong game version. The recomp is built for one specific "
                                         + "release of Rumble Roses XX; this disc's default.xex is different.");
        Directory.CreateDirectory(Paths.Game);
        // If ExtractAll throws or is cancelled, the marker stays behind and the game still counts
        // as not installed.
        File.WriteAllText(Paths.ImportMarker, "ISO import not finished");
        x.ExtractAll(Paths.Assets, progress, ct, repair);
        if (!File.Exists(Path.Combine(Paths.Assets, "default.xex")))
            throw new InvalidDataException("default.xex missing after copy.");
        // The marker is removed only after default.xex is confirmed on disk.
        File.Delete(Paths.ImportMarker);
    }

    // The same prep work the Play screen does on a verified install; a disc can be imported
    // (and asset-verified) without ever visiting Play. Returns a user-facing note, "" when
    // nothing needs saying.
    public static string BuildShaderCacheAfterImport(IProgress<(string, double)> progress,
                                                      CancellationToken ct)
    {
        // Without the marker in the exe there is no native renderer, so there is nothing to build
        // and nothing to say.
        if (!NativeRenderer.Available)
            return "";
        progress.Report(("Building the native renderer's shader cache...", 0));
        ShaderCache.Result r;
        try
        {
            // Detail text from the build is shown at a fixed progress of 0.5.
            r = ShaderCache.Build(Paths.Assets,
                new Progress<string>(s => progress.Report(("Building the native renderer's shader cache... " + s, 0.5))), ct);
        }
        catch (OperationCanceledException)
        {
            // Each non-empty note starts with a newline.
            return "\nThe shader cache build was cancelled; it is built when you press Play.";
        }
        if (r.Ok)
            return "";
        // a failure that only affects this run leaves the renderer choice as it is
        bool persist = !r.ThisRunOnly && !ShaderCache.Current && NativeRenderer.Chosen;
        if (persist)
            NativeRenderer.UseEmulated();
        return "\nThe native renderer's shader cache could not be built" + (persist ? ", so the renderer is set back to Emulated" : "")
             + ":\n" + r.Message + "\nDetails: launcher-native.log";
    }

    public static List<string> ImportDlc(string folder, IProgress<(string, double)> progress,
                                         CancellationToken ct)
    {
        List<string> problems = [];
        // Subfolders are included, and every file is tried.
        string[] files = Directory.GetFiles(folder, "*", SearchOption.AllDirectories);
        int done = 0, imported = 0;
        foreach (string p in files)
        {
            // Cancelling throws, so no summary is returned.
            ct.ThrowIfCancellationRequested();
            // With 4 files this reports 0, 0.25, 0.5 and 0.75, each before its file. 1.0 is never
            // reported here.
            progress.Report((Path.GetFileName(p), done++ / (double)Math.Max(1, files.Length)));
            try
            {
                using var pkg = new Stfs(p);
                if (pkg.ContentType != 2u)                 // marketplace content
                {
                    problems.Add("skipped (not DLC): " + Path.GetFileName(p));
                    continue;
                }
                string packageName = Path.GetFileName(p);
                // Each package goes into a folder named after its file name, so two packages with
                // the same name in different subfolders end up in the same folder.
                pkg.Extract(Path.Combine(Paths.Dlc, packageName));
                Costumes.WriteHeader(packageName, null);
                imported++;
            }
            catch (InvalidDataException e) when (e.Message == "not an STFS package")
            { }                                       // stray file in the folder, not DLC
            catch (Exception e) { problems.Add($"failed: {Path.GetFileName(p)} ({e.Message})"); }
        }
        // The summary line counts only extracted packages and always comes first.
        problems.Insert(0, $"{imported} DLC package(s) imported.");
        return problems;
    }
}
