/*
 * Runs Updater against a local ReleasesServer on a free loopback port, which the code finds
 * through TORRINIX_RELEASES_API. Release zips keep their files under a TORRINIX-Recomp-<version>/
 * folder. The tests go through the CLI, Apply, Download and the Play tab, checking installed
 * files, backups, AppVersion and the CLI log under Updater.BackupRoot.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;

public class UpdaterTests
{
    /// <summary>
    /// A listener on port 0 is given a free port by the OS; the port is read and the listener
    /// stopped so the server can bind to it.
    /// </summary>
    static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    /// <summary>A release zip wrapped in its release folder.</summary>
    static string Release(string folder, string version, params (string path, string text)[] files)
    {
        // For version "1.6" this gives TORRINIX-Recomp-1.6.zip, with entries such as
        // TORRINIX-Recomp-1.6/game/new.dll.
        var path = Path.Combine(folder, $"TORRINIX-Recomp-{version}.zip");
        using var z = ZipFile.Open(path, ZipArchiveMode.Create);
        foreach (var (p, text) in files)
            using (var w = new StreamWriter(z.CreateEntry($"TORRINIX-Recomp-{version}/{p}").Open())) w.Write(text);
        return path;
    }

    static ReleasesServer Server(string folder)
    {
        var s = new ReleasesServer(folder, FreePort());
        Environment.SetEnvironmentVariable("TORRINIX_RELEASES_API", s.Api);
        return s;
    }

    static string CliLog => File.ReadAllText(Path.Combine(Updater.BackupRoot, "cli-log.txt"));

    [Fact]
    public void UpdateReplacesChangedProgramFilesAndBacksThemUp()
    {
        using var sandbox = new Sandbox();
        Sandbox.Lay();
        var releases = Sandbox.Work("releases");
        var zip = Release(releases, "1.6", ("game/rumble_roses_xx.exe", "new game"), ("game/new.dll", "dll"), ("saves/x.txt", "user"));
        using var server = Server(releases);

        // --check-only reports the newer release but must leave the game exe as it was.
        Assert.Equal(0, Updater.Cli(["--update", "--check-only"]));
        Assert.Contains("Update available v1.6", CliLog);
        Assert.NotEqual("new game", File.ReadAllText(Paths.GameExe));

        // A digest of 64 zeros cannot match the zip, so the CLI must exit 1 and log the mismatch.
        Assert.Equal(1, Updater.Cli(["--update", "--zip", zip, "--tag", "v1.6", "--sha", new string('0', 64)]));
        Assert.Contains("ERROR: SHA-256 mismatch", CliLog);

        // saves/x.txt in the release must not be installed; only program files are replaced, and
        // the old exe is copied into a backup folder first.
        Assert.Equal(0, Updater.Cli(["--update"]));
        Assert.Equal("new game", File.ReadAllText(Paths.GameExe));
        Assert.Equal("dll", File.ReadAllText(Path.Combine(Paths.Game, "new.dll")));
        Assert.False(File.Exists(Path.Combine(Paths.Saves, "x.txt")));
        Assert.Equal("1.6", AppVersion.Installed);
        var backup = Directory.GetDirectories(Updater.BackupRoot).Single();
        Assert.True(File.Exists(Path.Combine(backup, "game", "rumble_roses_xx.exe")));

        // Once 1.6 is installed, a further --update only reports that it is up to date.
        Assert.Equal(0, Updater.Cli(["--update"]));
        Assert.EndsWith("Up to date" + Environment.NewLine + "OK" + Environment.NewLine, CliLog);
    }

    [Fact]
    public async Task ADownloadWhoseDigestDoesNotMatchIsDeleted()
    {
        using var sandbox = new Sandbox();
        var releases = Sandbox.Work("releases");
        var zip = Release(releases, "2.0", ("game/rumble_roses_xx.exe", "x"));
        using var server = Server(releases);
        var rel = await Updater.FetchLatest();
        // Rewriting the zip after FetchLatest read its listed digest makes the download's SHA-256
        // differ, and the downloaded file must then be removed.
        File.WriteAllText(zip, "changed after the digest was listed");
        var e = await Assert.ThrowsAsync<InvalidDataException>(() => Updater.Download(rel.Game!, null, default));
        Assert.Contains("SHA-256 mismatch", e.Message);
        Assert.False(File.Exists(Path.Combine(Paths.Root, "update-download", Path.GetFileName(zip))));
    }

    [Fact]
    public void AFailedReplaceRestoresTheOldFiles()
    {
        using var sandbox = new Sandbox();
        Sandbox.Lay();
        // Because a directory sits at b.dll, Apply must fail part way, put the old exe back and
        // leave the installed version at 1.5.
        Directory.CreateDirectory(Path.Combine(Paths.Game, "b.dll"));     // a file can't be moved over this
        var zip = Release(Sandbox.Work(), "1.7", ("game/rumble_roses_xx.exe", "new"), ("game/b.dll", "b"));
        var old = File.ReadAllBytes(Paths.GameExe);
        Assert.Contains("old files restored", Assert.Throws<IOException>(() => Updater.Apply(zip, "v1.7")).Message);
        Assert.Equal(old, File.ReadAllBytes(Paths.GameExe));
        Assert.Equal("1.5", AppVersion.Installed);
    }

    [Fact]
    public void AnOlderLauncherInTheReleaseIsKeptOut()
    {
        using var sandbox = new Sandbox();
        Sandbox.Lay();
        var zip = Path.Combine(Sandbox.Work(), "TORRINIX-Recomp-1.8.zip");
        using (var z = ZipFile.Open(zip, ZipArchiveMode.Create))
        {
            z.CreateEntryFromFile(Paths.GameExe, "TORRINIX-Recomp-1.8/game/rumble_roses_xx.exe");
            z.CreateEntryFromFile(Paths.GameExe, "TORRINIX-Recomp-1.8/" + Updater.LauncherName);   // file version 1.0
        }
        var launcher = File.ReadAllBytes(Path.Combine(Paths.Root, Updater.LauncherName));
        Assert.Contains("kept TORRINIX Launcher.exe 1.5.0.0 (release has 1.0.0.0)", Updater.Apply(zip, "v1.8").Log);
        Assert.Equal(launcher, File.ReadAllBytes(Path.Combine(Paths.Root, Updater.LauncherName)));
    }

    [Fact]
    public void UpdateWaitsForTheStartupRepair()
    {
        using var sandbox = new Sandbox();
        Sandbox.Lay();
        var releases = Sandbox.Work("releases");
        Release(releases, "1.6", ("game/rumble_roses_xx.exe", "new game"));
        using var server = Server(releases);
        var tab = new TalnoTra.Tabs.PlayTab();
        SynchronizationContext.SetSynchronizationContext(null);           // the tab's awaits go on in the pool, with no window loop here
        tab.CheckForUpdates(true).Wait();
        var silent = new TcpListener(IPAddress.Loopback, 0);              // the repair's request waits here unanswered
        silent.Start();
        Environment.SetEnvironmentVariable("TORRINIX_RELEASES_API", $"http://127.0.0.1:{((IPEndPoint)silent.LocalEndpoint).Port}/releases/latest");
        // The repair stays blocked on the silent listener. Clicking Update meanwhile must open no
        // message box, and stopping the listener afterwards lets the repair fail and finish.
        var repair = tab.RepairMissing();
        Assert.Empty(Ui.Answering(() => Ui.Click(tab.View, "Update")));
        silent.Stop();
        repair.Wait();
    }

    [Fact]
    public void RepairAddsAMissingLateFileOncePerVersion()
    {
        using var sandbox = new Sandbox();
        Sandbox.Lay();
        // The installed version equals the release, so --repair only adds missing files. After the
        // seed is deleted, a second repair for the same version must do nothing.
        File.WriteAllText(AppVersion.File, "1.6");
        var releases = Sandbox.Work("releases");
        Release(releases, "1.6", ("game/rumble_roses_xx.exe", "same"), ("game/pipelines_seed.bin", "seed"));
        using var server = Server(releases);
        var seed = Path.Combine(Paths.Game, "pipelines_seed.bin");
        Assert.Equal(0, Updater.Cli(["--repair"]));
        Assert.Equal("seed", File.ReadAllText(seed));
        File.Delete(seed);
        Assert.Equal(0, Updater.Cli(["--repair"]));
        Assert.Contains("repair: nothing to do", CliLog);
        Assert.False(File.Exists(seed));
    }
}
