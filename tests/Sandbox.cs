using System.Diagnostics;

[assembly: CollectionBehavior(CollectionBehavior.CollectionPerAssembly)]

/// <summary>
/// Every test that touches files works under Paths.Root (this test exe's folder): the launcher's own folders are
/// cleared before and after it. Lay() puts a game install there with the game stand-in.
/// </summary>
public class Sandbox : IDisposable
{
    static readonly string[] Owned = ["game", "saves", "save-backups", "mods", "modpacks", "attire", "attire-backups",
        "update-backups", "update-download", "launcher.json", "version.txt", "launcher-native.log", "Launcher Settings.bat", "work"];

    public Sandbox() => Clean();
    public void Dispose() => Clean();

    static void Clean()
    {
        foreach (var n in Owned)
        {
            var p = Path.Combine(Paths.Root, n);
            if (Directory.Exists(p)) Directory.Delete(p, true);
            else if (File.Exists(p)) File.Delete(p);
        }
    }

    /// <summary>A scratch folder under Root, removed with the rest.</summary>
    public static string Work(string name = "")
    {
        var p = Path.Combine(Paths.Root, "work", name);
        Directory.CreateDirectory(p);
        return p;
    }

    /// <summary>A game install: the stand-in game build and default.xex, in root (Paths.Root by default).</summary>
    public static void Lay(string? root = null)
    {
        root ??= Paths.Root;
        Directory.CreateDirectory(Path.Combine(root, "game", "assets"));
        File.Copy(Path.Combine(Paths.Root, "rumble_roses_xx.exe"), Path.Combine(root, "game", "rumble_roses_xx.exe"), true);
        File.WriteAllText(Path.Combine(root, "game", "assets", "default.xex"), "stock xex");
    }

    /// <summary>A valid savegame.txt as the game writes it, in a profile folder.</summary>
    public static string Save(string profile = "E000000000000001", string? root = null, byte fill = 0)
    {
        var d = new byte[873264];
        for (int i = 4; i < d.Length - 4; i++) d[i] = fill;
        SetBE(d, 0, (uint)d.Length);
        SetBE(d, d.Length - 4, ModPack.SaveChecksum(d));
        var p = Path.Combine(root ?? Paths.Root, "saves", profile, "4B4E07D1", "00000001", "Game Play Data", "savegame.txt");
        Directory.CreateDirectory(Path.GetDirectoryName(p)!);
        File.WriteAllBytes(p, d);
        return p;
    }

    public static void SetBE(byte[] d, int o, uint v) { d[o] = (byte)(v >> 24); d[o + 1] = (byte)(v >> 16); d[o + 2] = (byte)(v >> 8); d[o + 3] = (byte)v; }
    public static uint BE(byte[] d, int o) => (uint)(d[o] << 24 | d[o + 1] << 16 | d[o + 2] << 8 | d[o + 3]);

    /// <summary>A copy of the built launcher in a folder of its own, for runs as a process.</summary>
    public static string CopyLauncher(string name)
    {
        var dir = Work(name);
        foreach (var f in Directory.GetFiles(Paths.Root).Where(f => f.EndsWith(".dll") || f.EndsWith(".so") || Path.GetFileName(f).StartsWith("TORRINIX Launcher.exe")))
            File.Copy(f, Path.Combine(dir, Path.GetFileName(f)), true);
        return dir;
    }

    /// <summary>Runs the launcher copy in dir with the arguments; returns the exit code and what it printed.</summary>
    public static (int code, string output) Run(string dir, params string[] args)
    {
        var psi = new ProcessStartInfo("mono", string.Join(" ", args.Prepend(Path.Combine(dir, "TORRINIX Launcher.exe")).Select(a => "\"" + a + "\"")))
            { WorkingDirectory = dir, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        using var p = Process.Start(psi)!;
        var err = p.StandardError.ReadToEndAsync();
        var output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return (p.ExitCode, output + err.Result);
    }
}

public static class Ui
{
    /// <summary>The first control under root of type T that matches.</summary>
    public static T Find<T>(Control root, Func<T, bool>? match = null) where T : Control
    {
        foreach (Control c in root.Controls)
        {
            if (c is T t && (match == null || match(t))) return t;
            if (FindOrNull(c, match) is T inner) return inner;
        }
        throw new InvalidOperationException("no such control");
    }

    static T? FindOrNull<T>(Control root, Func<T, bool>? match) where T : Control
    {
        try { return Find(root, match); } catch (InvalidOperationException) { return null; }
    }

    public static void Click(Control root, string text) => Find<Button>(root, b => b.Text == text).PerformClick();

    /// <summary>Runs the action while every dark message box that opens is answered with its first button (OK / Yes).</summary>
    public static List<string> Answering(Action action)
    {
        var seen = new List<string>();
        using var timer = new System.Windows.Forms.Timer { Interval = 50 };
        timer.Tick += (_, _) =>
        {
            foreach (var box in Application.OpenForms.OfType<TalnoTra.Tabs.DarkBox>().ToList())
            {
                seen.Add(Find<Label>(box).Text);
                ((Button)box.AcceptButton).PerformClick();
            }
        };
        timer.Start();
        action();
        return seen;
    }
}
