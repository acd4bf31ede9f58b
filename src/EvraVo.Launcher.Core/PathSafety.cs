/*
 * Validates configuration-supplied relative paths and confines resolved paths to a chosen folder.
 * ValidateRelativePath is the syntactic check and GetSafeChildPath adds a resolved-prefix check on
 * top of it. EnsureDirectChild checks that a file sits directly in a folder.
 */
namespace EvraVo.Launcher.Core;

public static class PathSafety
{
    private static readonly char[] Separators = ['/', '\\'];

    public static void ValidateRelativePath(string? path, string what)
    {
        // Rejects blank, rooted, colon-containing and invalid-character paths, plus any empty, "."
        // or ".." segment. "bin/game.exe" passes, while "bin//game.exe", "./game.exe" and
        // "bin/../game.exe" throw.
        if (string.IsNullOrWhiteSpace(path)
            || Path.IsPathRooted(path)
            || path.Contains(':')
            || path.IndexOfAny(Path.GetInvalidPathChars()) >= 0
            || path.Split(Separators).Any(segment => segment is "" or "." or ".."))
        {
            throw new LauncherException(LauncherLanguage.Text(
                $"Chemin invalide ({what}) : {path}",
                $"Invalid path ({what}): {path}"));
        }
    }

    public static string GetSafeChildPath(string root, string relativePath)
    {
        ValidateRelativePath(relativePath, LauncherLanguage.Text("chemin relatif", "relative path"));
        // Trimming first means "C:\Root\" and "C:\Root" give the same prefix below.
        string fullRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
        string fullPath = Path.GetFullPath(Path.Combine(fullRoot, relativePath));
        // Appending the separator stops "C:\RootOther\x" from passing as a child of "C:\Root". The
        // comparison ignores case. The root itself never passes, because a validated relative path
        // is never empty.
        if (!fullPath.StartsWith(fullRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
        {
            throw new LauncherException(LauncherLanguage.Text(
                $"Le chemin '{relativePath}' sort de son dossier.",
                $"The path '{relativePath}' leads outside its folder."));
        }

        return fullPath;
    }

    public static void EnsureDirectChild(string path, string directory)
    {
        // The parent is null only for a root path, which is rejected as well.
        string? parent = Path.GetDirectoryName(Path.GetFullPath(path));
        if (parent is null
            || !parent.Equals(Path.TrimEndingDirectorySeparator(Path.GetFullPath(directory)), StringComparison.OrdinalIgnoreCase))
        {
            throw new LauncherException(LauncherLanguage.Text(
                $"Le fichier '{path}' n'est pas directement dans '{directory}'.",
                $"The file '{path}' is not directly inside '{directory}'."));
        }
    }
}
