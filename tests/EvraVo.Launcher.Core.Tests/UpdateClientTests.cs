/*
 * Exercises the update client against a live host: fetching and checking the release manifest,
 * downloading the package with progress and a hash check, and reading launcher messages filtered
 * by time and language.
 */
using System.Security.Cryptography;

namespace EvraVo.Launcher.Core.Tests;

public sealed class UpdateClientTests
{
    [Fact]
    public async Task LatestManifestIsFetchedAndValidated()
    {
        await using UpdateHost host = await UpdateHost.StartAsync();
        ReleaseManifest published = host.PublishGame("1.2.0");
        using UpdateClient client = new();

        ReleaseManifest manifest = await client.GetLatestManifestAsync(host.Configuration.GetManifestUri(), host.Configuration, CancellationToken.None);

        Assert.Equal("1.2.0", manifest.Version);
        // The fetched manifest carries the same hash the host published.
        Assert.Equal(published.Artifact.Sha256, manifest.Artifact.Sha256);
    }

    /// <summary>
    /// Besides invalid JSON, each case changes one field: a plain http package address, a hash that
    /// is too short, a file name with a parent step, or a version that is not a number.
    /// </summary>
    [Theory]
    [InlineData("not json")]
    [InlineData("""{ "version": "1.0.0", "artifact": { "fileName": "a.zip", "url": "http://example.com/a.zip", "sha256": "0000000000000000000000000000000000000000000000000000000000000000", "compressedSize": 1, "uncompressedSize": 1, "fileCount": 1 } }""")]
    [InlineData("""{ "version": "1.0.0", "artifact": { "fileName": "a.zip", "url": "https://example.com/a.zip", "sha256": "abc", "compressedSize": 1, "uncompressedSize": 1, "fileCount": 1 } }""")]
    [InlineData("""{ "version": "1.0.0", "artifact": { "fileName": "../a.zip", "url": "https://example.com/a.zip", "sha256": "0000000000000000000000000000000000000000000000000000000000000000", "compressedSize": 1, "uncompressedSize": 1, "fileCount": 1 } }""")]
    [InlineData("""{ "version": "latest", "artifact": { "fileName": "a.zip", "url": "https://example.com/a.zip", "sha256": "0000000000000000000000000000000000000000000000000000000000000000", "compressedSize": 1, "uncompressedSize": 1, "fileCount": 1 } }""")]
    public async Task BadManifestIsRefused(string json)
    {
        await using UpdateHost host = await UpdateHost.StartAsync();
        // Overwrites the served manifest with the case's text.
        File.WriteAllText(Path.Combine(host.Folder, "manifest.json"), json);
        using UpdateClient client = new();

        await Assert.ThrowsAsync<LauncherException>(() => client.GetLatestManifestAsync(host.Configuration.GetManifestUri(), host.Configuration, CancellationToken.None));
    }

    /// <summary>
    /// The test expects one connection for a 1 MiB package and two at the peak for 17 MiB, with the
    /// last progress report at 100 percent.
    /// </summary>
    [Theory]
    [InlineData(1024 * 1024, 1)]
    [InlineData(17 * 1024 * 1024, 2)]
    public async Task PackageIsDownloadedAndChecked(int size, int connections)
    {
        await using UpdateHost host = await UpdateHost.StartAsync();
        byte[] package = RandomNumberGenerator.GetBytes(size);
        ReleaseManifest manifest = host.Publish("1.0.0", package, 1, size);
        InstallationPaths paths = host.NewInstallRoot();
        ProgressRecorder<DownloadProgress> progress = new();
        using UpdateClient client = new();

        string path = await client.DownloadPackageAsync(manifest, host.Configuration, paths, progress, CancellationToken.None);

        Assert.Equal(package, File.ReadAllBytes(path));
        Assert.Equal(connections, progress.Values.Max(value => value.ActiveConnections));
        Assert.Equal(100d, progress.Values.Last().Percentage);
    }

    [Fact]
    public async Task PackageWithWrongSha256LeavesNoFile()
    {
        await using UpdateHost host = await UpdateHost.StartAsync();
        byte[] package = RandomNumberGenerator.GetBytes(4096);
        // The manifest carries the hash of a single byte, so the downloaded data can't match it.
        ReleaseManifest manifest = host.Publish("1.0.0", package, 1, 4096, sha256: Convert.ToHexStringLower(SHA256.HashData([1])));
        InstallationPaths paths = host.NewInstallRoot();
        using UpdateClient client = new();

        await Assert.ThrowsAsync<LauncherException>(() => client.DownloadPackageAsync(manifest, host.Configuration, paths, null, CancellationToken.None));

        // The failed check must leave no partial or finished file in downloads.
        Assert.Empty(Directory.EnumerateFileSystemEntries(paths.Downloads));
    }

    [Fact]
    public async Task OnlyActiveMessagesComeBackInTheUsersLanguage()
    {
        await using UpdateHost host = await UpdateHost.StartAsync();
        ReleaseManifest manifest = host.PublishGame("1.0.0");
        // The first message has no time bounds. The second ended before both instants checked
        // below. The third opens after the first instant and is open at the second.
        File.WriteAllText(Path.Combine(host.Folder, "messages.json"), """
            { "messages": [
              { "severity": "critical", "title": { "fr": "Maintenance", "en": "Maintenance" }, "body": { "fr": "Ce soir", "en": "Tonight" } },
              { "severity": "warning", "title": { "fr": "Passé", "en": "Past" }, "body": { "fr": "", "en": "" }, "endsAtUtc": "2020-01-01T00:00:00Z" },
              { "title": { "fr": "Bientôt", "en": "Soon" }, "body": { "fr": "", "en": "" }, "startsAtUtc": "2020-02-01T00:00:00Z", "endsAtUtc": "2020-03-01T00:00:00Z" }
            ] }
            """);
        using UpdateClient client = new();

        LauncherMessagesDocument document = await client.GetLauncherMessagesAsync(manifest.GetMessagesUri(host.Configuration), host.Configuration, CancellationToken.None);

        DateTimeOffset now = DateTimeOffset.Parse("2020-01-15T00:00:00Z");
        // At the first instant only the untimed message is active, and it is returned with its
        // severity and the French text.
        Assert.Equal([new LocalizedLauncherMessage("critical", "Maintenance", "Ce soir")], document.GetActiveMessages("fr", now));
        // At the second instant the untimed message and the third one are active, in document
        // order, with English titles.
        Assert.Equal(["Maintenance", "Soon"], document.GetActiveMessages("en", DateTimeOffset.Parse("2020-02-15T00:00:00Z")).Select(message => message.Title));
    }
}
