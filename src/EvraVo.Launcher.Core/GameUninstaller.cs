/*
 * Removes the game's installed data while keeping the launcher's logs, and can optionally also
 * delete the player's character saves.
 */
namespace EvraVo.Launcher.Core;

public sealed class GameUninstaller
{
    private readonly InstallationPaths paths;
    private readonly LauncherLogger logger;

    public GameUninstaller(InstallationPaths paths, LauncherLogger logger)
    {
        this.paths = paths ?? throw new ArgumentNullException(nameof(paths));
        this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Root and Logs are left out of this list, so uninstalling never touches the log folder or
    /// other files directly under the root.
    /// </summary>
    private string[] ManagedDirectories => [paths.Game, paths.Downloads, paths.Temp];

    public bool HasManagedGameData()
    {
        // True only when at least one of these folders exists and holds an entry; folders that
        // exist but are empty count as no game data.
        return ManagedDirectories.Any(directory => Directory.Exists(directory) && Directory.EnumerateFileSystemEntries(directory).Any());
    }

    public void Uninstall(bool deleteCharacters, string characterSaveDirectory)
    {
        logger.Info("Désinstallation du jeu.");
        foreach (string directory in ManagedDirectories)
        {
            DeleteDirectoryIfPresent(directory);
        }

        if (deleteCharacters)
        {
            // This check runs after the game folders have already been deleted, so a blank save
            // path throws only once the game data is gone.
            ArgumentException.ThrowIfNullOrWhiteSpace(characterSaveDirectory);
            DeleteDirectoryIfPresent(characterSaveDirectory);
            logger.Info("Personnages supprimés.");
        }

        logger.Info("Jeu désinstallé ; le launcher et ses journaux sont conservés.");
    }

    private static void DeleteDirectoryIfPresent(string directory)
    {
        if (Directory.Exists(directory))
        {
            // A recursive delete removes the whole tree and throws if any file inside is locked or
            // access is denied.
            Directory.Delete(directory, recursive: true);
        }
    }
}
