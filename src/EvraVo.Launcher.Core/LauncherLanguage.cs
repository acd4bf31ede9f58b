/*
 * Holds the process-wide UI language and picks between French and English text. French is the
 * default and the fallback.
 */
namespace EvraVo.Launcher.Core;

public static class LauncherLanguage
{
    /// <summary>
    /// Volatile so that a language set on one thread is seen by the Text calls on other threads.
    /// </summary>
    private static volatile string current = "fr";

    /// <summary>
    /// Any value other than "en" yields French.
    /// </summary>
    public static string Text(string french, string english) => current == "en" ? english : french;

    public static bool IsSupported(string? language) => Normalize(language) is "fr" or "en";

    /// <summary>
    /// Trims and lowercases, so " EN " becomes "en"; null becomes an empty string, which is not
    /// supported.
    /// </summary>
    public static string Normalize(string? language) => language?.Trim().ToLowerInvariant() ?? string.Empty;

    public static void SetCurrent(string language)
    {
        if (!IsSupported(language))
        {
            // This message is built in the language that is still active, because the change has
            // not happened yet.
            throw new LauncherException(Text(
                $"Langue non prise en charge : {language}",
                $"Unsupported language: {language}"));
        }

        current = Normalize(language);
    }
}
