/*
 * Checks free space on the drive that holds a path and provides overflow-free addition of sizes.
 * EnsureAvailable adds a fixed margin to the requested byte count and throws a LauncherException
 * with both figures in GiB when the drive has less.
 */
namespace EvraVo.Launcher.Core;

public static class DiskSpaceGuard
{
    /// <summary>
    /// 256 MiB added on top of every request.
    /// </summary>
    private const long SafetyMarginBytes = 256L * 1024 * 1024;

    public static void EnsureAvailable(string path, long requiredBytes, string operation)
    {
        var root = Path.GetPathRoot(Path.GetFullPath(path));
        if (string.IsNullOrWhiteSpace(root))
        {
            throw new LauncherException(LauncherLanguage.Text(
                "Impossible de déterminer le disque d'installation.",
                "Unable to determine the installation drive."));
        }

        var driveInfo = new DriveInfo(root);
        // Example: a 1 GiB request becomes 1.25 GiB, and a negative request saturates to
        // long.MaxValue, which always fails.
        var effectiveRequirement = SaturatingAdd(requiredBytes, SafetyMarginBytes);
        if (driveInfo.AvailableFreeSpace < effectiveRequirement)
        {
            throw new LauncherException(LauncherLanguage.Text(
                $"Espace disque insuffisant pour {operation}. Libre : {FormatBytes(driveInfo.AvailableFreeSpace)}, requis : environ {FormatBytes(effectiveRequirement)}.",
                $"Not enough disk space to {operation}. Free: {FormatBytes(driveInfo.AvailableFreeSpace)}, required: approximately {FormatBytes(effectiveRequirement)}."));
        }
    }

    public static long SaturatingAdd(long left, long right)
    {
        // Any negative operand, or a sum above long.MaxValue, yields long.MaxValue. Example:
        // SaturatingAdd(long.MaxValue, 1) returns long.MaxValue rather than wrapping to a negative
        // value.
        return left < 0 || right < 0 || left > long.MaxValue - right
            ? long.MaxValue
            : left + right;
    }

    private static string FormatBytes(long bytes)
    {
        // Example: 1,610,612,736 bytes gives 1.50 GiB.
        var gib = bytes / 1024.0 / 1024 / 1024;
        return $"{gib:0.00} {LauncherLanguage.Text("Gio", "GiB")}";
    }
}
