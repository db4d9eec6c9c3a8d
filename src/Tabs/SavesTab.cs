/*
 * Backs up, validates and repairs the game's savegame.txt files and raises character popularity
 * for Super Star. Each save is first sorted by State, which checks length, header and trailing
 * checksum. A change is made only after the original is copied into a timestamped folder under
 * Paths.Backups. ApplySuperStar runs when the box is ticked and, through AutoApply, at launcher
 * start. Rewritten saves get a fresh checksum via SetChecksum so State still reports Ok.
 */
using System.Diagnostics;

namespace TalnoTra.Tabs;

/// <summary>The Saves tab: open, back up, check and fix saves, plus Super Star.</summary>
public class SavesTab : ILauncherTab
{
    public string Title => "Saves";
    public Control View => root;
    // --- savegame.txt format ---
    private const int SaveSize = 873264;
    /// <summary>
    /// Block is the stride of one character record and Pop the popularity byte inside it: block 3
    /// sits at 3*660+542 = 2522, and the last block, 49, at 32882.
    /// </summary>
    private const int Block = 660;
    private const int Pop = 542;

    // Only saves the game itself has written: savegame.txt under
    // Game Play Data, where the game reads and writes it.
    private static readonly string GameDir = Path.Combine("4B4E07D1", "00000001", "Game Play Data");

    /// <summary>
    /// State tests in this order and returns the first failing state, so an empty file is Empty,
    /// not WrongSize.
    /// </summary>
    private enum SaveState { Empty, WrongSize, BadHeader, BadChecksum, Ok }

    private readonly Panel root = new() { Dock = DockStyle.Fill, BackColor = Theme.Bg };
    private readonly Label info = Ui.Text("", smaller: false, maxWidth: 600);
    private readonly CheckBox autoSs = new DarkCheck
    {
        Text = "Keep Super Star unlocked (popularity 100) - on by default",
        AutoSize = true,
        Margin = new Padding(0, Theme.S(4), 0, Theme.S(4)),
    };

    public SavesTab()
    {
        var c = Ui.Column();
        c.Controls.Add(Ui.Text(
            $"Your saves, installed DLC and shader cache live in the saves folder next to the launcher.", false, 600));
        c.Controls.Add(Ui.Text(
            $"First time? Start the game, save once in the game, then quit. " +
            $"Mod pack names and Super Star apply only to a save the game has written. " +
            $"Your save: saves\\<profile>\\{GameDir}\\savegame.txt (the 0000000000000000 folder is DLC). " +
            $"To use an old save, close the game and replace that file; a save anywhere else is not read.", false, 600));

        var row = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.LeftToRight, WrapContents = true, MaximumSize = new Size(Theme.S(620), 0), Margin = new Padding(0, Theme.S(8), 0, 0) };
        row.Controls.Add(Ui.AutoBtn("Open saves folder", (_, _) => Ui.OpenFolder(Paths.Saves)));
        row.Controls.Add(Ui.Primary(Ui.AutoBtn("Back up saves now", (_, _) => Backup())));
        row.Controls.Add(Ui.AutoBtn("Open backups folder", (_, _) => Ui.OpenFolder(Paths.Backups)));
        row.Controls.Add(Ui.AutoBtn("Check / fix my save", (_, _) => CheckSaves()));
        c.Controls.Add(row);

        c.Controls.Add(Ui.Head("Super Star"));
        c.Controls.Add(Ui.Text(
            "Super Star form unlocks at 80% popularity. With the box ticked, the launcher " +
            "keeps every wrestler at 100% each time it starts (your saves are backed up first). " +
            "In character select, press left/right on \"Normal\" for \"Superstar\".", false, 600));
        // Checked is set before the handler is attached, so loading the setting neither saves the
        // config nor rewrites saves.
        autoSs.Checked = Config.Load().AutoSuperStar;
        autoSs.CheckedChanged += (_, _) =>
        {
            try
            {
                var cfg = Config.Load();
                cfg.AutoSuperStar = autoSs.Checked;
                cfg.Save();
            }
            catch (Exception ex) { info.Text = "Could not save the launcher settings: " + ex.Message; return; }
            // Only ticking applies the unlock; unticking leaves the saves as they are.
            if (autoSs.Checked) info.Text = ApplySuperStar();
        };
        c.Controls.Add(autoSs);
        info.ForeColor = Theme.PinkText;
        c.Controls.Add(info);
        c.Controls.Add(new Panel { Width = 1, Height = Theme.S(40), Margin = new Padding(0) });

        root.Controls.Add(c);
    }

    public void OnShown() => info.Text = "";

    private void Backup()
    {
        try
        {
            if (!Directory.Exists(Paths.Saves)) { info.Text = "No saves yet."; return; }
            // One backup folder per second of the clock; Copy writes into it without overwriting.
            string dest = Path.Combine(Paths.Backups, DateTime.Now.ToString("yyyyMMdd-HHmmss"));
            int n = Copy(Paths.Saves, dest);
            info.Text = $"Backed up {n} files to save-backups\\{Path.GetFileName(dest)}";
        }
        catch (Exception e) { info.Text = "Error: " + e.Message; }
    }

    /// <summary>Validates a savegame.txt buffer against what the game accepts.</summary>
    private static SaveState State(byte[] d)
    {
        if (d.Length == 0) return SaveState.Empty;
        if (d.Length != SaveSize) return SaveState.WrongSize;
        // For a valid save the header bytes 00 0D 53 30 read as 0xD5330 = 873264, the file length.
        if (BE(d, 0) != (uint)d.Length) return SaveState.BadHeader;
        // The trailing four bytes hold the checksum, compared in the same big-endian order.
        if (BE(d, d.Length - 4) != ModPack.SaveChecksum(d)) return SaveState.BadChecksum;
        return SaveState.Ok;
    }

    /// <summary>
    /// Reads four bytes at o as a big-endian uint; the last byte needs no cast because it is
    /// widened when combined with the uint shifts.
    /// </summary>
    private static uint BE(byte[] d, int o) => (uint)d[o] << 24 | (uint)d[o + 1] << 16 | (uint)d[o + 2] << 8 | d[o + 3];

    /// <summary>Writes the save's checksum big-endian into its last 4 bytes.</summary>
    private static void SetChecksum(byte[] d)
    {
        // The checksum goes into the last four bytes in the same order BE reads them, so State can
        // compare it afterwards.
        uint c = ModPack.SaveChecksum(d);
        d[d.Length - 4] = (byte)(c >> 24);
        d[d.Length - 3] = (byte)(c >> 16);
        d[d.Length - 2] = (byte)(c >> 8);
        d[d.Length - 1] = (byte)c;
    }

    /// <summary>Checks the profile save and offers two repairs.</summary>
    private void CheckSaves()
    {
        try
        {
            var saves = ModPack.FindSaves();
            if (saves.Count == 0)
            { info.Text = "No savegame.txt yet. Start the game, save once in the game, then quit."; return; }

            var lines = new List<string>();
            var gameSaves = new List<(string p, SaveState s)>();     // the game reads these
            var validCopies = new List<(string p, DateTime t)>();
            foreach (var p in saves)
            {
                var st = State(File.ReadAllBytes(p));
                // A game save needs both tests: ModPack's profile check and the folder ending with
                // GameDir.
                bool profile = ModPack.IsProfileSave(p)
                               && Path.GetDirectoryName(p)!.EndsWith(GameDir, StringComparison.OrdinalIgnoreCase);
                string rel = Path.GetRelativePath(Paths.Root, p);
                lines.Add((profile ? "game save" : "other copy (not read by the game)")
                          + $": {rel}\n    {st}, {File.GetLastWriteTime(p):yyyy-MM-dd HH:mm}");
                // gameSaves holds every game-read save with its state, Ok included. Other copies are
                // kept only when valid, as sources for repair 2.
                if (profile) gameSaves.Add((p, st));
                else if (st == SaveState.Ok) validCopies.Add((p, File.GetLastWriteTime(p)));
            }
            if (gameSaves.Count == 0) lines.Add("No game save yet: start the game, save once in the game, then quit.");
            DarkBox.Show(string.Join("\n", lines), "TORRINIX Launcher - saves",
                MessageBoxButtons.OK, MessageBoxIcon.None);

            int fixedN = 0;
            string? dest = null;
            // Creates the savefix folder only on the first repair, so a check with nothing fixed
            // leaves no folder; files are numbered by fixedN, giving 0-savegame.txt,
            // 1-savegame.txt and so on.
            string BackupOne(string path)
            {
                if (dest == null) dest = Path.Combine(Paths.Backups, DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-savefix");
                Directory.CreateDirectory(dest);
                string bak = Path.Combine(dest, $"{fixedN}-savegame.txt");
                File.Copy(path, bak);
                return bak;
            }

            // 1) wrong checksum: recompute it, with a backup
            foreach (var (p, _) in gameSaves.Where(o => o.s == SaveState.BadChecksum))
            {
                if (DarkBox.Show($"{Path.GetRelativePath(Paths.Root, p)} has a wrong checksum (the game may reject it).\n" +
                                 "Recompute it? A backup is made first. Close the game first.",
                                 "Fix checksum", MessageBoxButtons.YesNo, MessageBoxIcon.None) != DialogResult.Yes) continue;
                // The file is read again here and backed up before its checksum is overwritten in
                // place.
                byte[] d = File.ReadAllBytes(p);
                BackupOne(p);
                SetChecksum(d);
                File.WriteAllBytes(p, d);
                fixedN++;
            }

            // 2) empty save where the game reads it + the newest valid copy elsewhere
            var latest = validCopies.OrderByDescending(x => x.t).FirstOrDefault();
            if (latest.p != null)
            {
                foreach (var (p, _) in gameSaves.Where(o => o.s == SaveState.Empty))
                {
                    if (DarkBox.Show($"The game save {Path.GetRelativePath(Paths.Root, p)} is empty, but a valid save sits where the game does not read it:\n" +
                                     $"{Path.GetRelativePath(Paths.Root, latest.p)} ({latest.t:yyyy-MM-dd HH:mm}).\n" +
                                     $"Copy it into the game save? Close the game first.", "Use this save",
                                     MessageBoxButtons.YesNo, MessageBoxIcon.None) != DialogResult.Yes) continue;
                    BackupOne(p);
                    // The newest valid copy overwrites the empty game save; the empty original is
                    // already in the backup.
                    File.Copy(latest.p, p, true);
                    fixedN++;
                }
            }
            // dest is set whenever fixedN is above zero, since each fix calls BackupOne first.
            info.Text = fixedN > 0 ? $"Fixed {fixedN} save(s). Originals in save-backups\\{Path.GetFileName(dest)}. Mod pack save edits apply at the next launcher start." : "Save check done, nothing changed.";
        }
        catch (Exception e) { info.Text = "Error: " + e.Message; }
    }

    /// <summary>
    /// Applies the unlock at every launcher start while the option is on.
    /// Close the game first.
    /// </summary>
    public static void AutoApply()
    {
        // Any failure is swallowed so the launcher still starts.
        try { if (Config.Load().AutoSuperStar) ApplySuperStar(); } catch { }
    }

    /// <returns>a one-line result for the results area</returns>
    public static string ApplySuperStar()
    {
        try
        {
            // Saves are not edited while a process with the game's name is running.
            if (Process.GetProcessesByName("rumble_roses_xx").Length > 0)
                return "Close the game first.";
            // Unlike CheckSaves, this asks FindSaves for all saves.
            var saves = ModPack.FindSaves(all: true);
            if (saves.Count == 0) return "No savegame.txt found. Start the game once and save.";
            string? backup = null;
            int ok = 0, already = 0, skipped = 0;
            foreach (var p in saves)
            {
                var d = File.ReadAllBytes(p);
                // never raise the counter on a save the game would not accept
                if (State(d) != SaveState.Ok) { skipped++; continue; }
                // 50 character blocks; blocks 20 to 29 are left alone
                bool needs = false;
                // Checks blocks 0 to 19 and 30 to 49; one popularity byte below 100 in any of them
                // marks the save for rewriting.
                for (int b = 0; b < 50; b++)
                    if ((b < 20 || b >= 30) && d[b * Block + Pop] != 100) needs = true;
                if (!needs) { already++; continue; }
                // One backup folder per run, made only once a save needs changing; copies are
                // numbered by ok.
                if (backup == null) backup = Path.Combine(Paths.Backups, DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-superstar");
                Directory.CreateDirectory(backup);
                File.Copy(p, Path.Combine(backup, $"{ok}-savegame.txt"));
                for (int b = 0; b < 50; b++)
                    if (b < 20 || b >= 30) d[b * Block + Pop] = 100;
                SetChecksum(d);
                // The edited buffer, with its new checksum, replaces the file through
                // ModPack.WriteAtomic.
                ModPack.WriteAtomic(p, d);
                ok++;
            }
            // For example ok 2 and already 1 give "Super Star unlocked in 2 save(s), 1 already
            // unlocked. Originals in save-backups\<folder>".
            return $"Super Star unlocked in {ok} save(s)" +
                   (already > 0 ? $", {already} already unlocked" : "") +
                   (skipped > 0 ? $", {skipped} skipped (empty or not a valid save)" : "") +
                   (backup != null ? ". Originals in save-backups\\" + Path.GetFileName(backup) : ".");
        }
        catch (Exception e) { return "Error: " + e.Message; }
    }

    /// <summary>Copies a folder's files, skipping the top-level cache folder.</summary>
    private static int Copy(string src, string dst, bool top = true)
    {
        // Recurses with top false, so only a cache folder directly under src is skipped; deeper
        // ones are copied. The return value counts files copied.
        Directory.CreateDirectory(dst);
        int n = 0;
        foreach (var f in Directory.GetFiles(src))
        { File.Copy(f, Path.Combine(dst, Path.GetFileName(f))); n++; }
        foreach (var dir in Directory.GetDirectories(src))
        {
            if (top && Path.GetFileName(dir).Equals("cache", StringComparison.OrdinalIgnoreCase)) continue;
            n += Copy(dir, Path.Combine(dst, Path.GetFileName(dir)), false);
        }
        return n;
    }

}
