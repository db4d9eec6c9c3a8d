// Stand-in for the game build (game/rumble_roses_xx.exe), which this machine lacks: a plain console program the
// launcher can start. It builds the shader cache from game/assets when asked, and otherwise "plays": it logs what it
// runs with and writes a valid save where the game keeps it.
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

internal static class Game
{
    // Kept as raw ASCII bytes in the exe, as the real game build with the native renderer has them.
    static readonly byte[] Marker = [(byte)'n', (byte)'a', (byte)'t', (byte)'i', (byte)'v', (byte)'e', (byte)':', (byte)' ',
        (byte)'r', (byte)'e', (byte)'n', (byte)'d', (byte)'e', (byte)'r', (byte)'e', (byte)'r', (byte)' ', (byte)'o', (byte)'n', (byte)' ', (byte)'('];

    static string Dir => AppDomain.CurrentDomain.BaseDirectory;

    static int Main(string[] args) => args.Contains("--torrinix_build_shader_cache") ? BuildCache() : Play(args);

    static int BuildCache()
    {
        string assets = Path.Combine(Dir, "assets"), cache = Path.Combine(Dir, "shader_cache.bin");
        string[] files = Directory.Exists(assets) ? Directory.GetFiles(assets, "*", SearchOption.AllDirectories) : [];
        Array.Sort(files, StringComparer.Ordinal);
        var failures = new List<string>();
        using var sha = SHA1.Create();
        var outText = new StringBuilder();
        string[] passes = ["reading containers", "compiling vertex shaders", "compiling pixel shaders"];
        for (int pass = 0; pass < 3; pass++)
        {
            Console.WriteLine($"{files.Length} containers (pass {pass + 1} of 3: {passes[pass]})");
            if (pass > 0) continue;
            foreach (var f in files)
            {
                try { outText.AppendLine(BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(f))).Replace("-", "") + " " + f.Substring(assets.Length + 1)); }
                catch (Exception e) { failures.Add(f.Substring(assets.Length + 1) + ": " + e.Message); }
            }
        }
        if (failures.Count > 0)
        {
            File.WriteAllLines(cache + ".failures.txt", failures);
            Console.WriteLine($"{failures.Count} container(s) failed");
            return 1;
        }
        File.WriteAllText(cache, outText.ToString());
        return 0;
    }

    static int Play(string[] args)
    {
        string toml = Path.Combine(Dir, "RumbleRosesReX.toml");
        var m = File.Exists(toml) ? Regex.Match(File.ReadAllText(toml), @"(?m)^\s*torrinix_renderer\s*=\s*""(\w+)""") : Match.Empty;
        bool native = !args.Contains("--torrinix_renderer=emulated") && !(m.Success && m.Groups[1].Value == "emulated");
        var log = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} started: {string.Join(" ", args)} renderer={(native ? "native" : "emulated")}{Environment.NewLine}";
        if (native) log += Encoding.ASCII.GetString(Marker) + "stand-in adapter)" + Environment.NewLine;
        File.AppendAllText(Path.Combine(Dir, "log.txt"), log);

        // The player saves: a valid savegame.txt under the first profile folder, unless one is there.
        string saves = Path.Combine(Dir, "..", "saves");
        string profile = Directory.Exists(saves)
            ? Directory.GetDirectories(saves).Select(Path.GetFileName).FirstOrDefault(n => n!.Length == 16 && n != "0000000000000000" && n.All(Uri.IsHexDigit)) ?? "E000000000000001"
            : "E000000000000001";
        string save = Path.Combine(saves, profile, "4B4E07D1", "00000001", "Game Play Data", "savegame.txt");
        if (!File.Exists(save))
        {
            var d = new byte[873264];
            WriteBE(d, 0, (uint)d.Length);
            for (int b = 0; b < 50; b++) d[b * 660 + 542] = 40;   // every wrestler's popularity
            uint sum = 0;
            for (int i = 0; i < d.Length - 4; i++) sum += (uint)(sbyte)d[i];
            WriteBE(d, d.Length - 4, sum);
            Directory.CreateDirectory(Path.GetDirectoryName(save)!);
            File.WriteAllBytes(save, d);
        }
        return 0;
    }

    static void WriteBE(byte[] d, int o, uint v) { d[o] = (byte)(v >> 24); d[o + 1] = (byte)(v >> 16); d[o + 2] = (byte)(v >> 8); d[o + 3] = (byte)v; }
}
