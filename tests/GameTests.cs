/*
 * Tests NativeRenderer.PrepareCache and PlayTab.Launch against the stub game that Sandbox.Lay puts
 * in place. The cache is built once and built again when an asset is added. A failure the game
 * reports turns the renderer choice to emulated, while a build that cannot start keeps it.
 * Launching passes the chosen renderer and, once the game has run, finishes a pending save edit.
 * Renderer sets the renderer key through Toml, and BrokenAsset adds a dangling symlink.
 */
using System.Diagnostics;
using TalnoTra.Tabs;

public class GameTests
{
    static void Renderer(string value)
    {
        var t = new Toml();
        t.SetStr(NativeRenderer.RendererKey, value);
        t.Save();
    }

    /// <summary>
    /// The link points to a missing file, so the stub game's cache build throws when reading it,
    /// lists it in shader_cache.bin.failures.txt and exits 1. ln makes this Unix-only.
    /// </summary>
    static void BrokenAsset() =>
        Process.Start(new ProcessStartInfo("ln", $"-s \"{Path.Combine(Paths.Assets, "gone")}\" \"{Path.Combine(Paths.Assets, "broken.bin")}\"") { UseShellExecute = false })!.WaitForExit();

    [Fact]
    public void PrepareCacheBuildsOnceAndAgainWhenTheGameFilesChange()
    {
        using var sandbox = new Sandbox();
        Sandbox.Lay();
        var lines = new List<string>();
        Assert.Null(NativeRenderer.PrepareCache(new SyncProgress(lines)));
        Assert.True(ShaderCache.Current);
        // The laid assets hold one file, so the count is 1, and this is the first of the stub's
        // three pass lines.
        Assert.Contains("1 containers (pass 1 of 3: reading containers)", lines);
        lines.Clear();
        Assert.Null(NativeRenderer.PrepareCache(new SyncProgress(lines)));
        Assert.Empty(lines);                                            // current: nothing run
        File.WriteAllText(Path.Combine(Paths.Assets, "more.bin"), "new");
        Assert.False(ShaderCache.Current);
        Assert.Null(NativeRenderer.PrepareCache());
        // The stub writes one "hash path" line per asset, so the rebuilt cache names the new file.
        Assert.Contains("more.bin", File.ReadAllText(ShaderCache.CacheFile));
    }

    [Fact]
    public void AFailureTheGameReportsSwitchesToEmulated()
    {
        using var sandbox = new Sandbox();
        Sandbox.Lay();
        Renderer("native");
        BrokenAsset();
        Assert.Contains("broken.bin", NativeRenderer.PrepareCache());
        Assert.False(NativeRenderer.Chosen);
        Assert.False(ShaderCache.Current);
    }

    [Fact]
    public void AGameBuildThatCannotStartLeavesTheChoice()
    {
        using var sandbox = new Sandbox();
        Sandbox.Lay();
        Renderer("native");
        // This text holds the marker but is no program, so starting it fails and PrepareCache
        // returns an error without changing the choice.
        File.WriteAllText(Paths.GameExe, "native: renderer on ( but no program");
        Assert.NotNull(NativeRenderer.PrepareCache());
        Assert.True(NativeRenderer.Chosen);
    }

    /// <summary>
    /// In the last case the native cache fails, so the game is started with
    /// --torrinix_renderer=emulated, which the stub logs among its arguments just before
    /// renderer=emulated.
    /// </summary>
    [Theory]
    [InlineData("emulated", false, "renderer=emulated")]
    [InlineData("native", false, "native: renderer on (")]
    [InlineData("native", true, "--torrinix_renderer=emulated renderer=emulated")]
    public void LaunchStartsTheGameOnTheChosenRenderer(string renderer, bool failingCache, string logged)
    {
        using var sandbox = new Sandbox();
        Sandbox.Lay();
        Renderer(renderer);
        if (failingCache) BrokenAsset();
        PlayTab.Headless = true;
        Assert.True(PlayTab.Launch(m => Assert.Fail(m)));
        PlayTab.AfterGame();
        Assert.Contains(logged, File.ReadAllText(Path.Combine(Paths.Game, "log.txt")));
        // Every case expects readback_resolve to read "some" once the game has run.
        Assert.Equal("some", new Toml().Get("readback_resolve"));
    }

    [Fact]
    public void AfterTheGameHasRunAPendingSaveEditIsFinished()
    {
        using var sandbox = new Sandbox();
        Sandbox.Lay();
        Renderer("emulated");
        // The pack writes 7, 7 at offsets 40 and 41. No save exists yet, so the edit stays pending
        // until the stub game has created one.
        ModPack.Install(new PackBuilder().SaveEdit([7, 7], (40, 2)).Write(Path.Combine(Sandbox.Work(), "p.rrxxpack")), (_, _) => { }, default);
        Assert.NotNull(ModPack.Installed().Single().PendingSave);
        PlayTab.Headless = true;
        Assert.True(PlayTab.Launch());
        var boxes = Ui.Answering(PlayTab.AfterGame);
        Assert.Contains("Done!", boxes.Single());
        Assert.Null(ModPack.Installed().Single().PendingSave);
        Assert.Equal(7, File.ReadAllBytes(ModPack.FindSaves().Single())[41]);
    }

    /// <summary>Reports on the calling thread, so the lines are there when the call returns.</summary>
    sealed class SyncProgress(List<string> lines) : IProgress<string>
    {
        public void Report(string value) => lines.Add(value);
    }
}
