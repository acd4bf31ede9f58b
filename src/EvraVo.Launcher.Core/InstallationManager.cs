/*
 * Installs a downloaded game package in two steps: it extracts the package into a staging folder,
 * then swaps that folder in for the game folder. The old game folder is kept aside under the temp
 * folder until the swap has succeeded. RecoverInterruptedInstallation reads any leftover folders
 * to finish or undo a swap that stopped midway, and InstallAsync runs it before each install.
 * GetInstalledBuildInfo reads the version file of whatever game folder is in place.
 */
using System.Text.Json;

namespace EvraVo.Launcher.Core;

public sealed class InstallationManager
{
    private readonly LauncherConfiguration configuration;
    private readonly InstallationPaths paths;
    private readonly ArchiveInstaller archiveInstaller;
    private readonly LauncherLogger logger;
    /// <summary>
    /// Case-insensitive matching lets build-info.json use either "version" or "Version" as its key;
    /// the tests write both.
    /// </summary>
    private readonly JsonSerializerOptions jsonOptions = new() { PropertyNameCaseInsensitive = true };

    public InstallationManager(
        LauncherConfiguration configuration,
        InstallationPaths paths,
        ArchiveInstaller archiveInstaller,
        LauncherLogger logger)
    {
        this.configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
        this.paths = paths ?? throw new ArgumentNullException(nameof(paths));
        this.archiveInstaller = archiveInstaller ?? throw new ArgumentNullException(nameof(archiveInstaller));
        this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    private string StagingPath => Path.Combine(paths.Temp, "install");

    private string PreviousGamePath => Path.Combine(paths.Temp, "previous-game");

    /// <summary>
    /// If the old game is still parked and a game folder exists, the swap had finished and only
    /// cleanup was lost, so the old copy is dropped. If no game folder exists, the stop came
    /// between the two moves, so the old copy goes back. The staging folder is discarded in every
    /// case, even when it holds a full extraction.
    /// </summary>
    public void RecoverInterruptedInstallation()
    {
        if (Directory.Exists(PreviousGamePath))
        {
            if (Directory.Exists(paths.Game))
            {
                logger.Info("Installation interrompue après la mise en place du jeu : suppression de l'ancienne version.");
                Directory.Delete(PreviousGamePath, recursive: true);
            }
            else
            {
                logger.Warning("Installation interrompue : restauration de la version précédente du jeu.");
                Directory.Move(PreviousGamePath, paths.Game);
            }
        }

        if (Directory.Exists(StagingPath))
        {
            logger.Info("Suppression des fichiers d'une installation interrompue.");
            Directory.Delete(StagingPath, recursive: true);
        }
    }

    /// <summary>
    /// Returns null when the game folder has no build-info.json or when its JSON can't be parsed;
    /// read errors other than JsonException propagate.
    /// </summary>
    public BuildInfo? GetInstalledBuildInfo()
    {
        string buildInfoPath = Path.Combine(paths.Game, "build-info.json");
        if (!File.Exists(buildInfoPath))
        {
            return null;
        }

        try
        {
            return JsonSerializer.Deserialize<BuildInfo>(File.ReadAllText(buildInfoPath), jsonOptions);
        }
        catch (JsonException exception)
        {
            logger.Warning($"build-info.json du jeu installé illisible : {exception.Message}");
            return null;
        }
    }

    public async Task InstallAsync(
        string packagePath,
        ReleaseManifest manifest,
        IProgress<ExtractionProgress>? progress,
        CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(packagePath);
        ArgumentNullException.ThrowIfNull(manifest);
        paths.EnsureWorkingDirectories();
        RecoverInterruptedInstallation();
        logger.Info($"Installation de la version {manifest.Version}.");
        // Captured before extraction so the later steps know whether there is a game folder to
        // move aside and possibly restore.
        bool hadPreviousGame = Directory.Exists(paths.Game);
        try
        {
            await archiveInstaller.ExtractAndValidateAsync(packagePath, StagingPath, manifest, configuration, progress, cancellationToken)
                .ConfigureAwait(false);
            // Moving the old folder away frees the game path so the staged folder can take its
            // name.
            if (hadPreviousGame)
            {
                Directory.Move(paths.Game, PreviousGamePath);
            }

            try
            {
                Directory.Move(StagingPath, paths.Game);
            }
            catch when (hadPreviousGame)
            {
                Directory.Move(PreviousGamePath, paths.Game);
                throw;
            }
        }
        catch
        {
            // Any failure, cancellation included, ends here: the partial staging folder is removed
            // and the exception rethrown. The game folder is either untouched or was moved back
            // just above.
            logger.Warning($"Installation de la version {manifest.Version} annulée ; la version précédente est conservée.");
            if (Directory.Exists(StagingPath))
            {
                Directory.Delete(StagingPath, recursive: true);
            }

            throw;
        }

        logger.Info($"Version {manifest.Version} installée.");
        // The game is installed at this point, so failing to delete the package or the old copy is
        // only logged. A leftover previous-game folder is deleted by the next
        // RecoverInterruptedInstallation, because the game folder then exists.
        try
        {
            File.Delete(packagePath);
            if (hadPreviousGame)
            {
                Directory.Delete(PreviousGamePath, recursive: true);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            logger.Warning($"Nettoyage après l'installation incomplet : {exception.Message}");
        }
    }
}
