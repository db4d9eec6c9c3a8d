/// <summary>
/// Checks that Toml reads values past a trailing comment and unescapes quotes.
/// NativeRenderer.SetChoice must add torrinix_renderer above the first [section] header, so it
/// stays top level, and leave every other line untouched. A second call must then leave the key set
/// to "native".
/// </summary>
public class TomlTests
{
    [Fact]
    public void EditsKeepEveryOtherLineAndNewKeysStayTopLevel()
    {
        using var sandbox = new Sandbox();
        Directory.CreateDirectory(Paths.Game);
        File.WriteAllLines(Paths.Toml, ["# settings", "mods_enabled = true # on", "", "[graphics]", "torrinix_renderer_x = 1", "name = \"a \\\"b\\\"\""]);
        Assert.True(new Toml().GetBool("mods_enabled", false));
        Assert.Equal("a \"b\"", new Toml().Get("name"));
        NativeRenderer.SetChoice(false);
        Assert.False(NativeRenderer.Chosen);
        Assert.Equal(["# settings", "mods_enabled = true # on", "", "torrinix_renderer = \"emulated\"", "[graphics]", "torrinix_renderer_x = 1", "name = \"a \\\"b\\\"\""],
            File.ReadAllLines(Paths.Toml));
        NativeRenderer.SetChoice(true);
        Assert.Equal("torrinix_renderer = \"native\"", new Toml().GetLine(NativeRenderer.RendererKey));
    }
}
