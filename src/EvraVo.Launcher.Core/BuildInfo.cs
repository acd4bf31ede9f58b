/*
 * Describes the build-info JSON document, whose "version" field is checked against the version the
 * caller expects, with a localized error on mismatch.
 */
using System.Text.Json.Serialization;

namespace EvraVo.Launcher.Core;

public sealed class BuildInfo
{
    [JsonPropertyName("version")]
    public string Version { get; init; } = string.Empty;

    public void Validate(LauncherConfiguration configuration, string expectedVersion)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        // The comparison ignores case, so "1.0.0-RC" matches "1.0.0-rc"; a missing version stays
        // empty and fails against any non-empty expectation.
        if (!Version.Equals(expectedVersion, StringComparison.OrdinalIgnoreCase))
        {
            throw new LauncherException(LauncherLanguage.Text(
                $"La release contient la version {Version} au lieu de {expectedVersion}.",
                $"The release contains version {Version} instead of {expectedVersion}."));
        }
    }
}
