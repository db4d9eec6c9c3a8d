/*
 * Builds every launcher and game path from Root, computing it again on each access. IsInstalled
 * treats the game as installed only when the game exe and assets/default.xex both exist and no
 * unfinished-import marker is present. All paths except Root are computed on read, so they reflect
 * the current state and nothing is cached.
 */
namespace TalnoTra;

public static class Paths
{
    /// <summary>
    /// Every other path hangs off the launcher's own folder (the running exe's). AppContext.BaseDirectory is
    /// used only when the exe's location is unknown.
    /// </summary>
    public static readonly string Root = Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly()?.Location) ?? AppContext.BaseDirectory;

    public static string Game => Path.Combine(Root, "game");
    public static string Assets => Path.Combine(Game, "assets");
    public static string GameExe => Path.Combine(Game, "rumble_roses_xx.exe");
    public static string Toml => Path.Combine(Game, "RumbleRosesReX.toml");
    public static string Mods => Path.Combine(Root, "mods");
    public static string CostumeMods => Path.Combine(Mods, "costumes");
    public static string Saves => Path.Combine(Root, "saves");
    public static string Backups => Path.Combine(Root, "save-backups");
    public static string Title => Path.Combine(Saves, "0000000000000000", "4B4E07D1");
    public static string Dlc => Path.Combine(Title, "00000002");
    public static string DlcHeaders => Path.Combine(Title, "Headers", "00000002");
    public static string Config => Path.Combine(Root, "launcher.json");
    /// <summary>
    /// Setup.ImportIso writes this file before copying and deletes it only after the copy succeeds.
    /// </summary>
    public static string ImportMarker => Path.Combine(Game, ".iso-import-unfinished");

    /// <summary>
    /// A leftover marker makes the game count as not installed, even if the other two files exist.
    /// </summary>
    public static bool IsInstalled =>
        File.Exists(GameExe) && File.Exists(Path.Combine(Assets, "default.xex")) && !File.Exists(ImportMarker);
}
