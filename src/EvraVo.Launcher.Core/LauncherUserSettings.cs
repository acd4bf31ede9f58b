/*
 * Persists per-user launcher choices (language, install folder, accepted terms) as indented JSON
 * under local application data. IsCompleteFor decides whether the saved choices are still enough
 * for the current configuration. Saving goes through a temporary file so that the settings file is
 * replaced in one move.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace EvraVo.Launcher.Core;

public sealed class LauncherUserSettings
{
    /// <summary>
    /// Shared options, so loading and saving use the same settings.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    [JsonPropertyName("schemaVersion")]
    public int SchemaVersion { get; init; }

    [JsonPropertyName("language")]
    public string Language { get; init; } = string.Empty;

    [JsonPropertyName("installRoot")]
    public string InstallRoot { get; init; } = string.Empty;

    [JsonPropertyName("acceptedTermsVersion")]
    public string AcceptedTermsVersion { get; init; } = string.Empty;

    [JsonPropertyName("acceptedTermsAtUtc")]
    public DateTimeOffset? AcceptedTermsAtUtc { get; init; }

    public static string GetDefaultPath()
    {
        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "EvraVo",
            "launcher-settings.json");
    }

    /// <summary>
    /// Returns null when the file is missing, and also when it contains the JSON literal null.
    /// </summary>
    public static LauncherUserSettings? LoadIfPresent(string path)
    {
        if (!File.Exists(path))
        {
            return null;
        }

        try
        {
            return JsonSerializer.Deserialize<LauncherUserSettings>(File.ReadAllText(path), JsonOptions);
        }
        catch (Exception exception) when (exception is JsonException or IOException or UnauthorizedAccessException)
        {
            throw new LauncherException(LauncherLanguage.Text(
                "Les paramètres du launcher sont illisibles.",
                "The launcher settings cannot be read."), exception);
        }
    }

    /// <summary>
    /// Trims the input, requires a fully qualified path and canonicalizes it. For example, "
    /// C:\Games\EvraVo\  " becomes "C:\Games\EvraVo". A drive root such as "C:\" keeps its
    /// separator.
    /// </summary>
    public static string NormalizeInstallRoot(string? text)
    {
        string trimmed = text?.Trim() ?? string.Empty;
        if (trimmed.Length == 0)
        {
            // Blank input throws ArgumentException rather than LauncherException. IsCompleteFor
            // catches both.
            throw new ArgumentException(LauncherLanguage.Text(
                "Le dossier d'installation est vide.",
                "The installation folder is empty."), nameof(text));
        }

        if (!Path.IsPathFullyQualified(trimmed))
        {
            throw new LauncherException(LauncherLanguage.Text(
                "Le dossier d'installation doit être un chemin complet.",
                "The installation folder must be a full path."));
        }

        return Path.TrimEndingDirectorySeparator(Path.GetFullPath(trimmed));
    }

    public void Save(string path)
    {
        string directory = Path.GetDirectoryName(Path.GetFullPath(path))!;
        Directory.CreateDirectory(directory);
        // Writing to "<path>.tmp" and then moving it over the target means a failed write leaves
        // the previous settings file intact.
        string temporaryPath = path + ".tmp";
        File.WriteAllText(temporaryPath, JsonSerializer.Serialize(this, JsonOptions));
        File.Move(temporaryPath, path, overwrite: true);
    }

    public bool IsCompleteFor(LauncherConfiguration configuration)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        // SchemaVersion is 0 when the field is missing, so settings without it are treated as
        // incomplete. The terms version must match exactly, including case.
        if (SchemaVersion != 1
            || !LauncherLanguage.IsSupported(Language)
            || !AcceptedTermsVersion.Equals(configuration.TermsVersion, StringComparison.Ordinal))
        {
            return false;
        }

        try
        {
            // Called only to see whether it throws. The caught types cover a blank root, a
            // relative root and paths that GetFullPath rejects.
            GetNormalizedInstallRoot();
            return true;
        }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException or LauncherException)
        {
            return false;
        }
    }

    public string GetNormalizedInstallRoot() => NormalizeInstallRoot(InstallRoot);
}
