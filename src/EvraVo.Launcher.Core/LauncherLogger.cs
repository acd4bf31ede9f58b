/*
 * Appends timestamped, levelled lines to a single launcher.log file inside the given logs folder,
 * creating that folder up front.
 */
namespace EvraVo.Launcher.Core;

public sealed class LauncherLogger
{
    /// <summary>
    /// The lock serializes writes only within this instance. Two loggers on the same folder do not
    /// share it.
    /// </summary>
    private readonly object sync = new();
    private readonly string logPath;

    public LauncherLogger(string logsDirectory)
    {
        Directory.CreateDirectory(logsDirectory);
        logPath = Path.Combine(logsDirectory, "launcher.log");
    }

    public void Info(string message) => Write("INFO", message);

    public void Warning(string message) => Write("AVERTISSEMENT", message);

    public void Error(string message, Exception exception) => Write("ERREUR", $"{message}{Environment.NewLine}{exception}");

    private void Write(string level, string message)
    {
        lock (sync)
        {
            // Each call opens, appends and closes the file. The timestamp is local time with its
            // UTC offset, for example "2024-… 14:03:07.250 +02:00".
            File.AppendAllText(logPath, $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss.fff zzz} [{level}] {message}{Environment.NewLine}");
        }
    }
}
