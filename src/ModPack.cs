using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TalnoTra;

/// <summary>
/// Mod packs (.rrxxpack): shareable, versioned changes on top of Rumble Roses XX: file replacements
/// (under saves, mods or attire), game settings (config.toml keys) and save edits.
///
/// Disk format: "RRXXPACK" magic, int32 LE version, int32 LE header length, a JSON header (manifest +
/// index of the data sections), then data sections at 16 + header length. Each installed file is
/// rebuilt from its op list (stored as is) and its literal section (deflate, brotli or stored), mixing
/// bytes read from the pack with bytes from stock game files, earlier files of the pack or the file
/// itself; every section has a SHA-1 recorded in the header. Ops are 20 bytes each: uint32 literal
/// length, uint16 source (a stock file index, PackSource + i for the pack's earlier file i, SelfSource
/// for the output itself), int64 source offset, uint32 copy length.
///
/// Install: each file is rebuilt to a temp, then moved into place; a pre-existing file moves to backup
/// first. The journal (modpacks\<id>.json, written up front and kept current) records every file before
/// it moves, so an interrupted install can be taken back the same way as a finished one. config.toml is
/// backed up and only the pack's keys are edited.
/// </summary>
public static class ModPack
{
    public const string Magic = "RRXXPACK";
    public const int Version = 1;
    // Op sources from this base on are earlier files of the pack (i + PackSource); SelfSource sources the file being built.
    private const int OpSize = 20;
    /// <summary>
    /// 0xFFFF lies above this base too; see the order of checks in Rebuild.
    /// </summary>
    private const int PackSource = 0x8000;
    private const int SelfSource = 0xFFFF;

    public class Header
    {
        public int Format { get; set; }
        public string Id { get; set; } = "";               // installed-pack key, used as a file name
        public string Title { get; set; } = "";
        public string PackVersion { get; set; } = "";      // author's own version string
        public string Description { get; set; } = "";      // shown before installing; may be empty
        public string XexSha1 { get; set; } = "";          // stock (decrypted, unpatched) default.xex the pack targets
        public List<StockFile> Stock { get; set; } = new(); // every stock file any op reads, with size+sha1 (small; inline)
        public List<PackFile> Files { get; set; } = new(); // files to write (in write order)
        public Dictionary<string, string> Toml { get; set; } = new(); // config.toml keys to set (key -> full raw line)
        public List<int> DlcIds { get; set; } = new();     // owned-DLC ids the pack needs
        public SaveEdit? Save { get; set; }                 // save-region patch: which regions of the game's own save files it changes
    }

    public class StockFile
    {
        public string Path { get; set; } = "";
        public long Size { get; set; }
        public string Sha1 { get; set; } = "";
    }

    public class PackFile
    {
        public string Path { get; set; } = "";              // root-relative target, e.g. "saves/Diva.SAV/card/001.bin"
        public long Size { get; set; }
        public string Sha1 { get; set; } = "";              // of the finished file
        public Blob Ops { get; set; } = new();              // section: the op list (20-byte records) that rebuilds the file
        public Blob Lit { get; set; } = new();              // section: literal data, read in order by the ops
        public string Codec { get; set; } = "deflate";       // the literal section's codec: "deflate" (the default), "brotli", or "none" (stored raw)
    }

    public class Blob
    {
        public long Off { get; set; }                       // offset from the end of the header
        public long Len { get; set; }                       // stored length
        public string Sha1 { get; set; } = "";               // of the stored bytes
    }

    public class Region { public long Offset { get; set; } public int Length { get; set; } }

    public class SaveEdit
    {
        public long SavegameSize { get; set; }
        public List<Region> Regions { get; set; } = new();  // (offset, length) in the savegame
        public Blob Data { get; set; } = new();             // their new bytes
    }

    public class Record
    {
        public int Format { get; set; }
        public string Id { get; set; } = "";
        public string Title { get; set; } = "";
        public string PackVersion { get; set; } = "";
        public string Installed { get; set; } = "";        // human-readable date
        public List<FileChange> Files { get; set; } = new();
        public Dictionary<string, string> TomlBefore { get; set; } = new(); // key -> its line as it was before the pack
        public string? TomlAfterSha1 { get; set; }          // what config.toml looked like right after these edits
        public List<int> DlcIds { get; set; } = new();      // carried over from the pack
        public List<SaveChange> Saves { get; set; } = new(); // game save edits: profiles the install changed, with the bytes before each
        public SaveEdit? PendingSave { get; set; }          // save edits not applied yet; applied after the user's next save in the game
        public string? PackPath { get; set; }               // root-relative path of the pending edit's new bytes
    }

    public class FileChange
    {
        public string Path { get; set; } = "";
        public string? Backup { get; set; }                // path of the pre-existing file's backup, or null if the pack added it
    }

    public class SaveChange { public string Path { get; set; } = ""; public string Before { get; set; } = ""; }

    /// <summary>
    /// Snake case on disk: PackVersion is stored as "pack_version". Null members are left out.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower, WriteIndented = true, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };
    public static string Dir => Path.Combine(Paths.Root, "modpacks");
    private static string RecordPath(string id) => Path.Combine(Dir, id + ".json");
    private static string BackupDir(string id) => Path.Combine(Dir, "backups", id);

    public static List<Record> Installed()
    {
        var r = new List<Record>();
        if (!Directory.Exists(Dir))
            return r;
        foreach (var f in Directory.GetFiles(Dir, "*.json"))
        {
            // An unreadable record is left out here; Unreadable() reports it.
            try { var rec = JsonSerializer.Deserialize<Record>(File.ReadAllText(f), Json); if (rec != null) r.Add(rec); } catch { }
        }
        return r;
    }
    /// <summary>Installed packs whose record file could not be read (record id -> error), for conflict messages.</summary>
    public static Dictionary<string, string> Unreadable()
    {
        var u = new Dictionary<string, string>();
        if (!Directory.Exists(Dir))
            return u;
        foreach (var f in Directory.GetFiles(Dir, "*.json"))
        {
            try { JsonSerializer.Deserialize<Record>(File.ReadAllText(f), Json); }
            catch (Exception e) { u[Path.GetFileNameWithoutExtension(f)] = e.Message; }
        }
        return u;
    }
    /// <summary>Every owned-DLC id reserved for a pack by an installed record.</summary>
    public static HashSet<int> ReservedDlcIds() => Installed().SelectMany(r => r.DlcIds).ToHashSet();

    /// <summary>
    /// Checks that the game files a pack was built against are still the same: default.xex by checksum, and every stock file the pack reads by size and checksum.
    /// </summary>
    public static List<string> CheckStock(Header h, Action<string, double> progress, CancellationToken ct)
    {
        var issues = new List<string>();
        var xex = Path.Combine(Paths.Assets, "default.xex");
        if (!File.Exists(xex)) { issues.Add("The game is not installed yet (Setup tab: choose your ISO first)."); return issues; }
        if (!string.IsNullOrEmpty(h.XexSha1) && Sha1File(xex, ct) != h.XexSha1)
            issues.Add("default.xex is a different game version than this pack was made for.");
        // At least 1, so a pack with no stock files does not divide by zero.
        long total = Math.Max(1, h.Stock.Sum(s => s.Size)), doneBytes = 0;                     // size-weighted like the rest of the bar
        foreach (var f in h.Stock)
        {
            var path = Path.Combine(Paths.Game, SafeRelative(f.Path));
            progress("Checking your game files: " + f.Path, (double)doneBytes / total);
            doneBytes += f.Size;
            if (!File.Exists(path)) issues.Add("missing: game\\" + SafeRelative(f.Path));
            else if (new FileInfo(path).Length != f.Size || Sha1File(path, ct) != f.Sha1) issues.Add("different version: game\\" + SafeRelative(f.Path));
        }
        return issues;
    }

    /// <summary>Installs a .rrxxpack over the current game files. Stock issues (a different game version) throw before a single byte is changed; the rest are returned as a log (pack saves, toml).</summary>
    public static List<string> Install(string packPath, Action<string, double> progress, CancellationToken ct)
    {
        Header head;
        long total;
        var msgs = new List<string>();
        using var r = new Reader(packPath);
        head = r.Head;
        // Records that fail to parse are not listed by Installed(), so they are caught separately
        // below.
        if (Installed().Any(x => x.Id == head.Id))
            throw new InvalidOperationException($"\"{head.Title}\" is already installed. Uninstall it first to reinstall or update.");
        // Stock files and every blob are verified before the journal or any file is touched.
        var issues = CheckStock(head, progress, ct);
        if (issues.Count > 0) throw new InvalidDataException("Your game files don't match the ISO version this pack was made for, so nothing was changed.\nRe-import your Rumble Roses XX (USA) ISO in the Setup tab.\n\n" + string.Join("\n", issues.Take(8)));
        r.VerifyBlobs(progress, ct);

        var rec = new Record { Id = head.Id, Title = head.Title, PackVersion = head.PackVersion, DlcIds = head.DlcIds, Installed = DateTime.Now.ToString("yyyy-MM-dd HH:mm") };
        var bdir = BackupDir(head.Id);
        // A damaged record for this id would be overwritten by the new journal, losing track of
        // its backups.
        if (Unreadable().TryGetValue(head.Id, out var reason))
            throw new InvalidOperationException($"The install record for \"{head.Title}\" ({RecordPath(head.Id)}) is damaged ({reason}), so nothing was changed. " +
                "Your original files are in " + bdir + ". Ask for help before reinstalling.");
        // Backups without a record would be overwritten by this install's moves into the same
        // folder.
        if (Directory.Exists(bdir))
            throw new InvalidOperationException($"Backups from an earlier install of \"{head.Title}\" exist in {bdir} but no install record does, so nothing was changed. " +
                "Move that folder away only after checking it holds nothing you need.");
        Directory.CreateDirectory(Dir);
        SaveRecord(rec);                                                    // journal first: an interruption past this point can be undone file by file from here on
        var stock = head.Stock.Select(s => Path.Combine(Paths.Game, SafeRelative(s.Path))).ToArray();
        total = Math.Max(1, head.Files.Sum(f => f.Size));
        long done = 0;
        foreach (var f in head.Files)                                       // per file: rebuild to a temp, then move in
        {
            ct.ThrowIfCancellationRequested();
            var target = Path.Combine(Paths.Root, SafeTarget(f.Path));
            // This suffix is what Uninstall looks for and deletes.
            var tmp = target + ".rrxxpack-tmp";
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            long before = done;
            try
            {
                // Files are rebuilt in header order, because a later file may copy from an earlier
                // one already in place.
                Rebuild(r, head, f, stock, tmp, n => progress("Installing " + f.Path, (double)(before + n) / total));
                done += f.Size;
                string? backup = null;
                if (File.Exists(target))
                {
                    backup = Path.Combine(bdir, SafeTarget(f.Path));
                    Directory.CreateDirectory(Path.GetDirectoryName(backup)!);
                }
                // Stored relative to the root, like every path in the record.
                var change = new FileChange { Path = f.Path, Backup = backup == null ? null : Path.GetRelativePath(Paths.Root, backup) };
                rec.Files.Add(change);
                SaveRecord(rec);                                            // journalled before the file moves in, so a kill here still unwinds through it
                if (backup != null) File.Move(target, backup, true);
                // The target was moved to backup just above, or never existed, so this move does
                // not overwrite.
                File.Move(tmp, target);
            }
            catch
            {
                try { File.Delete(tmp); } catch { }
                // keep the journal: it records the backup already taken, so an uninstall still restores what was replaced
                throw;
            }
        }
        SaveRecord(rec);
        msgs.Add($"{head.Files.Count} files installed.");

        if (head.Toml.Count > 0)                                            // config.toml: back up, then line edits
        {
            var toml = new Toml();
            Directory.CreateDirectory(bdir);
            if (File.Exists(Paths.Toml)) File.Copy(Paths.Toml, Path.Combine(bdir, "toml-before.txt"), true);
            foreach (var (key, line) in head.Toml)
            {
                // The previous line is captured per key before the pack's line replaces it.
                rec.TomlBefore[key] = toml.GetLine(key);
                toml.SetLine(key, line);
            }
            toml.Save();
            // Uninstall compares against this hash to tell whether the user edited config.toml
            // since.
            rec.TomlAfterSha1 = Sha1Hex(File.ReadAllBytes(Paths.Toml));
            SaveRecord(rec);
            msgs.Add("Game settings: " + string.Join(", ", head.Toml.Keys));
        }

        if (head.Save is { } se)                                            // save patch: the profiles that exist now; the rest are waiting for the user's next save in the game
        {
            // The record is saved with PendingSave set before the apply. That is what writes
            // save-layout.json, which Uninstall needs after PendingSave is cleared.
            rec.PendingSave = se;
            var regionFile = Path.Combine(bdir, "save-regions.bin");
            Directory.CreateDirectory(bdir);
            File.WriteAllBytes(regionFile, r.ReadAll(se.Data));             // stored next to the backups, not in the record, so records stay small
            rec.PackPath = Path.GetRelativePath(Paths.Root, regionFile);
            SaveRecord(rec);
            // May leave the edit pending when no profile save can be used yet; FinishPending
            // retries it later.
            msgs.Add(ApplyPendingSave(rec));
        }
        return msgs;
    }

    /// <summary>Applies the pack's save regions to every profile savegame.txt that has the expected size, header and checksum. If none could be edited (and none was before), the edit stays pending for the next try. The message says what to tell the user.</summary>
    public static string ApplyPendingSave(Record rec)
    {
        var p = rec.PendingSave;
        if (p == null || rec.PackPath == null) return "";
        var saves = FindSaves();
        if (saves.Count == 0)
        {
            LogDetail("no savegame.txt found anywhere under " + Paths.Saves);
            return "One more step: start the game, save once in the game (any save), then quit. The launcher finishes the mod pack by itself after you quit.";
        }
        var regions = File.ReadAllBytes(Path.Combine(Paths.Root, rec.PackPath));
        if (!RegionsFit(p, regions.Length)) throw new InvalidDataException("The pack's save regions do not fit the savegame.");
        int done = 0, already = 0;
        var skipped = new List<string>();
        foreach (var path in saves)
        {
            var rel = Path.GetRelativePath(Paths.Root, path);
            // Relative paths are compared exactly, as they were stored in the record.
            if (rec.Saves.Any(s => s.Path == rel)) { already++; continue; }     // applied on a previous pass (the install itself, or an apply that needed the user to save first)
            var cur = File.ReadAllBytes(path);
            if (cur.Length == 0) { skipped.Add($"{rel}: empty (0 bytes), the game has not written it yet"); continue; }
            if (cur.Length != p.SavegameSize) { skipped.Add($"{rel}: {cur.Length} bytes, expected {p.SavegameSize}"); continue; }
            // A usable save starts with its own length as a big-endian uint32 and ends with the
            // checksum of everything before it.
            if (ReadBE(cur, 0) != cur.Length || ReadBE(cur, cur.Length - 4) != SaveChecksum(cur)) { skipped.Add($"{rel}: header or checksum is not a valid save"); continue; }
            var before = new MemoryStream();
            int ofs = 0;
            // The old bytes of each region are collected and the new ones copied in, both in
            // region order. The data blob is consumed back to back, so with regions of 8 and 4
            // bytes the second region takes blob bytes 8 to 11. Uninstall walks the regions in the
            // same order.
            foreach (var rg in p.Regions) { before.Write(cur, (int)rg.Offset, rg.Length); Buffer.BlockCopy(regions, ofs, cur, (int)rg.Offset, rg.Length); ofs += rg.Length; }
            // Any edit changes the sum, so the trailing checksum is rewritten before the file is
            // stored.
            WriteBE(cur, cur.Length - 4, SaveChecksum(cur));
            // Named by the count of saves already changed, so each profile gets its own
            // before-file.
            var beforePath = Path.Combine(BackupDir(rec.Id), $"save-before-{rec.Saves.Count}.bin");
            Directory.CreateDirectory(Path.GetDirectoryName(beforePath)!);
            File.WriteAllBytes(beforePath, before.ToArray());                   // kept before the place is touched, so the apply itself is undoable
            WriteAtomic(path, cur);
            rec.Saves.Add(new SaveChange { Path = rel, Before = Path.GetRelativePath(Paths.Root, beforePath) });
            SaveRecord(rec);                                                    // per file, so a kill mid-loop still undoes the finished ones
            done++;
        }
        if (done == 0 && already == 0) { LogDetail("nothing usable: " + string.Join("; ", skipped)); return "One more step: start the game, save once in the game (any save), then quit. The launcher finishes the mod pack by itself after you quit."; }
        // Once any profile was edited, now or earlier, the edit is no longer pending. Profiles
        // skipped on this pass are not retried.
        rec.PendingSave = null;
        SaveRecord(rec);
        if (skipped.Count > 0) LogDetail("skipped: " + string.Join("; ", skipped));
        return done > 0 ? "Done! The mod pack's names, looks, themes and movesets are now in your save." : "Your save already has the mod pack's changes.";
    }
    private static void LogDetail(string t)
    {
        try { Directory.CreateDirectory(Dir); File.AppendAllText(Path.Combine(Dir, "save-log.txt"), $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} (detail) {t}{Environment.NewLine}"); }
        catch { }
    }

    /// <summary>
    /// Finishes any pending save edits once the game is not running. Returns short messages for the launcher to show, empty when nothing needed doing. Per-file progress is journalled in ApplyPendingSave, so a process killed mid-apply is safe to rerun in full.
    /// </summary>
    public static List<string> FinishPending()
    {
        var msgs = new List<string>();
        // Nothing is edited while the game runs; pending edits stay for a later call.
        if (Updater.GameRunning()) return msgs;
        try
        {
            // Unreadable records are skipped, so their pending edits are not attempted.
            foreach (var rec in Installed().Where(r => r.PendingSave != null))
            {
                try { msgs.Add(ApplyPendingSave(rec)); }
                catch (Exception e) { msgs.Add("The mod pack could not finish editing your save: " + e.Message); }
            }
        }
        catch (Exception e) { msgs.Add("Could not check pending save edits: " + e.Message); }
        if (msgs.Count > 0) try { Directory.CreateDirectory(Dir); File.AppendAllLines(Path.Combine(Dir, "save-log.txt"), msgs.Select(m => $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {m}")); } catch { }
        return msgs;
    }

    public static List<string> Uninstall(Record rec, Action<string, double> progress)
    {
        var msgs = new List<string>();
        int total = rec.Files.Count, done = 0;
        // Iterates over a copy because entries are removed as they are handled. Reverse order
        // undoes the last move first.
        foreach (var f in rec.Files.AsEnumerable().Reverse().ToList())      // in reverse install order
        {
            progress("Removing " + f.Path, (double)done++ / Math.Max(1, total));
            var target = Path.Combine(Paths.Root, SafeTarget(f.Path));
            // Same temp name as Install uses.
            var tmp = target + ".rrxxpack-tmp";                            // a reinstall killed mid-move leaves its temp here, never a half-file at the target
            if (File.Exists(tmp)) File.Delete(tmp);
            var backup = f.Backup == null ? null : Path.Combine(Paths.Root, f.Backup);
            if (backup != null && !File.Exists(backup))
            {
                rec.Files.Remove(f);                                        // the install was killed before the backup was taken: the original is still in place
                SaveRecord(rec);
                continue;
            }
            // With no backup the pack added this file, so deleting it is the whole undo.
            if (File.Exists(target)) File.Delete(target);
            if (backup != null) File.Move(backup, target);                         // restore the original
            else PruneEmptyDirs(Path.GetDirectoryName(target)!);                   // remove folders the mod added and now empty
            rec.Files.Remove(f);
            SaveRecord(rec);                                                       // behind each step, so a kill mid-uninstall is finished by the next run
        }
        msgs.Add($"{total} files removed or restored.");
        if (rec.TomlBefore.Count > 0)
        {
            var clean = Path.Combine(BackupDir(rec.Id), "toml-before.txt");
            // Only a file whose bytes still hash to what the install left is replaced by the full
            // pre-install copy.
            if (File.Exists(Paths.Toml) && rec.TomlAfterSha1 == Sha1Hex(File.ReadAllBytes(Paths.Toml)) && File.Exists(clean))
                File.Copy(clean, Paths.Toml, true);                                // unchanged since the pack: restore bytes exactly
            else
            {
                var toml = new Toml();
                foreach (var (key, line) in rec.TomlBefore) toml.SetLine(key, line);
                toml.Save();                                                       // the user edited it since: restore only the pack's keys
            }
            msgs.Add("Game settings restored: " + string.Join(", ", rec.TomlBefore.Keys));
        }
        if (rec.Saves.Count > 0)
        {
            // The region layout comes from save-layout.json beside the backups, not from the
            // record.
            var regions = ReadSaveLayout(rec) ?? new List<Region>();  // the layout stored with this pack; without it no region is restored
            int n = 0;
            foreach (var s in rec.Saves)
            {
                var path = Path.Combine(Paths.Root, s.Path);
                var before = Path.Combine(Paths.Root, s.Before);
                // A profile whose save or before-file is gone is left as it is.
                if (!File.Exists(path) || !File.Exists(before)) continue;
                var d = File.ReadAllBytes(path); var b = File.ReadAllBytes(before); int ofs = 0;
                // The before-file holds the regions back to back in install order, so ofs follows
                // them the same way. A region reaching into the checksum ends the restore of this
                // profile.
                foreach (var r in regions) { if (r.Offset + r.Length > d.Length - 4) break; Buffer.BlockCopy(b, ofs, d, (int)r.Offset, r.Length); ofs += r.Length; }
                WriteBE(d, d.Length - 4, SaveChecksum(d));
                WriteAtomic(path, d);                                           // temp + move: a kill mid-write leaves the save as it was
                n++;
            }
            msgs.Add($"Save: {n} profile(s) restored (the pack's diva slots only; your progress stays).");
        }
        var bdir = BackupDir(rec.Id);
        // Backups go only after every restore above has finished.
        if (Directory.Exists(bdir)) Directory.Delete(bdir, true);
        // The record goes last, so a run killed earlier still finds its journal and can be
        // repeated.
        File.Delete(RecordPath(rec.Id));
        var backups = Path.Combine(Dir, "backups");
        // The shared backups folder is removed only once no pack uses it.
        if (Directory.Exists(backups) && !Directory.EnumerateFileSystemEntries(backups).Any()) Directory.Delete(backups);
        return msgs;
    }

    private static List<Region>? ReadSaveLayout(Record rec)
    {
        var f = Path.Combine(BackupDir(rec.Id), "save-layout.json");
        return File.Exists(f) ? JsonSerializer.Deserialize<List<Region>>(File.ReadAllText(f), Json) : null;
    }

    /// <summary>Stages the whole file first, then moves it in: an interruption leaves the destination whole.</summary>
    internal static void WriteAtomic(string path, byte[] data)
    {
        var tmp = path + ".torrinix-tmp";
        File.WriteAllBytes(tmp, data);
        // Overwrites the destination in one move once the whole file is on disk.
        File.Move(tmp, path, true);
    }
    private static void SaveRecord(Record rec)
    {
        Directory.CreateDirectory(Dir);
        // The layout file is written on every save while an edit is pending. It is never removed
        // here, so it outlives the pending state.
        if (rec.PendingSave != null)           // stored next to the record, so an uninstall after the edit has the exact layout
        {
            Directory.CreateDirectory(BackupDir(rec.Id));
            File.WriteAllText(Path.Combine(BackupDir(rec.Id), "save-layout.json"), JsonSerializer.Serialize(rec.PendingSave.Regions, Json));
        }
        var tmp = RecordPath(rec.Id) + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(rec, Json));        // temp + move: the journal is never left half-written
        File.Move(tmp, RecordPath(rec.Id), true);
    }

    /// <summary>Rebuilds one file from its op list into tmp. A damaged op list or section throws; a result that does not match the pack's checksums deletes the temp and throws.</summary>
    private static void Rebuild(Reader r, Header h, PackFile f, string[] stock, string tmp, Action<long> progress)
    {
        var ops = r.ReadAll(f.Ops);
        // Ops are fixed 20-byte records; a partial record means the list is damaged.
        if (ops.Length % OpSize != 0) throw new InvalidDataException("The pack file is damaged (ops).");
        var buf = new byte[1 << 20];
        using var outF = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.Read, 1 << 20);
        using var outHash = IncrementalHash.CreateHash(HashAlgorithmName.SHA1);
        long written = 0;
        void Pump(Stream s, long n)
        {
            while (n > 0)
            {
                int c = s.Read(buf, 0, (int)Math.Min(buf.Length, n));
                // The source ended before n bytes could be copied.
                if (c <= 0) throw new InvalidDataException("The pack file is damaged (short data).");
                outF.Write(buf, 0, c); outHash.AppendData(buf, 0, c); n -= c; written += c;
                progress(written);
            }
        }
        using (var lit = r.Open(f.Lit))
        using (var hs = new HashingStream(lit))
        using (Stream dec = f.Codec switch        // "none" reads the stored bytes as they are
        { "deflate" => new DeflateStream(hs, CompressionMode.Decompress), "brotli" => new BrotliStream(hs, CompressionMode.Decompress), "none" => hs, _ => throw new InvalidDataException("Unknown compression '" + f.Codec + "' (newer launcher needed).") })
        {
            // one handle per source file, kept for the life of the rebuild and closed by the shared finally below
            var srcs = new Dictionary<int, FileStream>();
            // A pack source may only name a file earlier in write order. That file is already
            // moved to its target and is read from there.
            int self = h.Files.IndexOf(f);
            try
            {
                foreach (var op in ops.Chunk(OpSize))
                {
                    // Record layout: literal length at 0, source at 4, source offset at 8, copy
                    // length at 16. Bytes 6 and 7 are not read.
                    long len = BitConverter.ToUInt32(op, 0);
                    int src = BitConverter.ToUInt16(op, 4);
                    long soff = BitConverter.ToInt64(op, 8);
                    long sl = BitConverter.ToUInt32(op, 16);
                    // Each op first emits its literal bytes from the decoded section, then copies
                    // from its source. An op with zero copy length is literal only.
                    Pump(dec, len);
                    if (sl == 0) continue;
                    string path;
                    // 0xFFFF also satisfies src >= PackSource, so the self case must be tested
                    // before the pack-file case. A self copy reads back bytes this rebuild has
                    // already written to the temp.
                    if (src == SelfSource)
                    {
                        // The read handle on the temp sees only what has reached the file, so
                        // buffered output is flushed before copying from it.
                        outF.Flush();
                        path = tmp;
                        // The copy must lie wholly inside bytes already written, so it never reads
                        // bytes it is producing. With 100 bytes written, offset 90 and length 10
                        // pass, but length 11 throws.
                        if (soff + sl > written) throw new InvalidDataException("The pack file is damaged (self copy).");
                    }
                    else if (src >= PackSource && src - PackSource < self) path = Path.Combine(Paths.Root, SafeTarget(h.Files[src - PackSource].Path));
                    else if (src < stock.Length) path = stock[src];
                    else throw new InvalidDataException("The pack file is damaged (source index).");
                    // One handle per source index, reused by later ops. FileShare.ReadWrite lets
                    // the temp be opened while outF still holds it for writing.
                    if (!srcs.TryGetValue(src, out var s)) srcs[src] = s = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1 << 16);
                    s.Position = soff;
                    Pump(s, sl);
                }
                // Once every op has run, the decoded literal section must be used up. Leftover
                // bytes count as damage.
                if (dec.Read(buf, 0, 1) != 0) throw new InvalidDataException("The pack file is damaged (extra data).");
            }
            finally { foreach (var s in srcs.Values) s.Dispose(); }
            outF.Flush();
            // Three checks: the exact size, the SHA-1 of the output, and the SHA-1 of the stored
            // literal section. Hex() reads any stored bytes the decompressor left unread.
            if (written != f.Size || Convert.ToHexString(outHash.GetHashAndReset()).ToLowerInvariant() != f.Sha1 || hs.Hex() != f.Lit.Sha1)
            {
                // The write handle must be closed before the temp can be deleted.
                outF.Dispose();
                File.Delete(tmp);
                throw new InvalidDataException("Rebuilt " + f.Path + " does not match the pack's checksum; nothing of it was installed.");
            }
        }
    }

    /// <summary>
    /// Every savegame.txt under the save folder whose first folder is a profile folder (see IsProfileSave), or every one when all is set.
    /// </summary>
    public static List<string> FindSaves(bool all = false)
    {
        var hits = new List<string>();
        if (!Directory.Exists(Paths.Saves)) return hits;
        try { hits.AddRange(Directory.EnumerateFiles(Paths.Saves, "savegame.txt", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true }).Where(p => all || IsProfileSave(p))); }
        catch (IOException) { }
        // Sorted, so profiles are visited in the same order on each pass.
        hits.Sort(StringComparer.OrdinalIgnoreCase);
        return hits;
    }
    /// <summary>True when the first folder of the path below the save folder is named with 16 hex digits.</summary>
    public static bool IsProfileSave(string path)
    {
        // Only the first folder below the save folder counts. "0123456789ABCDEF" qualifies in
        // either letter case.
        var rel = Path.GetRelativePath(Paths.Saves, path).Split(Path.DirectorySeparatorChar)[0];
        return rel.Length == 16 && rel.All(Uri.IsHexDigit);
    }
    public static uint SaveChecksum(byte[] d)
    {                                       // sum of the signed bytes of all but the last four, wrapping at 32 bits
        uint s = 0;
        // Bytes count as signed, so 0xFF adds -1. Bytes 01 FF followed by the four checksum bytes
        // sum to 0.
        for (int i = 0; i < d.Length - 4; i++) s += (uint)(sbyte)d[i];
        return s;
    }
    /// <summary>True when every region lies inside the savegame (before its checksum) and the new bytes cover them all.</summary>
    private static bool RegionsFit(SaveEdit e, long dataLen)
    {
        long sum = 0;
        foreach (var rg in e.Regions)
        {
            // Written as a subtraction so Offset + Length cannot overflow. With SavegameSize 100,
            // a region at 90 of length 6 ends at 96, where the checksum starts, and fits. At 91 it
            // would not fit.
            if (rg.Offset < 0 || rg.Length < 0 || rg.Offset > e.SavegameSize - 4 - rg.Length) return false;
            sum += rg.Length;
        }
        // The data may be longer than the regions need; it must not be shorter.
        return sum <= dataLen;
    }
    private static uint ReadBE(byte[] d, int o) => (uint)(d[o] << 24 | d[o + 1] << 16 | d[o + 2] << 8 | d[o + 3]);
    private static void WriteBE(byte[] d, int o, uint v) { d[o] = (byte)(v >> 24); d[o + 1] = (byte)(v >> 16); d[o + 2] = (byte)(v >> 8); d[o + 3] = (byte)v; }

    private static string SafeRelative(string rel)
    {
        var p = rel.Replace('/', Path.DirectorySeparatorChar);
        // Rooted paths, ".." segments and empty segments (doubled, leading or trailing separators)
        // are refused.
        if (Path.IsPathRooted(p) || p.Split(Path.DirectorySeparatorChar).Any(s => s == ".." || s.Length == 0)) throw new InvalidDataException("Bad path in the pack: " + rel);
        return p;
    }
    /// <summary>Paths a pack may write: only under saves, mods or attire.</summary>
    private static string SafeTarget(string rel)
    {
        var p = SafeRelative(rel);
        var top = p.Split(Path.DirectorySeparatorChar)[0];
        // The top folder is matched without regard to case.
        if (top != "saves" && top != "mods" && top != "attire" && !top.Equals("saves", StringComparison.OrdinalIgnoreCase) && !top.Equals("mods", StringComparison.OrdinalIgnoreCase) && !top.Equals("attire", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("A mod pack may only write to saves, mods or attire: " + rel);
        return p;
    }
    private static void PruneEmptyDirs(string dir)
    {
        var root = Path.GetFullPath(Paths.Root).TrimEnd(Path.DirectorySeparatorChar);
        // Climbs toward the root, deleting only empty folders, and stops at the root or at a
        // folder named mods or saves, in any letter case.
        while (dir.Length > root.Length && Directory.Exists(dir) && !Directory.EnumerateFileSystemEntries(dir).Any()
               && !new[] { "mods", "saves" }.Contains(Path.GetFileName(dir), StringComparer.OrdinalIgnoreCase))   // folders the game expects to exist may end empty
        { Directory.Delete(dir); dir = Path.GetDirectoryName(dir)!; }
    }
    public static string Sha1Hex(byte[] b) => Convert.ToHexString(SHA1.HashData(b)).ToLowerInvariant();
    internal static string Sha1File(string p, CancellationToken ct)
    {
        using var f = new FileStream(p, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20);
        using var h = IncrementalHash.CreateHash(HashAlgorithmName.SHA1);
        var buf = new byte[1 << 20];
        int c;
        // Cancellation is checked once per 1 MiB read.
        while ((c = f.Read(buf, 0, buf.Length)) > 0) { ct.ThrowIfCancellationRequested(); h.AppendData(buf, 0, c); }
        return Convert.ToHexString(h.GetHashAndReset()).ToLowerInvariant();
    }

    public sealed class Reader : IDisposable
    {
        public readonly Header Head;
        public readonly string FilePath;
        private readonly FileStream fs;
        private readonly long dataStart;

        public Reader(string path)
        {
            FilePath = path;
            fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20);
            // A pack refused below throws from here, so the caller's using never gets the stream to close.
            try
            {
                var br = new BinaryReader(fs);
                // 16 bytes is the fixed part: 8 of magic, 4 of version, 4 of header length.
                if (fs.Length < 16 || Encoding.ASCII.GetString(br.ReadBytes(8)) != Magic) throw new InvalidDataException("This is not a mod pack (.rrxxpack) file.");
                var ver = br.ReadInt32();
                // Packs of this format version or older are read; newer ones are refused.
                if (ver > Version) throw new InvalidDataException($"This pack needs a newer launcher (pack format {ver}).");
                int hlen = br.ReadInt32();
                // The header must fit inside the file after the fixed 16 bytes.
                if (hlen <= 0 || hlen > fs.Length - 16) throw new InvalidDataException("The pack file is damaged (header).");
                Head = JsonSerializer.Deserialize<Header>(br.ReadBytes(hlen), Json) ?? throw new InvalidDataException("Empty pack header.");
                // Blob offsets count from here.
                dataStart = 16 + hlen;
                // The id names the record file and the backup folder, so it must be a valid file name.
                if (string.IsNullOrWhiteSpace(Head.Id) || Head.Id.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) throw new InvalidDataException("The pack has no valid id.");
                // Every target path is checked when the pack is opened, before any install step.
                foreach (var pf in Head.Files) SafeTarget(pf.Path);               // refuse packs that try to write elsewhere
                if (Head.Save != null && !RegionsFit(Head.Save, Head.Save.Data.Len)) throw new InvalidDataException("The pack file is damaged (save regions).");
            }
            catch { fs.Dispose(); throw; }
        }

        /// <summary>A Stream over one blob's stored bytes.</summary>
        public Stream Open(Blob b)
        {
            // Rejects a blob that would read past the end of the pack, as a cut-off download
            // would.
            if (b.Off < 0 || b.Len < 0 || dataStart + b.Off + b.Len > fs.Length) throw new InvalidDataException("The pack file is damaged or incomplete (truncated download?).");
            return new SubStream(fs, dataStart + b.Off, b.Len);
        }
        /// <summary>Reads a whole small blob (checksum-verified), e.g. the save-data fragment.</summary>
        public byte[] ReadAll(Blob b)
        {
            using var s = Open(b);
            var buf = new byte[b.Len];
            // ReadExactly throws if the blob ends early.
            s.ReadExactly(buf);
            if (Sha1Hex(buf) != b.Sha1) throw new InvalidDataException("The pack file is damaged (checksum).");
            return buf;
        }
        /// <summary>Checks every blob once, the slow part of installing, reports it as work on the pack itself.</summary>
        public void VerifyBlobs(Action<string, double> progress, CancellationToken ct)
        {
            var all = Head.Files.SelectMany(f => new[] { (f.Path, f.Ops), (f.Path, f.Lit) }).ToList();
            if (Head.Save != null) all.Add(("save data", Head.Save.Data));
            // Progress is weighted by stored bytes; at least 1 avoids dividing by zero.
            long total = Math.Max(1, all.Sum(b => b.Item2.Len)), done = 0;
            var buf = new byte[1 << 20];
            foreach (var (name, b) in all)
            {
                using var s = Open(b);
                using var h = IncrementalHash.CreateHash(HashAlgorithmName.SHA1);
                int c;
                while ((c = s.Read(buf, 0, buf.Length)) > 0)
                {
                    ct.ThrowIfCancellationRequested();
                    h.AppendData(buf, 0, c);
                    done += c;
                    progress("Checking the pack: " + Path.GetFileName(name), done / (double)total);
                }
                if (Convert.ToHexString(h.GetHashAndReset()).ToLowerInvariant() != b.Sha1) throw new InvalidDataException("The pack file is damaged (" + name + "). Download it again.");
            }
        }
        public void Dispose() => fs.Dispose();
    }

    /// <summary>A read-only window onto one region of another stream (blob inside pack file).</summary>
    private sealed class SubStream : Stream
    {
        private readonly Stream s;
        private readonly long start, len;
        private long pos;
        public SubStream(Stream s, long start, long len) { this.s = s; this.start = start; this.len = len; }
        public override int Read(byte[] buffer, int offset, int count)
        {
            if (pos >= len) return 0;
            // The position is set before every read, so the window does not depend on where other
            // readers left the shared stream.
            s.Position = start + pos;
            int c = s.Read(buffer, offset, (int)Math.Min(count, len - pos));
            pos += c;
            return c;
        }
        public override bool CanRead => true; public override bool CanSeek => false; public override bool CanWrite => false;
        public override long Length => len;
        public override long Position { get => pos; set => throw new NotSupportedException(); }
        public override void Flush() { }
        public override long Seek(long o, SeekOrigin so) => throw new NotSupportedException();
        public override void SetLength(long v) => throw new NotSupportedException();
        public override void Write(byte[] b, int o, int c) => throw new NotSupportedException();
    }

    private sealed class HashingStream : Stream               // SHA1 of everything read through it, so streaming a blob still verifies its checksum
    {
        private readonly Stream s;
        private readonly IncrementalHash h = IncrementalHash.CreateHash(HashAlgorithmName.SHA1);
        public HashingStream(Stream s) { this.s = s; }
        public string Hex() { // drain whatever the decompressor left unread so the checksum covers every stored byte
            var buf = new byte[1 << 16];
            while (Read(buf, 0, buf.Length) > 0) { }
            return Convert.ToHexString(h.GetHashAndReset()).ToLowerInvariant(); }
        /// <summary>
        /// Only the bytes actually returned are hashed.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count) { int c = s.Read(buffer, offset, count); h.AppendData(buffer, offset, c); return c; }
        public override bool CanRead => true; public override bool CanSeek => false; public override bool CanWrite => false;
        public override long Length => s.Length; public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override void Flush() { } public override long Seek(long o, SeekOrigin so) => throw new NotSupportedException();
        public override void SetLength(long v) => throw new NotSupportedException();
        public override void Write(byte[] b, int o, int c) => throw new NotSupportedException();
        protected override void Dispose(bool d) { if (d) h.Dispose(); base.Dispose(d); }
    }
}
