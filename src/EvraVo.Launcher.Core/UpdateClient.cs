/*
 * Fetches size-capped JSON documents, namely a release manifest that is validated against the
 * configuration and a launcher messages document. It also downloads the release package into the
 * downloads directory as a ".part" file and checks its length and SHA-256 before renaming it to
 * the final name. Packages under two 8 MiB ranges come down in one GET. Larger ones start with a
 * ranged probe for the first 8 MiB; if the server answers 206, up to four workers fetch the
 * remaining 8 MiB ranges and write them at their offsets into a pre-sized file. A shared progress
 * tracker adds up confirmed bytes from all workers and throttles reports, and the HttpClient is
 * disposed only when this instance created it.
 */
using System.Buffers;
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Win32.SafeHandles;

namespace EvraVo.Launcher.Core;

public sealed class UpdateClient : IDisposable
{
    /// <summary>
    /// Cap of 1 MiB for JSON documents, checked against Content-Length before reading and again
    /// while buffering, because the header may be absent.
    /// </summary>
    private const int MaximumManifestBytes = 1_048_576;
    /// <summary>
    /// Used both as the file stream buffer size and as the pooled read buffer size (1 MiB).
    /// </summary>
    private const int DownloadBufferBytes = 1024 * 1024;
    /// <summary>
    /// Size of each parallel range; packages smaller than twice this (16 MiB) are fetched with a
    /// single request.
    /// </summary>
    private const int ParallelRangeBytes = 8 * 1024 * 1024;
    /// <summary>
    /// Also set as MaxConnectionsPerServer on the default handler and used as the worker cap in
    /// DownloadRangesAsync.
    /// </summary>
    private const int ParallelConnectionCount = 4;

    private readonly HttpClient httpClient;
    /// <summary>
    /// True only for the parameterless constructor; Dispose releases the client only then, so a
    /// caller-supplied client stays usable after this instance is disposed.
    /// </summary>
    private readonly bool ownsClient;

    /// <summary>
    /// Shared by both JSON reads; MaxDepth 16 makes deeper nesting fail with a JsonException, which
    /// GetJsonAsync reports as invalid JSON.
    /// </summary>
    private readonly JsonSerializerOptions jsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        MaxDepth = 16
    };

    public UpdateClient()
        : this(CreateDefaultClient(), ownsClient: true)
    {
    }

    public UpdateClient(HttpClient httpClient)
        : this(httpClient, ownsClient: false)
    {
    }

    private UpdateClient(HttpClient httpClient, bool ownsClient)
    {
        this.httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
        this.ownsClient = ownsClient;
    }

    /// <summary>
    /// Callers receive the manifest only after its Validate call against the configuration has
    /// returned without throwing.
    /// </summary>
    public async Task<ReleaseManifest> GetLatestManifestAsync(Uri manifestUri, LauncherConfiguration configuration, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(manifestUri);
        ArgumentNullException.ThrowIfNull(configuration);

        ReleaseManifest manifest = await GetJsonAsync<ReleaseManifest>(manifestUri, cancellationToken).ConfigureAwait(false);
        manifest.Validate(configuration);
        return manifest;
    }

    public async Task<LauncherMessagesDocument> GetLauncherMessagesAsync(Uri messagesUri, LauncherConfiguration configuration, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(messagesUri);
        ArgumentNullException.ThrowIfNull(configuration);
        // The URI is checked before any request is sent; a rejected URI throws a localized
        // LauncherException.
        if (!configuration.IsAllowedRemoteUri(messagesUri))
        {
            throw new LauncherException(LauncherLanguage.Text(
                "Le lien des messages du launcher n'est pas sécurisé.",
                "The launcher messages URL is insecure."));
        }

        return await GetJsonAsync<LauncherMessagesDocument>(messagesUri, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Buffers the whole body in memory up to MaximumManifestBytes, then deserializes from that
    /// buffer. The size, empty and invalid-JSON errors use the manifest wording for both document
    /// types.
    /// </summary>
    private async Task<T> GetJsonAsync<T>(Uri uri, CancellationToken cancellationToken)
        where T : class
    {
        using HttpRequestMessage request = new(HttpMethod.Get, uri);
        // no-cache asks intermediaries to revalidate, so a stale copy of the document is not
        // served.
        request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true };

        using HttpResponseMessage response = await httpClient.SendAsync(
                request,
                HttpCompletionOption.ResponseHeadersRead,
                cancellationToken)
            .ConfigureAwait(false);
        // A non-success status throws HttpRequestException directly, without a LauncherException
        // wrapper.
        response.EnsureSuccessStatusCode();

        // Rejects early when the server announces an oversized body; a missing Content-Length
        // makes this comparison false, and the loop check below still applies.
        if (response.Content.Headers.ContentLength > MaximumManifestBytes)
        {
            throw new LauncherException(LauncherLanguage.Text(
                "Le manifeste distant est anormalement volumineux.",
                "The remote manifest is abnormally large."));
        }

        await using Stream source = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        await using MemoryStream destination = new();
        byte[] buffer = ArrayPool<byte>.Shared.Rent(16 * 1024);
        try
        {
            int read;
            while ((read = await source.ReadAsync(buffer.AsMemory(0, buffer.Length), cancellationToken).ConfigureAwait(false)) > 0)
            {
                // Example: with 1,040,000 bytes buffered, a 16,384-byte read brings the total to
                // 1,056,384, which exceeds 1,048,576 and throws before writing. A body of exactly
                // the limit passes.
                if (destination.Length + read > MaximumManifestBytes)
                {
                    throw new LauncherException(LauncherLanguage.Text(
                        "Le manifeste distant est anormalement volumineux.",
                        "The remote manifest is abnormally large."));
                }

                await destination.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
            }
        }
        finally
        {
            // Returned in finally so the pooled array goes back even when the size check throws or
            // the read is cancelled.
            ArrayPool<byte>.Shared.Return(buffer);
        }

        // Rewinds so the deserializer starts at the first buffered byte.
        destination.Position = 0;

        try
        {
            T? document = await JsonSerializer
                .DeserializeAsync<T>(destination, jsonOptions, cancellationToken)
                .ConfigureAwait(false);
            // A body that is the JSON literal null deserializes to null instead of throwing.
            if (document is null)
            {
                throw new LauncherException(LauncherLanguage.Text(
                    "Le manifeste distant est vide.",
                    "The remote manifest is empty."));
            }

            return document;
        }
        catch (JsonException exception)
        {
            throw new LauncherException(LauncherLanguage.Text(
                "Le manifeste distant n'est pas un JSON valide.",
                "The remote manifest is not valid JSON."), exception);
        }
    }

    /// <summary>
    /// Returns the path of the verified package. It creates the working directories, checks disk
    /// space, clears leftovers, downloads to ".part", verifies size and hash, then renames. On any
    /// failure the partial file is deleted and the exception rethrown, and because the final file
    /// was deleted earlier, nothing remains under finalPath.
    /// </summary>
    public async Task<string> DownloadPackageAsync(
        ReleaseManifest manifest,
        LauncherConfiguration configuration,
        InstallationPaths paths,
        IProgress<DownloadProgress>? progress,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        ArgumentNullException.ThrowIfNull(configuration);
        ArgumentNullException.ThrowIfNull(paths);
        paths.EnsureWorkingDirectories();
        // The required space covers both the compressed download and its extracted form, and the
        // sum is taken with SaturatingAdd.
        DiskSpaceGuard.EnsureAvailable(
            paths.Root,
            DiskSpaceGuard.SaturatingAdd(manifest.Artifact.CompressedSize, manifest.Artifact.UncompressedSize),
            LauncherLanguage.Text("télécharger et décompresser la mise à jour", "download and extract the update"));

        string finalPath = Path.Combine(paths.Downloads, manifest.Artifact.FileName);
        string partialPath = finalPath + ".part";
        // Both paths are checked against the downloads directory before any file there is deleted
        // or created.
        PathSafety.EnsureDirectChild(finalPath, paths.Downloads);
        PathSafety.EnsureDirectChild(partialPath, paths.Downloads);

        // Leftovers are removed first because both writers open the part file with
        // FileMode.CreateNew, which fails if it already exists.
        DeleteFileIfPresent(partialPath);
        DeleteFileIfPresent(finalPath);

        DownloadProgressTracker tracker = new(progress, manifest.Artifact.CompressedSize);
        try
        {
            long received = await DownloadToFileAsync(
                    manifest.Artifact.GetDownloadUri(configuration),
                    partialPath,
                    manifest.Artifact.CompressedSize,
                    tracker,
                    cancellationToken)
                .ConfigureAwait(false);

            // The parallel path returns expectedSize whenever it succeeds, so this check mainly
            // catches a short sequential body, which ends the copy loop without an error.
            if (received != manifest.Artifact.CompressedSize)
            {
                throw new LauncherException(LauncherLanguage.Text(
                    $"Téléchargement incomplet : {received} octets reçus sur {manifest.Artifact.CompressedSize}.",
                    $"Incomplete download: {received} bytes received out of {manifest.Artifact.CompressedSize}."));
            }

            // The hash covers the whole part file; the comparison ignores case because
            // ComputeSha256Async returns lowercase hex.
            string actualHash = await ComputeSha256Async(partialPath, cancellationToken).ConfigureAwait(false);
            if (!actualHash.Equals(manifest.Artifact.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                throw new LauncherException(LauncherLanguage.Text(
                    "Le SHA-256 du ZIP téléchargé ne correspond pas au manifeste.",
                    "The downloaded ZIP SHA-256 does not match the manifest."));
            }

            // The rename happens only after both checks, so finalPath only ever holds a file whose
            // size and hash matched. The move does not overwrite, which is why finalPath was
            // deleted above.
            File.Move(partialPath, finalPath);
            // Forces a final report even if the last byte count was reported inside the throttle
            // window.
            tracker.Complete();
            return finalPath;
        }
        catch
        {
            // The bare catch also covers cancellation, so an aborted download leaves no part file
            // behind.
            DeleteFileIfPresent(partialPath);
            throw;
        }
    }

    /// <summary>
    /// The stream is shared for reading only, so writers are excluded while hashing. The result is
    /// 64 lowercase hex characters.
    /// </summary>
    public static async Task<string> ComputeSha256Async(string path, CancellationToken cancellationToken)
    {
        await using FileStream stream = new(
            path,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read,
            DownloadBufferBytes,
            FileOptions.Asynchronous | FileOptions.SequentialScan);
        byte[] hash = await SHA256.HashDataAsync(stream, cancellationToken).ConfigureAwait(false);
        return Convert.ToHexStringLower(hash);
    }

    public void Dispose()
    {
        if (ownsClient)
        {
            httpClient.Dispose();
        }
    }

    /// <summary>
    /// An infinite Timeout lets a large package take as long as it needs; only the caller's token
    /// ends a request, and ConnectTimeout bounds connection setup. Automatic decompression is off,
    /// so byte counts and range offsets refer to the stored bytes.
    /// </summary>
    private static HttpClient CreateDefaultClient()
    {
        SocketsHttpHandler handler = new()
        {
            AllowAutoRedirect = true,
            AutomaticDecompression = DecompressionMethods.None,
            ConnectTimeout = TimeSpan.FromSeconds(30),
            MaxConnectionsPerServer = ParallelConnectionCount,
            PooledConnectionLifetime = TimeSpan.FromMinutes(10)
        };

        HttpClient client = new(handler)
        {
            Timeout = Timeout.InfiniteTimeSpan
        };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("EvraVoLauncher/1.0");
        return client;
    }

    /// <summary>
    /// Example: 10 MiB is below 16 MiB and is fetched with one request. For 20 MiB, bytes
    /// 0..8,388,607 are probed. A 200 answer means the server ignored Range, and the full body is
    /// copied sequentially; anything else must be a valid 206.
    /// </summary>
    private async Task<long> DownloadToFileAsync(
        Uri downloadUri,
        string partialPath,
        long expectedSize,
        DownloadProgressTracker tracker,
        CancellationToken cancellationToken)
    {
        if (expectedSize < ParallelRangeBytes * 2)
        {
            using HttpRequestMessage singleRequest = CreateDownloadRequest(downloadUri);
            using HttpResponseMessage singleResponse = await httpClient.SendAsync(
                    singleRequest,
                    HttpCompletionOption.ResponseHeadersRead,
                    cancellationToken)
                .ConfigureAwait(false);
            singleResponse.EnsureSuccessStatusCode();
            return await CopySequentialResponseAsync(singleResponse, partialPath, expectedSize, tracker, cancellationToken)
                .ConfigureAwait(false);
        }

        // expectedSize is at least 16 MiB here, so this always evaluates to ParallelRangeBytes -
        // 1.
        long probeEnd = Math.Min(ParallelRangeBytes - 1L, expectedSize - 1);
        using HttpRequestMessage probeRequest = CreateDownloadRequest(downloadUri, 0, probeEnd);
        using HttpResponseMessage probeResponse = await httpClient.SendAsync(
                probeRequest,
                HttpCompletionOption.ResponseHeadersRead,
                cancellationToken)
            .ConfigureAwait(false);

        if (probeResponse.StatusCode == HttpStatusCode.OK)
        {
            return await CopySequentialResponseAsync(probeResponse, partialPath, expectedSize, tracker, cancellationToken)
                .ConfigureAwait(false);
        }

        // Any status other than 200 or 206, including errors, throws here with the
        // parallel-download message.
        ValidateRangeResponse(probeResponse, 0, probeEnd, expectedSize);
        return await DownloadRangesAsync(downloadUri, partialPath, expectedSize, probeEnd, probeResponse, tracker, cancellationToken)
            .ConfigureAwait(false);
    }

    private async Task<long> CopySequentialResponseAsync(
        HttpResponseMessage response,
        string partialPath,
        long expectedSize,
        DownloadProgressTracker tracker,
        CancellationToken cancellationToken)
    {
        // When Content-Length is present it must equal the manifest size; without it, the loop
        // below enforces the upper bound.
        if (response.Content.Headers.ContentLength is long contentLength && contentLength != expectedSize)
        {
            throw new LauncherException(LauncherLanguage.Text(
                "La taille HTTP du téléchargement ne correspond pas au manifeste.",
                "The HTTP download size does not match the manifest."));
        }

        long received = 0;
        await using Stream source = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        await using FileStream destination = new(
            partialPath,
            FileMode.CreateNew,
            FileAccess.Write,
            FileShare.None,
            DownloadBufferBytes,
            FileOptions.Asynchronous | FileOptions.SequentialScan);
        byte[] buffer = ArrayPool<byte>.Shared.Rent(DownloadBufferBytes);
        try
        {
            int read;
            while ((read = await source.ReadAsync(buffer.AsMemory(0, buffer.Length), cancellationToken).ConfigureAwait(false)) > 0)
            {
                received += read;
                // Checked before writing, so the file never holds more than expectedSize bytes.
                if (received > expectedSize)
                {
                    throw new LauncherException(LauncherLanguage.Text(
                        "Le téléchargement dépasse la taille annoncée par le manifeste.",
                        "The download exceeds the size declared by the manifest."));
                }

                await destination.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
                // The sequential path always reports a single connection.
                tracker.AddConfirmed(read, 1);
            }

            await destination.FlushAsync(cancellationToken).ConfigureAwait(false);
            return received;
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(buffer);
        }
    }

    /// <summary>
    /// Writes the probe body first, then the remaining ranges in parallel. Example: for 20,000,000
    /// bytes the probe covers 0..8,388,607, the ranges are 8,388,608..16,777,215 and
    /// 16,777,216..19,999,999, and activeConnections is 2.
    /// </summary>
    private async Task<long> DownloadRangesAsync(
        Uri downloadUri,
        string partialPath,
        long expectedSize,
        long probeEnd,
        HttpResponseMessage probeResponse,
        DownloadProgressTracker tracker,
        CancellationToken cancellationToken)
    {
        await using FileStream destination = new(
            partialPath,
            FileMode.CreateNew,
            FileAccess.ReadWrite,
            FileShare.Read,
            DownloadBufferBytes,
            FileOptions.Asynchronous | FileOptions.RandomAccess);
        // The file gets its final length before any range is written, so positional writes from
        // the workers never extend it.
        destination.SetLength(expectedSize);

        // The probe response stays open until its body is copied here, before any other range is
        // requested.
        long probeReceived = await CopyRangeResponseAsync(probeResponse, destination.SafeFileHandle, 0, probeEnd, cancellationToken)
            .ConfigureAwait(false);
        tracker.AddConfirmed(probeReceived, 1);

        List<DownloadRange> ranges = [];
        for (long start = probeEnd + 1; start < expectedSize; start += ParallelRangeBytes)
        {
            ranges.Add(new DownloadRange(start, Math.Min(start + ParallelRangeBytes - 1L, expectedSize - 1)));
        }

        // Computed once, so the progress reports carry this worker count rather than a live count
        // of open requests.
        int activeConnections = Math.Min(ParallelConnectionCount, ranges.Count);
        // A range that still fails after its retries faults the loop, which cancels the other
        // workers, and the exception reaches DownloadPackageAsync, where the part file is deleted.
        await Parallel.ForEachAsync(
                ranges,
                new ParallelOptions
                {
                    CancellationToken = cancellationToken,
                    MaxDegreeOfParallelism = ParallelConnectionCount
                },
                async (range, token) =>
                {
                    long received = await DownloadRangeWithRetryAsync(downloadUri, destination.SafeFileHandle, range, expectedSize, token)
                        .ConfigureAwait(false);
                    tracker.AddConfirmed(received, activeConnections);
                })
            .ConfigureAwait(false);

        await destination.FlushAsync(cancellationToken).ConfigureAwait(false);
        // Returns expectedSize because CopyRangeResponseAsync has confirmed each range, the probe
        // included, to be exactly complete.
        return expectedSize;
    }

    /// <summary>
    /// Makes up to three attempts and retries only HttpRequestException, IOException and
    /// TimeoutException, waiting 500 ms after the first failure and 1000 ms after the second.
    /// LauncherException from validation and cancellation are not retried. A retry rewrites the
    /// same offsets, and progress counts the range only once it succeeds.
    /// </summary>
    private async Task<long> DownloadRangeWithRetryAsync(
        Uri downloadUri,
        SafeFileHandle destination,
        DownloadRange range,
        long expectedSize,
        CancellationToken cancellationToken)
    {
        for (int attempt = 1; ; attempt++)
        {
            try
            {
                using HttpRequestMessage request = CreateDownloadRequest(downloadUri, range.Start, range.End);
                using HttpResponseMessage response = await httpClient.SendAsync(
                        request,
                        HttpCompletionOption.ResponseHeadersRead,
                        cancellationToken)
                    .ConfigureAwait(false);
                ValidateRangeResponse(response, range.Start, range.End, expectedSize);
                return await CopyRangeResponseAsync(response, destination, range.Start, range.End, cancellationToken)
                    .ConfigureAwait(false);
            }
            catch (Exception exception) when (attempt < 3 && exception is HttpRequestException or IOException or TimeoutException)
            {
                await Task.Delay(TimeSpan.FromMilliseconds(500 * attempt), cancellationToken).ConfigureAwait(false);
            }
        }
    }

    private static async Task<long> CopyRangeResponseAsync(
        HttpResponseMessage response,
        SafeFileHandle destination,
        long start,
        long end,
        CancellationToken cancellationToken)
    {
        // Bounds are inclusive: range 0..8,388,607 is 8,388,608 bytes.
        long expectedLength = end - start + 1;
        long received = 0;
        await using Stream source = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        byte[] buffer = ArrayPool<byte>.Shared.Rent(DownloadBufferBytes);
        try
        {
            int read;
            while ((read = await source.ReadAsync(buffer.AsMemory(0, buffer.Length), cancellationToken).ConfigureAwait(false)) > 0)
            {
                if (received + read > expectedLength)
                {
                    throw new LauncherException(LauncherLanguage.Text(
                        "Un bloc HTTP dépasse la plage demandée.",
                        "An HTTP segment exceeds the requested range."));
                }

                // A positional write through the handle, so concurrent workers never share a
                // stream position.
                await RandomAccess.WriteAsync(destination, buffer.AsMemory(0, read), start + received, cancellationToken).ConfigureAwait(false);
                received += read;
            }
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(buffer);
        }

        // A body that ends early is detected only once the stream is exhausted.
        if (received != expectedLength)
        {
            throw new LauncherException(LauncherLanguage.Text(
                "Un bloc HTTP est incomplet.",
                "An HTTP segment is incomplete."));
        }

        return received;
    }

    /// <summary>
    /// Requires a 206 whose Content-Range matches the requested start, end and total size, and a
    /// Content-Length equal to the range length. A server serving a file of a different size fails
    /// here, and the LauncherException is not retried.
    /// </summary>
    private static void ValidateRangeResponse(HttpResponseMessage response, long start, long end, long expectedSize)
    {
        if (response.StatusCode != HttpStatusCode.PartialContent)
        {
            throw new LauncherException(LauncherLanguage.Text(
                $"Le serveur a interrompu le téléchargement parallèle (HTTP {(int)response.StatusCode} {response.ReasonPhrase}).",
                $"The server stopped the parallel download (HTTP {(int)response.StatusCode} {response.ReasonPhrase})."));
        }

        ContentRangeHeaderValue? contentRange = response.Content.Headers.ContentRange;
        if (contentRange is null
            || !contentRange.HasRange
            || !contentRange.HasLength
            || contentRange.From != start
            || contentRange.To != end
            || contentRange.Length != expectedSize
            || response.Content.Headers.ContentLength != end - start + 1)
        {
            throw new LauncherException(LauncherLanguage.Text(
                "Le serveur a renvoyé une plage HTTP incohérente.",
                "The server returned an inconsistent HTTP range."));
        }
    }

    private static HttpRequestMessage CreateDownloadRequest(Uri uri, long? start = null, long? end = null)
    {
        // HTTP/2 is requested, with fallback to lower versions if the server does not support it.
        HttpRequestMessage request = new(HttpMethod.Get, uri)
        {
            Version = HttpVersion.Version20,
            VersionPolicy = HttpVersionPolicy.RequestVersionOrLower
        };
        // identity asks for uncompressed bytes, so range offsets address the raw file.
        request.Headers.AcceptEncoding.ParseAdd("identity");
        if (start.HasValue && end.HasValue)
        {
            request.Headers.Range = new RangeHeaderValue(start.Value, end.Value);
        }
        return request;
    }

    private static void DeleteFileIfPresent(string path)
    {
        if (File.Exists(path))
        {
            File.Delete(path);
        }
    }

    /// <summary>
    /// Start and End are inclusive byte offsets.
    /// </summary>
    private readonly record struct DownloadRange(long Start, long End);

    /// <summary>
    /// Can be called from several workers at once: the byte count is updated with Interlocked, and
    /// reporting is serialized under a lock.
    /// </summary>
    private sealed class DownloadProgressTracker
    {
        private readonly IProgress<DownloadProgress>? progress;
        private readonly long totalBytes;
        private readonly Stopwatch stopwatch = Stopwatch.StartNew();
        private readonly object sync = new();
        private long confirmedBytes;
        private long lastReportedBytes;
        private TimeSpan lastReportedAt;

        public DownloadProgressTracker(IProgress<DownloadProgress>? progress, long totalBytes)
        {
            this.progress = progress;
            this.totalBytes = totalBytes;
        }

        public void AddConfirmed(long count, int activeConnections)
        {
            long received = Interlocked.Add(ref confirmedBytes, count);
            // Once the total is reached the report is forced, so the final figure is never dropped
            // by the throttle.
            Report(received, Math.Max(1, activeConnections), force: received >= totalBytes);
        }

        public void Complete()
        {
            Report(Interlocked.Read(in confirmedBytes), 1, force: true);
        }

        private void Report(long received, int activeConnections, bool force)
        {
            if (progress is null)
            {
                return;
            }

            lock (sync)
            {
                TimeSpan now = stopwatch.Elapsed;
                // At most one unforced report every 250 ms, and none when the byte count has not
                // changed.
                if (!force && now - lastReportedAt < TimeSpan.FromMilliseconds(250))
                {
                    return;
                }
                if (!force && received == lastReportedBytes)
                {
                    return;
                }

                // Average speed since the tracker was created, in bytes per second; for example,
                // 40,000,000 bytes after 8 s gives 5,000,000.
                double speed = now.TotalSeconds <= 0 ? 0 : received / now.TotalSeconds;
                lastReportedAt = now;
                lastReportedBytes = received;
                // The reported count is clamped to the total, so it never shows more than 100
                // percent.
                progress.Report(new DownloadProgress(Math.Min(received, totalBytes), totalBytes, speed, activeConnections));
            }
        }
    }
}
