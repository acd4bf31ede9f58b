/*
 * Finds and starts the game executable, located as the configured GameExecutable under the
 * installation's Game folder. IsGameRunning finds candidates by process name, then confirms them
 * by comparing each process's full executable path. StartGame launches the file through the shell
 * with the Game folder as its working directory.
 */
using System.Diagnostics;

namespace EvraVo.Launcher.Core;

public sealed class GameProcessService
{
    private readonly LauncherConfiguration configuration;
    private readonly InstallationPaths paths;

    public GameProcessService(LauncherConfiguration configuration, InstallationPaths paths)
    {
        this.configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
        this.paths = paths ?? throw new ArgumentNullException(nameof(paths));
    }

    /// <summary>
    /// A process of the same name started from another folder does not count as running.
    /// </summary>
    public bool IsGameRunning()
    {
        var processName = Path.GetFileNameWithoutExtension(configuration.GameExecutable);
        foreach (var process in Process.GetProcessesByName(processName))
        {
            // Every Process returned by the lookup is disposed, including the one matched when the
            // method returns early.
            using (process)
            {
                try
                {
                    var executablePath = process.MainModule?.FileName;
                    if (executablePath is not null && executablePath.Equals(GetGameExecutablePath(), StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }
                catch
                {
                    // If reading the main module throws, the process is still treated as running,
                    // so an unreadable match counts as a game instance.
                    return true;
                }
            }
        }

        return false;
    }

    public void StartGame()
    {
        var gamePath = GetGameExecutablePath();
        if (!File.Exists(gamePath))
        {
            throw new LauncherException(LauncherLanguage.Text(
                "L'exécutable du jeu n'est pas installé.",
                "The game executable is not installed."));
        }

        // UseShellExecute is true, so the shell starts the file; the returned Process is not kept.
        Process.Start(new ProcessStartInfo
        {
            FileName = gamePath,
            WorkingDirectory = paths.Game,
            UseShellExecute = true
        });
    }

    private string GetGameExecutablePath() => PathSafety.GetSafeChildPath(paths.Game, configuration.GameExecutable);
}
