/*
 * Localized exception type that the launcher code throws for configuration, path, version and
 * settings errors, with an optional wrapped cause.
 */
namespace EvraVo.Launcher.Core;

public sealed class LauncherException : Exception
{
    public LauncherException(string message)
        : base(message)
    {
    }

    public LauncherException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}
