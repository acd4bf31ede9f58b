/*
 * Describes a release manifest: its version, its artifact and a messages address resolved against
 * the configured manifest address. It also provides strict version parsing and comparison, and a
 * SHA-256 text format check.
 */
using System.Text.Json.Serialization;

namespace EvraVo.Launcher.Core;

public sealed class ReleaseManifest
{
    [JsonPropertyName("version")]
    public string Version { get; init; } = string.Empty;

    [JsonPropertyName("artifact")]
    public ReleaseArtifact Artifact { get; init; } = new();

    [JsonPropertyName("messagesUrl")]
    public string MessagesUrl { get; init; } = string.Empty;

    public static bool IsValidSha256(string? value)
    {
        // Exactly 64 ASCII hex digits of either case. Anything shorter or longer, or with a prefix
        // or spaces, fails.
        return value is { Length: 64 } && value.All(char.IsAsciiHexDigit);
    }

    public Uri GetMessagesUri(LauncherConfiguration configuration)
    {
        // MessagesUrl is resolved against the manifest address. With a manifest at
        // ".../stable/manifest.json", "messages.json" becomes ".../stable/messages.json", while an
        // absolute value is used as given.
        if (string.IsNullOrWhiteSpace(MessagesUrl) || !Uri.TryCreate(configuration.GetManifestUri(), MessagesUrl, out Uri? uri))
        {
            throw new LauncherException(LauncherLanguage.Text(
                "Le lien des messages du launcher est invalide.",
                "The launcher messages URL is invalid."));
        }

        return uri;
    }

    /// <summary>
    /// Compares numerically, so "1.10.0" is newer than "1.9.0". An omitted component counts as
    /// lower, so "1.2.0" is newer than "1.2". Either string being invalid throws.
    /// </summary>
    public bool IsNewerThan(string version) => ParseVersion(Version) > ParseVersion(version);

    internal void Validate(LauncherConfiguration configuration)
    {
        // Called only to throw on an unparseable version. The parsed value is discarded.
        ParseVersion(Version);
        Artifact.Validate(configuration);
    }

    private static System.Version ParseVersion(string version)
    {
        // The extra test rejects any version containing whitespace, such as " 1.2.0", whatever
        // TryParse alone would accept.
        if (!System.Version.TryParse(version, out System.Version? parsed) || version.Any(char.IsWhiteSpace))
        {
            throw new LauncherException(LauncherLanguage.Text(
                $"La version « {version} » est invalide.",
                $"The version “{version}” is invalid."));
        }

        return parsed;
    }
}
