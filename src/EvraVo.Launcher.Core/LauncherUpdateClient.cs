/*
 * Downloads a launcher update package, unpacks it into a folder named after its version and checks
 * that the expected executable is inside. The package download and manifest fetch are delegated to
 * the owned UpdateClient. The result carries the version, the executable's full path and its
 * SHA-256 hash for the caller to use.
 */
using System.IO.Compression;

namespace EvraVo.Launcher.Core;

public sealed record PreparedLauncherUpdate(string Version, string ExecutablePath, string Sha256);

public sealed class LauncherUpdateClient : IDisposable
{
    /// <summary>
    /// Owned by this instance and released by Dispose.
    /// </summary>
    private readonly UpdateClient updateClient = new();

    public Task<ReleaseManifest> GetLatestManifestAsync(Uri manifestUri, LauncherConfiguration configuration, CancellationToken cancellationToken)
        => updateClient.GetLatestManifestAsync(manifestUri, configuration, cancellationToken);

    public async Task<PreparedLauncherUpdate> DownloadAndPrepareAsync(
        ReleaseManifest manifest,
        LauncherConfiguration configuration,
        string updateRoot,
        IProgress<DownloadProgress>? progress,
        CancellationToken cancellationToken)
    {
        // updateRoot is used as an installation root, so the download lands in the Downloads
        // subfolder that InstallationPaths derives from it.
        InstallationPaths paths = new(updateRoot);
        string packagePath = await updateClient.DownloadPackageAsync(manifest, configuration, paths, progress, cancellationToken)
            .ConfigureAwait(false);
        // The version string becomes a folder name, and PathSafety rejects values with separators,
        // ":" or "..". For example, "1.4.0" maps to "<updateRoot>\1.4.0".
        string versionDirectory = PathSafety.GetSafeChildPath(paths.Root, manifest.Version);
        if (Directory.Exists(versionDirectory))
        {
            // Any earlier extraction of the same version is removed first, because
            // ZipFile.ExtractToDirectory throws when a target file already exists.
            Directory.Delete(versionDirectory, recursive: true);
        }

        ZipFile.ExtractToDirectory(packagePath, versionDirectory);
        // The archive is deleted only after a successful extraction. If extraction fails, the
        // exception leaves it in place.
        File.Delete(packagePath);
        // The executable path must stay inside the extracted version folder. A path that escapes
        // throws instead of pointing elsewhere.
        string executablePath = PathSafety.GetSafeChildPath(versionDirectory, configuration.LauncherExecutable);
        if (!File.Exists(executablePath))
        {
            throw new LauncherException(LauncherLanguage.Text(
                $"La mise à jour du launcher ne contient pas '{configuration.LauncherExecutable}'.",
                $"The launcher update does not contain '{configuration.LauncherExecutable}'."));
        }

        // The hash is computed from the extracted file, not from the downloaded archive.
        string sha256 = await UpdateClient.ComputeSha256Async(executablePath, cancellationToken).ConfigureAwait(false);
        return new PreparedLauncherUpdate(manifest.Version, executablePath, sha256);
    }

    public void Dispose() => updateClient.Dispose();
}
