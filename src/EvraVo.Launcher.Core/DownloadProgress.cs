/*
 * Download progress snapshot; Percentage clamps received/total to 0–100 and yields 0 when
 * TotalBytes isn't positive.
 */
namespace EvraVo.Launcher.Core;

public readonly record struct DownloadProgress(
    long BytesReceived,
    long TotalBytes,
    double BytesPerSecond,
    int ActiveConnections)
{
    public double Percentage => TotalBytes > 0
        ? Math.Clamp(BytesReceived * 100d / TotalBytes, 0d, 100d)
        : 0d;
}
