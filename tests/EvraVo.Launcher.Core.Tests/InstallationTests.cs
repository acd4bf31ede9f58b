/*
 * Drives full installs through an update host started for each test and a fresh install root. The
 * tests cover a first install followed by an update, updates that must fail without harming the
 * installed version, recovery from hand-made interrupted states, and starting the installed game.
 */
using System.Text;

namespace EvraVo.Launcher.Core.Tests;

public sealed class InstallationTests
{
    [Fact]
    public async Task GameIsInstalledThenUpdatedFromTheHost()
    {
        await using UpdateHost host = await UpdateHost.StartAsync();
        InstallationPaths paths = host.NewInstallRoot();
        host.PublishGame("1.0.0");
        await host.InstallLatestAsync(paths);
        Assert.Equal("1.0.0", host.Manager(paths).GetInstalledBuildInfo()?.Version);

        Dictionary<string, byte[]> files = UpdateHost.GameFiles("1.1.0");
        // The capitalized key checks that build-info.json is read case-insensitively.
        files["build-info.json"] = Encoding.UTF8.GetBytes("""{ "Version": "1.1.0" }""");
        host.PublishGame("1.1.0", files);
        await host.InstallLatestAsync(paths);

        Assert.Equal("1.1.0", host.Manager(paths).GetInstalledBuildInfo()?.Version);
        // Only the new data file remains, which shows the game folder is replaced as a whole
        // rather than merged with the old files.
        Assert.Equal(["data-1.1.0.bin"], Directory.GetFiles(Path.Combine(paths.Game, "EvraVo_Data")).Select(Path.GetFileName));
        // Empty temp and downloads folders mean the staging folder, the old game copy and the
        // package were all removed.
        Assert.Empty(Directory.EnumerateFileSystemEntries(paths.Temp));
        Assert.Empty(Directory.EnumerateFileSystemEntries(paths.Downloads));
        Assert.Contains("Version 1.1.0 installée.", File.ReadAllText(Path.Combine(paths.Logs, "launcher.log")));
    }

    /// <summary>
    /// The cases drop the data file, drop build-info.json, give build-info.json a version other
    /// than the package's, or add an entry whose path climbs out of the game folder. Each must fail
    /// with a LauncherException.
    /// </summary>
    [Theory]
    [InlineData("EvraVo_Data/data-2.0.0.bin", null)]
    [InlineData("build-info.json", null)]
    [InlineData("build-info.json", """{ "version": "1.9.0" }""")]
    [InlineData("../escape.txt", "")]
    public async Task FailedInstallLeavesThePreviousVersionInstalled(string changedFile, string? content)
    {
        await using UpdateHost host = await UpdateHost.StartAsync();
        InstallationPaths paths = host.NewInstallRoot();
        host.PublishGame("1.0.0");
        await host.InstallLatestAsync(paths);
        Dictionary<string, byte[]> files = UpdateHost.GameFiles("2.0.0");
        files.Remove(changedFile);
        if (content is not null)
        {
            files[changedFile] = Encoding.UTF8.GetBytes(content);
        }

        host.PublishGame("2.0.0", files);

        await Assert.ThrowsAsync<LauncherException>(() => host.InstallLatestAsync(paths));
        Assert.Equal("1.0.0", host.Manager(paths).GetInstalledBuildInfo()?.Version);
        Assert.Empty(Directory.EnumerateFileSystemEntries(paths.Temp));
        // The climbing entry must not have been written above the install root.
        Assert.False(File.Exists(Path.Combine(paths.Root, "escape.txt")));
    }

    [Theory]
    [InlineData(false, "1.0.0")]
    [InlineData(true, "2.0.0")]
    public async Task InterruptedInstallIsRecovered(bool newGameInPlace, string expectedVersion)
    {
        await using UpdateHost host = await UpdateHost.StartAsync();
        InstallationPaths paths = host.NewInstallRoot();
        host.PublishGame("1.0.0");
        await host.InstallLatestAsync(paths);
        // Recreates by hand the folders an install leaves when it stops after moving the old game
        // aside, including a partly filled staging folder.
        Directory.Move(paths.Game, Path.Combine(paths.Temp, "previous-game"));
        Directory.CreateDirectory(Path.Combine(paths.Temp, "install", "EvraVo_Data"));
        // With no game folder the old copy must come back (1.0.0). With a new game folder in place
        // the swap counts as done and the new version (2.0.0) stays.
        if (newGameInPlace)
        {
            Directory.CreateDirectory(paths.Game);
            File.WriteAllText(Path.Combine(paths.Game, "build-info.json"), """{ "version": "2.0.0" }""");
        }

        host.Manager(paths).RecoverInterruptedInstallation();

        Assert.Equal(expectedVersion, host.Manager(paths).GetInstalledBuildInfo()?.Version);
        Assert.Empty(Directory.EnumerateFileSystemEntries(paths.Temp));
    }

    [Fact]
    public async Task InstalledGameIsStarted()
    {
        await using UpdateHost host = await UpdateHost.StartAsync();
        InstallationPaths paths = host.NewInstallRoot();
        GameProcessService game = new(host.Configuration, paths);
        // Before any install there is no game to start, so StartGame throws.
        Assert.Throws<LauncherException>(game.StartGame);
        host.PublishGame("1.0.0");
        await host.InstallLatestAsync(paths);
        // Off Windows the file needs execute permission before it can be started.
        if (!OperatingSystem.IsWindows())
        {
            File.SetUnixFileMode(Path.Combine(paths.Game, "EvraVo.exe"), UnixFileMode.UserRead | UnixFileMode.UserExecute);
        }

        game.StartGame();

        string marker = Path.Combine(paths.Game, "started");
        // Polls up to 100 times at 50 ms, about five seconds, for the marker file the started game
        // writes.
        for (int attempt = 0; attempt < 100 && !File.Exists(marker); attempt++)
        {
            await Task.Delay(50);
        }

        Assert.True(File.Exists(marker));
    }
}
