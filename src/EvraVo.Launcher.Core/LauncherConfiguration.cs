/*
 * Loads and checks the launcher's JSON configuration, then hands out the derived addresses and
 * paths. Load deserializes the stream, rejects incomplete data and runs every relative path
 * through PathSafety. It then calls each URI getter once so that a bad address fails at load time
 * instead of on first use. Every URI getter goes through GetRemoteUri, which allows only absolute
 * https addresses, or http on loopback.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace EvraVo.Launcher.Core;

public sealed class LauncherConfiguration
{
    [JsonPropertyName("installRoot")]
    public string InstallRoot { get; init; } = string.Empty;

    [JsonPropertyName("manifestUrl")]
    public string ManifestUrl { get; init; } = string.Empty;

    [JsonPropertyName("launcherUpdateManifestUrl")]
    public string LauncherUpdateManifestUrl { get; init; } = string.Empty;

    [JsonPropertyName("termsVersion")]
    public string TermsVersion { get; init; } = string.Empty;

    [JsonPropertyName("termsUrl")]
    public string TermsUrl { get; init; } = string.Empty;

    [JsonPropertyName("changelogUrl")]
    public string ChangelogUrl { get; init; } = string.Empty;

    [JsonPropertyName("gameExecutable")]
    public string GameExecutable { get; init; } = string.Empty;

    [JsonPropertyName("launcherExecutable")]
    public string LauncherExecutable { get; init; } = string.Empty;

    [JsonPropertyName("expectedPaths")]
    public IReadOnlyList<string> ExpectedPaths { get; init; } = [];

    [JsonPropertyName("characterSaveDirectory")]
    public string CharacterSaveDirectory { get; init; } = string.Empty;

    /// <summary>
    /// sourceName is used only inside error messages. It identifies where the stream came from.
    /// </summary>
    public static LauncherConfiguration Load(Stream stream, string sourceName)
    {
        ArgumentNullException.ThrowIfNull(stream);
        LauncherConfiguration? configuration;
        try
        {
            // Uses default serializer options, so only the exact property names from the
            // attributes are bound.
            configuration = JsonSerializer.Deserialize<LauncherConfiguration>(stream);
        }
        catch (JsonException exception)
        {
            throw new LauncherException(LauncherLanguage.Text(
                $"La configuration {sourceName} n'est pas un JSON valide.",
                $"The configuration {sourceName} is not valid JSON."), exception);
        }

        // A literal JSON null deserializes to null and is reported as incomplete, the same as a
        // blank install root or terms version or an empty expected-path list.
        if (configuration is null
            || string.IsNullOrWhiteSpace(configuration.InstallRoot)
            || string.IsNullOrWhiteSpace(configuration.TermsVersion)
            || configuration.ExpectedPaths.Count == 0)
        {
            throw new LauncherException(LauncherLanguage.Text(
                $"La configuration {sourceName} est incomplète.",
                $"The configuration {sourceName} is incomplete."));
        }

        // Each call throws LauncherException for an empty, rooted or traversing value. An unset
        // executable name therefore also rejects the configuration.
        PathSafety.ValidateRelativePath(configuration.GameExecutable, LauncherLanguage.Text("exécutable du jeu", "game executable"));
        PathSafety.ValidateRelativePath(configuration.LauncherExecutable, LauncherLanguage.Text("exécutable du launcher", "launcher executable"));
        foreach (string expectedPath in configuration.ExpectedPaths)
        {
            PathSafety.ValidateRelativePath(expectedPath, LauncherLanguage.Text("chemin attendu", "expected path"));
        }

        // These results are discarded. The calls exist only for their exceptions, so an unsafe or
        // malformed address makes Load fail.
        configuration.GetManifestUri();
        configuration.GetLauncherUpdateManifestUri();
        // "fr" is substituted into the {language} placeholder only to test that the template forms
        // a valid address. Callers pass the real language later.
        configuration.GetTermsUri("fr");
        configuration.GetChangelogUri("fr");
        return configuration;
    }

    public bool IsAllowedRemoteUri(Uri uri)
    {
        // Accepts https anywhere and plain http only when the host is loopback. A relative URI
        // fails the first test.
        return uri.IsAbsoluteUri
            && (uri.Scheme == Uri.UriSchemeHttps || (uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback));
    }

    /// <summary>
    /// Environment-variable tokens are expanded here. Unknown tokens are left as typed.
    /// </summary>
    public string GetExpandedInstallRoot() => Environment.ExpandEnvironmentVariables(InstallRoot);

    public Uri GetManifestUri() => GetRemoteUri(ManifestUrl);

    public Uri GetLauncherUpdateManifestUri() => GetRemoteUri(LauncherUpdateManifestUrl);

    public Uri GetTermsUri(string language) => GetRemoteUri(TermsUrl.Replace("{language}", LauncherLanguage.Normalize(language)));

    public Uri GetChangelogUri(string language) => GetRemoteUri(ChangelogUrl.Replace("{language}", LauncherLanguage.Normalize(language)));

    public string GetCharacterSaveDirectory()
    {
        // An unset variable stays as literal text, so "%UNSET%\Saves" is not fully qualified and
        // is rejected below.
        string directory = Environment.ExpandEnvironmentVariables(CharacterSaveDirectory);
        if (!Path.IsPathFullyQualified(directory))
        {
            throw new LauncherException(LauncherLanguage.Text(
                "Le dossier des personnages de la configuration est invalide.",
                "The configured character folder is invalid."));
        }

        return Path.GetFullPath(directory);
    }

    /// <summary>
    /// Shared by all four address getters. An empty or relative string fails TryCreate and produces
    /// the same "invalid or insecure" error as a disallowed scheme.
    /// </summary>
    private Uri GetRemoteUri(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out Uri? uri) || !IsAllowedRemoteUri(uri))
        {
            throw new LauncherException(LauncherLanguage.Text(
                $"L'adresse configurée est invalide ou non sécurisée : {url}",
                $"The configured address is invalid or insecure: {url}"));
        }

        return uri;
    }
}
