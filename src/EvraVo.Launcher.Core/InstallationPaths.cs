/*
 * Derives the launcher's fixed folder layout from one install root and creates the working folders
 * on demand.
 */
namespace EvraVo.Launcher.Core;

public sealed class InstallationPaths
{
    public InstallationPaths(string root)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(root);
        // A relative root is resolved against the process's current directory, so the Game,
        // Downloads, Logs and Temp paths below are always absolute.
        Root = Path.GetFullPath(root);
        Game = Path.Combine(Root, "Game");
        Downloads = Path.Combine(Root, "Downloads");
        Logs = Path.Combine(Root, "Logs");
        Temp = Path.Combine(Root, "Temp");
    }

    public string Root { get; }

    public string Game { get; }

    public string Downloads { get; }

    public string Logs { get; }

    public string Temp { get; }

    /// <summary>
    /// Game is not created here. CreateDirectory does nothing for folders that already exist, so
    /// repeated calls are harmless.
    /// </summary>
    public void EnsureWorkingDirectories()
    {
        Directory.CreateDirectory(Downloads);
        Directory.CreateDirectory(Logs);
        Directory.CreateDirectory(Temp);
    }
}
