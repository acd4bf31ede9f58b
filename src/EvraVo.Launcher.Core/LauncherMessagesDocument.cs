/*
 * Models the remote launcher-messages JSON and turns it into the messages currently in force, in
 * one language. Each message has optional start and end instants; GetActiveMessages keeps those
 * whose window contains the given time and resolves the title and body text for the requested
 * language.
 */
using System.Text.Json.Serialization;

namespace EvraVo.Launcher.Core;

public sealed record LocalizedLauncherMessage(string Severity, string Title, string Body);

public sealed class LauncherMessagesDocument
{
    [JsonPropertyName("messages")]
    public IReadOnlyList<LauncherMessage> Messages { get; init; } = [];

    /// <summary>
    /// The start is inclusive and the end exclusive: with a start at 10:00 and an end at 12:00, a
    /// check at 12:00 drops the message. A missing bound leaves that side open. DateTimeOffset
    /// comparisons use the UTC instant, so differing offsets compare correctly.
    /// </summary>
    public IReadOnlyList<LocalizedLauncherMessage> GetActiveMessages(string language, DateTimeOffset now)
    {
        return Messages
            .Where(message => (message.StartsAtUtc is null || message.StartsAtUtc <= now)
                && (message.EndsAtUtc is null || now < message.EndsAtUtc))
            .Select(message => new LocalizedLauncherMessage(
                message.Severity,
                message.Title.Get(language),
                message.Body.Get(language)))
            .ToList();
    }
}

public sealed class LauncherMessage
{
    [JsonPropertyName("severity")]
    public string Severity { get; init; } = "info";

    [JsonPropertyName("title")]
    public LauncherMessageText Title { get; init; } = new();

    [JsonPropertyName("body")]
    public LauncherMessageText Body { get; init; } = new();

    [JsonPropertyName("startsAtUtc")]
    public DateTimeOffset? StartsAtUtc { get; init; }

    [JsonPropertyName("endsAtUtc")]
    public DateTimeOffset? EndsAtUtc { get; init; }
}

public sealed class LauncherMessageText
{
    [JsonPropertyName("fr")]
    public string French { get; init; } = string.Empty;

    [JsonPropertyName("en")]
    public string English { get; init; } = string.Empty;

    /// <summary>
    /// Only a language that normalizes to "en" gets English. Anything else, such as "de" or an
    /// empty string, falls back to French.
    /// </summary>
    public string Get(string language) => LauncherLanguage.Normalize(language) == "en" ? English : French;
}
