/*
 * Runs an update server in-process on a loopback port over a fresh temporary directory. Tests use
 * it to write zipped releases and their JSON manifests into the served folder, then drive the
 * client's download and install path against it. StartAsync must run first, because the bound URL
 * it reads back from the server feeds both the configuration and each artifact URL. Every install
 * root is a subfolder of the same temporary root, so DisposeAsync removes them all along with the
 * served folder. ProgressRecorder collects reported values in a concurrent queue for later checks.
 */
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;

namespace EvraVo.Launcher.Core.Tests;

// Starts the update host's stand-in in-process on 127.0.0.1 over a temporary folder and publishes releases into it.
internal sealed class UpdateHost : IAsyncDisposable
{
    private readonly WebApplication server;
    private readonly string root;

    private UpdateHost(WebApplication server, string root, LauncherConfiguration configuration)
    {
        this.server = server;
        this.root = root;
        Configuration = configuration;
    }

    public LauncherConfiguration Configuration { get; }

    public string Folder => Path.Combine(root, "host");

    public static async Task<UpdateHost> StartAsync()
    {
        string root = Directory.CreateTempSubdirectory("evravo-").FullName;
        // Port 0 lets the operating system pick a free port; the real address is read back from
        // server.Urls once the server has started.
        WebApplication server = UpdateServer.Create(Directory.CreateDirectory(Path.Combine(root, "host")).FullName, "http://127.0.0.1:0");
        await server.StartAsync();
        return new UpdateHost(server, root, LoadShippedConfiguration(server.Urls.First()));
    }

    public static LauncherConfiguration LoadShippedConfiguration(string hostUrl)
    {
        // Swaps the fixed address in the shipped launcher.config.json for the live host URL, so
        // the loaded configuration points at this server; the file is read relative to the working
        // directory.
        string json = File.ReadAllText("launcher.config.json").Replace("http://127.0.0.1:5080", hostUrl);
        using MemoryStream stream = new(Encoding.UTF8.GetBytes(json));
        return LauncherConfiguration.Load(stream, "launcher.config.json");
    }

    public InstallationPaths NewInstallRoot() => new(Path.Combine(root, Guid.NewGuid().ToString("N")));

    /// <summary>
    /// The data file name carries the version and its 4096 bytes are random, so two published
    /// versions differ in both path and content.
    /// </summary>
    public static Dictionary<string, byte[]> GameFiles(string version) => new()
    {
        ["EvraVo.exe"] = Encoding.UTF8.GetBytes("#!/bin/sh\ntouch started\n"),
        [$"EvraVo_Data/data-{version}.bin"] = RandomNumberGenerator.GetBytes(4096),
        ["build-info.json"] = Encoding.UTF8.GetBytes($$"""{ "version": "{{version}}" }""")
    };

    public ReleaseManifest PublishGame(string version, Dictionary<string, byte[]>? files = null, string manifestName = "manifest.json")
    {
        files ??= GameFiles(version);
        using MemoryStream zip = new();
        // The archive must be disposed before zip.ToArray so its central directory is written;
        // leaveOpen keeps the memory stream usable after that.
        using (ZipArchive archive = new(zip, ZipArchiveMode.Create, leaveOpen: true))
        {
            foreach ((string name, byte[] content) in files)
            {
                using Stream entry = archive.CreateEntry(name).Open();
                entry.Write(content);
            }
        }

        // Lengths are widened to long before summing so a large total cannot overflow int.
        return Publish(version, zip.ToArray(), files.Count, files.Values.Sum(content => (long)content.Length), manifestName);
    }

    public ReleaseManifest Publish(string version, byte[] package, int fileCount, long uncompressedSize, string manifestName = "manifest.json", string? sha256 = null)
    {
        // The GUID suffix gives each upload a distinct name, so publishing the same version twice
        // never overwrites an earlier package.
        string fileName = $"EvraVo-{version}-{Guid.NewGuid():N}.zip";
        File.WriteAllBytes(Path.Combine(Folder, fileName), package);
        ReleaseManifest manifest = new()
        {
            Version = version,
            MessagesUrl = "messages.json",
            Artifact = new ReleaseArtifact
            {
                FileName = fileName,
                Url = $"{server.Urls.First()}/{fileName}",
                Sha256 = sha256 ?? Convert.ToHexStringLower(SHA256.HashData(package)),
                CompressedSize = package.Length,
                UncompressedSize = uncompressedSize,
                FileCount = fileCount
            }
        };
        // Writing under the same name replaces any earlier manifest with that name.
        File.WriteAllText(Path.Combine(Folder, manifestName), JsonSerializer.Serialize(manifest));
        return manifest;
    }

    public async Task<InstallationPaths> InstallLatestAsync(InstallationPaths paths)
    {
        using UpdateClient client = new();
        ReleaseManifest manifest = await client.GetLatestManifestAsync(Configuration.GetManifestUri(), Configuration, CancellationToken.None);
        string package = await client.DownloadPackageAsync(manifest, Configuration, paths, null, CancellationToken.None);
        await Manager(paths).InstallAsync(package, manifest, null, CancellationToken.None);
        return paths;
    }

    public InstallationManager Manager(InstallationPaths paths) => new(Configuration, paths, new ArchiveInstaller(), new LauncherLogger(paths.Logs));

    public async ValueTask DisposeAsync()
    {
        await server.DisposeAsync();
        // The server is disposed first so it stops serving from the folder before the whole
        // temporary root is deleted.
        Directory.Delete(root, recursive: true);
    }
}

internal sealed class ProgressRecorder<T> : IProgress<T>
{
    public ConcurrentQueue<T> Values { get; } = new();

    /// <summary>
    /// Report may be called from several threads; the concurrent queue keeps values in arrival
    /// order without extra locking.
    /// </summary>
    public void Report(T value) => Values.Enqueue(value);
}
