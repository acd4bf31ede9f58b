/*
 * Describes one release ZIP read from a JSON manifest and checks it before use. Validate rejects a
 * bad filename, a download URL that fails the configuration's remote-URI rule, out-of-range sizes
 * or file counts, and a malformed SHA-256, each by throwing a LauncherException with French and
 * English text. GetDownloadUri is reused by Validate and returns the parsed absolute URI.
 */
using System.Text.Json.Serialization;

namespace EvraVo.Launcher.Core;

public sealed class ReleaseArtifact
{
    /// <summary>
    /// 100 GiB (100 × 1024³ bytes), the upper bound for both the compressed and the uncompressed
    /// size.
    /// </summary>
    private const long MaximumPackageSize = 100L * 1024 * 1024 * 1024;
    private const int MaximumFileCount = 500_000;

    [JsonPropertyName("fileName")]
    public string FileName { get; init; } = string.Empty;

    [JsonPropertyName("url")]
    public string Url { get; init; } = string.Empty;

    [JsonPropertyName("sha256")]
    public string Sha256 { get; init; } = string.Empty;

    [JsonPropertyName("compressedSize")]
    public long CompressedSize { get; init; }

    [JsonPropertyName("uncompressedSize")]
    public long UncompressedSize { get; init; }

    [JsonPropertyName("fileCount")]
    public int FileCount { get; init; }

    public Uri GetDownloadUri(LauncherConfiguration configuration)
    {
        if (!Uri.TryCreate(Url, UriKind.Absolute, out Uri? uri) || !configuration.IsAllowedRemoteUri(uri))
        {
            throw new LauncherException(LauncherLanguage.Text(
                "Le lien de téléchargement du ZIP est invalide ou non sécurisé.",
                "The ZIP download URL is invalid or insecure."));
        }

        return uri;
    }

    internal void Validate(LauncherConfiguration configuration)
    {
        PathSafety.ValidateRelativePath(FileName, LauncherLanguage.Text("nom du ZIP", "ZIP filename"));

        // Beyond the relative-path check, the name must be a bare file ending in .zip in any case,
        // so "a/b.zip" fails here.
        if (FileName.Contains('/') || FileName.Contains('\\') || !FileName.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
        {
            throw new LauncherException(LauncherLanguage.Text(
                "Le nom du fichier de release est invalide.",
                "The release filename is invalid."));
        }

        // Called only for its throw; the returned URI is discarded.
        GetDownloadUri(configuration);
        // Zero counts as invalid, so a manifest that omits these fields fails here.
        if (CompressedSize <= 0
            || UncompressedSize <= 0
            || CompressedSize > MaximumPackageSize
            || UncompressedSize > MaximumPackageSize
            || FileCount <= 0
            || FileCount > MaximumFileCount)
        {
            throw new LauncherException(LauncherLanguage.Text(
                "Les tailles ou le nombre de fichiers du manifeste sont invalides.",
                "The manifest sizes or file count are invalid."));
        }

        if (!ReleaseManifest.IsValidSha256(Sha256))
        {
            throw new LauncherException(LauncherLanguage.Text(
                "Le SHA-256 du manifeste est invalide.",
                "The manifest SHA-256 is invalid."));
        }
    }
}
