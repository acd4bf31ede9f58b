/*
 * Checks the path rules applied before files are written: a relative path must stay under its
 * root, and a download must sit directly in its folder.
 */
namespace EvraVo.Launcher.Core.Tests;

public sealed class PathSafetyTests
{
    /// <summary>
    /// Covers parent steps with either separator, a climb after a subfolder, absolute paths in two
    /// styles and an empty path. Every case also checks that a plain nested path maps under the
    /// root with the platform's separators.
    /// </summary>
    [Theory]
    [InlineData("../outside.txt")]
    [InlineData("Game/../../outside.txt")]
    [InlineData("..\\outside.txt")]
    [InlineData("/etc/passwd")]
    [InlineData("C:/Windows/win.ini")]
    [InlineData("")]
    public void PathLeadingOutsideItsFolderIsRefused(string relativePath)
    {
        string root = Path.Combine(Path.GetTempPath(), "evravo-root");

        Assert.Throws<LauncherException>(() => PathSafety.GetSafeChildPath(root, relativePath));
        Assert.Equal(Path.Combine(root, "EvraVo_Data", "level.bin"), PathSafety.GetSafeChildPath(root, "EvraVo_Data/level.bin"));
    }

    [Fact]
    public void DownloadMustBeADirectChildOfItsFolder()
    {
        string downloads = Path.Combine(Path.GetTempPath(), "evravo-downloads");

        PathSafety.EnsureDirectChild(Path.Combine(downloads, "EvraVo.zip"), downloads);
        Assert.Throws<LauncherException>(() => PathSafety.EnsureDirectChild(Path.Combine(downloads, "sub", "EvraVo.zip"), downloads));
    }
}
