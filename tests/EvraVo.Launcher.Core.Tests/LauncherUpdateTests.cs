/*
 * Checks the launcher's own update path: a newer launcher package is found through its manifest
 * and unpacked. It also checks that versions compare numerically and that a package that is not a
 * zip archive is rejected.
 */
using System.Security.Cryptography;

namespace EvraVo.Launcher.Core.Tests;

public sealed class LauncherUpdateTests
{
    [Fact]
    public async Task NewerLauncherIsDetectedAndPrepared()
    {
        await using UpdateHost host = await UpdateHost.StartAsync();
        byte[] executable = RandomNumberGenerator.GetBytes(2048);
        // The package holds an executable and a second file; only the executable's bytes and hash
        // are checked below.
        host.PublishGame("2.0.0", new() { ["EvraVo.Launcher.exe"] = executable, ["EvraVo.Launcher.dll"] = [1, 2, 3] }, "launcher-manifest.json");
        string updateRoot = Path.Combine(host.Folder, "..", "LauncherUpdates");
        using LauncherUpdateClient client = new();

        ReleaseManifest manifest = await client.GetLatestManifestAsync(host.Configuration.GetLauncherUpdateManifestUri(), host.Configuration, CancellationToken.None);
        Assert.True(manifest.IsNewerThan("1.0.0"));
        PreparedLauncherUpdate prepared = await client.DownloadAndPrepareAsync(manifest, host.Configuration, updateRoot, null, CancellationToken.None);

        Assert.Equal("2.0.0", prepared.Version);
        Assert.Equal(executable, File.ReadAllBytes(prepared.ExecutablePath));
        // The prepared hash is that of the executable, in lower-case hex, which the helper later
        // compares with the hash of its own file.
        Assert.Equal(Convert.ToHexStringLower(SHA256.HashData(executable)), prepared.Sha256);
    }

    [Theory]
    [InlineData("1.10.0", "1.9.0", true)]
    [InlineData("1.0.0", "1.0.0", false)]
    [InlineData("1.0.0", "1.2.0", false)]
    public void VersionsAreComparedAsVersions(string manifestVersion, string currentVersion, bool newer)
    {
        Assert.Equal(newer, new ReleaseManifest { Version = manifestVersion }.IsNewerThan(currentVersion));
    }

    [Fact]
    public async Task LauncherPackageThatIsNotAZipFails()
    {
        await using UpdateHost host = await UpdateHost.StartAsync();
        ReleaseManifest manifest = host.Publish("2.0.0", RandomNumberGenerator.GetBytes(2048), 1, 2048, "launcher-manifest.json");
        using LauncherUpdateClient client = new();

        // Random bytes fail zip reading with InvalidDataException rather than a LauncherException.
        await Assert.ThrowsAsync<InvalidDataException>(() => client.DownloadAndPrepareAsync(manifest, host.Configuration, Path.Combine(host.Folder, "..", "LauncherUpdates"), null, CancellationToken.None));
    }
}
