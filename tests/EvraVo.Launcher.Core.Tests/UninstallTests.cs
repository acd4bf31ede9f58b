/*
 * Checks that uninstalling removes the game, downloads and temp folders while keeping the log, and
 * deletes the characters folder only when asked. Empty working folders do not count as game data.
 */
namespace EvraVo.Launcher.Core.Tests;

public sealed class UninstallTests
{
    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task UninstallRemovesTheGameAndKeepsCharactersUnlessAsked(bool deleteCharacters)
    {
        await using UpdateHost host = await UpdateHost.StartAsync();
        InstallationPaths paths = host.NewInstallRoot();
        host.PublishGame("1.0.0");
        await host.InstallLatestAsync(paths);
        // An older package left in downloads must also go.
        File.WriteAllText(Path.Combine(paths.Downloads, "EvraVo-0.9.0.zip"), "old");
        // The characters folder lies outside the install root under a unique name, so whether it
        // survives depends on the deleteCharacters flag, not on the install folders being removed.
        string characters = Directory.CreateDirectory(Path.Combine(paths.Root, "..", "Characters-" + Guid.NewGuid().ToString("N"))).FullName;
        File.WriteAllText(Path.Combine(characters, "hero.json"), "{}");
        GameUninstaller uninstaller = new(paths, new LauncherLogger(paths.Logs));
        Assert.True(uninstaller.HasManagedGameData());

        uninstaller.Uninstall(deleteCharacters, characters);

        Assert.False(uninstaller.HasManagedGameData());
        Assert.False(Directory.Exists(paths.Game) || Directory.Exists(paths.Downloads) || Directory.Exists(paths.Temp));
        Assert.True(File.Exists(Path.Combine(paths.Logs, "launcher.log")));
        Assert.Equal(!deleteCharacters, File.Exists(Path.Combine(characters, "hero.json")));
    }

    [Fact]
    public void EmptyWorkingFoldersAreNoGameData()
    {
        InstallationPaths paths = new(Directory.CreateTempSubdirectory("evravo-").FullName);
        paths.EnsureWorkingDirectories();
        // Even an empty game folder beside the working folders is not game data.
        Directory.CreateDirectory(paths.Game);

        Assert.False(new GameUninstaller(paths, new LauncherLogger(paths.Logs)).HasManagedGameData());
        Directory.Delete(paths.Root, recursive: true);
    }
}
