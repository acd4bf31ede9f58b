/*
 * Immutable record that bundles an optional token, a process id, a directory and a failure flag.
 */
namespace EvraVo.Launcher;

internal sealed record LauncherUpdateStartupContext(
    string? ConfirmationToken,
    int HelperProcessId,
    string UpdateDirectory,
    bool Failed)
{
    /// <summary>
    /// A shared default with no token, process id zero, and not failed.
    /// </summary>
    public static LauncherUpdateStartupContext None { get; } =
        new(null, 0, string.Empty, false);
}
