/*
 * Decides whether the game's native renderer is used, stores that choice in the game's TOML file,
 * and starts the game. It is used only when two checks pass: the exe contains a marker byte string
 * (cached by file size and write time), and the TOML value is not "emulated". After a launch,
 * WaitAndFallBack looks at the exit code and, on a device failure, starts the game again with the
 * emulated argument. Errors from writes, waits and restarts are logged to launcher-native.log next
 * to the launcher instead of being thrown.
 */
using System.Diagnostics;
using System.Text;

namespace TalnoTra;

public static class NativeRenderer
{
    public const string RendererKey = "torrinix_renderer";
    /// <summary>
    /// WaitAndFallBack compares the game's exit code with this value.
    /// </summary>
    public const int DeviceFailedExitCode = 0x52520003;
    public const string EmulatedArg = "--torrinix_renderer=emulated";
    public const string DeviceFailedText = "The native renderer could not start on this PC: the graphics card or its driver can't run it.\n\nThe game is starting again on the Emulated renderer.\n\nUse Emulated from now on? (Yes = Settings go back to Emulated. No = try Native again next time.)";

    // present only in a game build that has the native renderer
    private static readonly byte[] Marker = Encoding.ASCII.GetBytes("native: renderer on (");

    // cached per game exe (size and write time)
    private static string? stamp;
    /// <summary>
    /// Only meaningful while stamp matches the current exe.
    /// </summary>
    private static bool available;

    public static bool Available
    {
        get
        {
            try
            {
                var exe = new FileInfo(Paths.GameExe);
                // A missing exe reports false and leaves the cache as it is.
                if (!exe.Exists)
                    return false;
                // Changing either the size or the write time makes the next read rescan the exe.
                string s = $"{exe.Length}:{exe.LastWriteTimeUtc.Ticks}";
                if (s != stamp)
                {
                    available = ExeHasMarker(exe.FullName);
                    stamp = s;
                }
                return available;
            }
            catch
            {
                // If the scan throws, stamp is not updated, so the next read scans again.
                return false;
            }
        }
    }

    public static bool ExeHasMarker(string exe)
    {
        using var fs = new FileStream(exe, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1 << 16);
        // The file is read in 4 MiB chunks, so the whole exe is never held in memory.
        byte[] buf = new byte[4 << 20];
        int keep = 0, n;
        while ((n = fs.Read(buf, keep, buf.Length - keep)) > 0)
        {
            int end = keep + n;
            if (buf.AsSpan(0, end).IndexOf(Marker) >= 0)
                return true;
            // carry the tail over, so a marker split between two reads is still found
            keep = Math.Min(Marker.Length - 1, end);
            // The marker is 21 bytes, so keep is 20: the last 20 bytes move to the front and the
            // next read fills from index 20. A match split across two reads still has all 21 bytes
            // together. A file shorter than 20 bytes keeps only what it has.
            Array.Copy(buf, end - keep, buf, 0, keep);
        }
        return false;
    }

    /// <summary>
    /// A missing key counts as "native", and any value other than "emulated" (compared
    /// case-insensitively) counts as native too.
    /// </summary>
    public static bool Chosen =>
        !new Toml().GetStr(RendererKey, "native").Equals("emulated", StringComparison.OrdinalIgnoreCase);

    public static bool KeyMissing => new Toml().Get(RendererKey) == null;

    /// <summary>
    /// Chosen alone is not enough: an exe without the marker always runs emulated.
    /// </summary>
    public static bool Selected => Chosen && Available;

    public static void SetChoice(bool native)
    {
        var toml = new Toml();
        toml.SetStr(RendererKey, native ? "native" : "emulated");
        toml.Save();
        Log("renderer set to " + (native ? "native" : "emulated") + " in RumbleRosesReX.toml");
    }

    // null when the cache is ready, else the reason it is not
    public static string? PrepareCache(IProgress<string>? progress = null)
    {
        // A failure marked ThisRunOnly leaves the saved choice alone. Any other failure writes
        // Emulated before the reason is returned.
        ShaderCache.Result r = ShaderCache.EnsurePresent(Paths.Assets, progress, CancellationToken.None);
        if (r.Ok)
            return null;
        if (!r.ThisRunOnly)
            UseEmulated();
        return r.Message;
    }

    public static void UseEmulated()
    {
        try
        {
            // A failed write is logged and swallowed, so callers carry on with the old setting.
            SetChoice(false);
        }
        catch (Exception e)
        {
            Log("ERROR: could not write RumbleRosesReX.toml: " + e.Message);
        }
    }

    /// <summary>
    /// Read Chosen after PrepareCache: if it has just saved Emulated, Chosen is false and the text
    /// says the setting was reset.
    /// </summary>
    public static string FallbackText(string reason) =>
        "The native renderer's shader cache could not be built, so "
        + (Chosen ? "this run uses Emulated (Native is tried again next time).\n\n" : "the renderer is set back to Emulated.\n\n")
        + reason + "\n\nThe game still runs normally on Emulated. Details: launcher-native.log";

    public static Process LaunchEmulated()
    {
        var psi = new ProcessStartInfo(Paths.GameExe)
        {
            WorkingDirectory = Paths.Game,
            UseShellExecute = false
        };
        // The argument affects only this process and leaves the TOML file unchanged.
        psi.ArgumentList.Add(EmulatedArg);
        return Process.Start(psi) ?? throw new InvalidOperationException("rumble_roses_xx.exe did not start");
    }

    public static Process Launch()
    {
        var psi = new ProcessStartInfo(Paths.GameExe)
        {
            WorkingDirectory = Paths.Game,
            UseShellExecute = false
        };
        // Starts the game with no arguments.
        return Process.Start(psi) ?? throw new InvalidOperationException("rumble_roses_xx.exe did not start");
    }

    // Waits for the game; when the native device failed, restarts it on Emulated and returns
    // that process, else null.
    public static Process? WaitAndFallBack(Process game, Func<bool>? keepEmulated)
    {
        try
        {
            // Blocks the calling thread until the game exits.
            game.WaitForExit();
            if (game.ExitCode != DeviceFailedExitCode)
                return null;
            Log("native device failed (exit code 0x52520003): restarting on the emulated renderer");
            // keepEmulated is asked only after a device failure. When it is null or returns false,
            // Native stays saved for next time.
            if (keepEmulated != null && keepEmulated())
                UseEmulated();
            return LaunchEmulated();
        }
        catch (Exception e)
        {
            // Any failure, including a failed restart, returns null, so the caller never gets a
            // process here.
            Log("ERROR: " + e.Message);
            return null;
        }
    }

    public static string LogFile => Path.Combine(Paths.Root, "launcher-native.log");

    internal static void Log(string line)
    {
        try
        {
            // A failed log write is dropped on purpose, so logging never breaks the calling code.
            File.AppendAllText(LogFile, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {line}{Environment.NewLine}");
        }
        catch
        {
        }
    }
}
