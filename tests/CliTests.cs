/// <summary>
/// Runs a copied launcher as its own process with each command-line switch, then checks the exit
/// code, the launcher-native.log line or printed path, and the files the stub game writes.
/// --shader-cache builds, then finds the cache current, then rebuilds under --force, and exits 2
/// for a game build without the native renderer's marker. --play exits 1 before the game is laid. A
/// plain start with SkipLauncher runs the game and finishes a pending save edit. --bug-report
/// prints the zip's path, and --screenshot-all writes the PNGs.
/// </summary>
public class CliTests
{
    [Fact]
    public void ShaderCacheSwitch()
    {
        using var sandbox = new Sandbox();
        var dir = Sandbox.CopyLauncher("cache");
        Sandbox.Lay(dir);
        var log = Path.Combine(dir, "launcher-native.log");
        Assert.Equal(0, Sandbox.Run(dir, "--shader-cache").code);
        Assert.Contains("--shader-cache: OK the shader cache was built", File.ReadAllText(log));
        Assert.Equal(0, Sandbox.Run(dir, "--shader-cache").code);
        Assert.Contains("--shader-cache: OK the shader cache is up to date", File.ReadAllText(log));
        Assert.Equal(0, Sandbox.Run(dir, "--shader-cache", "--force").code);
        // EndsWith checks that the forced run's line is the last one logged, not the line left by
        // the first build.
        Assert.EndsWith("--shader-cache: OK the shader cache was built" + Environment.NewLine, File.ReadAllText(log));
        // The stub game carries "native: renderer on (" as raw ASCII bytes, and this text has no
        // such marker.
        File.WriteAllText(Path.Combine(dir, "game", "rumble_roses_xx.exe"), "a build without the native renderer");
        Assert.Equal(2, Sandbox.Run(dir, "--shader-cache").code);
    }

    [Fact]
    public void PlaySwitchStartsTheGameHeadless()
    {
        using var sandbox = new Sandbox();
        var dir = Sandbox.CopyLauncher("play");
        Assert.Equal(1, Sandbox.Run(dir, "--play").code);
        Assert.Contains("--play: could not start the game: Game files are not installed.", File.ReadAllText(Path.Combine(dir, "launcher-native.log")));
        Sandbox.Lay(dir);
        Assert.Equal(0, Sandbox.Run(dir, "--play").code);
        // The stub game appends that marker line to log.txt only when it runs on the native
        // renderer.
        Assert.Contains("native: renderer on (", File.ReadAllText(Path.Combine(dir, "game", "log.txt")));
        Assert.Single(Directory.GetFiles(Path.Combine(dir, "saves"), "savegame.txt", SearchOption.AllDirectories));
    }

    [Fact]
    public void PlainStartFinishesSaveEditsAppliesSuperStarAndSkipsTheLauncher()
    {
        using var sandbox = new Sandbox();
        var dir = Sandbox.CopyLauncher("start");
        Sandbox.Lay(dir);
        Assert.Equal(0, Sandbox.Run(dir, "--install-pack", new PackBuilder().SaveEdit([5], (8, 1)).Write(Path.Combine(dir, "p.rrxxpack"))).code);
        var save = Sandbox.Save(root: dir);
        File.WriteAllText(Path.Combine(dir, "launcher.json"), "{\"SkipLauncher\": true}");
        Assert.Equal(0, Sandbox.Run(dir).code);                          // no window: the game is started at once
        var d = File.ReadAllBytes(save);
        Assert.Equal(5, d[8]);
        // Offset 542 is the first wrestler's popularity byte in the stub game's save layout (b *
        // 660 + 542 with b = 0). The stub writes 40 there only in a save it creates itself, and
        // this save already exists.
        Assert.Equal(100, d[542]);
        Assert.Contains("renderer=native", File.ReadAllText(Path.Combine(dir, "game", "log.txt")));
    }

    [Fact]
    public void BugReportSwitchPrintsTheZip()
    {
        using var sandbox = new Sandbox();
        var dir = Sandbox.CopyLauncher("bug");
        var (code, output) = Sandbox.Run(dir, "--bug-report", Path.Combine(dir, "out"));
        Assert.Equal(0, code);
        var zip = output.Trim().Split('\n').Last().Trim();            // Mono may warn first ("Could not set X locale modifiers")
        Assert.True(File.Exists(zip));
        Assert.StartsWith(Path.Combine(dir, "out", "TORRINIX-bug-report-"), zip);
    }

    [Fact]
    public void ScreenshotSwitchWritesEveryTabAndThePreviews()
    {
        using var sandbox = new Sandbox();
        var dir = Sandbox.CopyLauncher("shots");
        Assert.Equal(0, Sandbox.Run(dir, "--screenshot-all", Path.Combine(dir, "shots"), "125").code);
        var shots = Directory.GetFiles(Path.Combine(dir, "shots"), "*.png");
        Assert.Equal(9, shots.Length);
        Assert.All(shots, s => Assert.True(new FileInfo(s).Length > 1000));
        using var play = System.Drawing.Image.FromFile(shots.OrderBy(s => s).First());
        // At scale 125, the first shot in name order must be at least 940 * 125 / 100 = 1175
        // pixels wide.
        Assert.True(play.Width >= 940 * 125 / 100);
    }
}
