/*
 * Unpacks a release ZIP into a destination folder and checks it against a release manifest.
 * ValidateEntries runs before any file is written: the entry count, the absence of directory
 * entries, unique target paths and the sum of declared sizes must all match the manifest. The
 * extraction loop then streams each entry into a new file. It caps bytes per entry and in total,
 * and reports progress through an ExtractionProgress value. After the final byte total is checked,
 * ValidateExtractedInstallation confirms the configured expected paths exist and that
 * build-info.json parses and passes its own Validate call.
 */
using System.Buffers;
using System.IO.Compression;
using System.Text.Json;

namespace EvraVo.Launcher.Core;

/// <summary>
/// Snapshot passed to IProgress; FilesExtracted counts only finished files, while BytesExtracted
/// also includes partial ones.
/// </summary>
public readonly record struct ExtractionProgress(int FilesExtracted, int TotalFiles, long BytesExtracted, long TotalBytes)
{
    /// <summary>
    /// Example: 50 of 200 bytes gives 25; a zero TotalBytes gives 0 instead of dividing by zero,
    /// and the clamp keeps the result within 0 to 100.
    /// </summary>
    public double Percentage => TotalBytes > 0
        ? Math.Clamp(BytesExtracted * 100.0 / TotalBytes, 0, 100)
        : 0;
}

public sealed class ArchiveInstaller
{
    /// <summary>
    /// 1 MiB, used both as the FileStream buffer size and as the minimum size of the pooled copy
    /// buffer.
    /// </summary>
    private const int FileBufferSize = 1024 * 1024;

    /// <summary>
    /// Options for reading build-info.json: property names match regardless of case, and nesting
    /// deeper than 16 levels fails with a JsonException.
    /// </summary>
    private readonly JsonSerializerOptions jsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        MaxDepth = 16
    };

    /// <summary>
    /// Throws LauncherException when the ZIP or the resulting files disagree with the manifest or
    /// configuration. Files already written stay in destinationPath when it throws.
    /// </summary>
    public async Task ExtractAndValidateAsync(
        string archivePath,
        string destinationPath,
        ReleaseManifest manifest,
        LauncherConfiguration configuration,
        IProgress<ExtractionProgress>? progress,
        CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(archivePath);
        ArgumentException.ThrowIfNullOrWhiteSpace(destinationPath);
        ArgumentNullException.ThrowIfNull(manifest);
        ArgumentNullException.ThrowIfNull(configuration);

        Directory.CreateDirectory(destinationPath);
        await using var archiveStream = new FileStream(
            archivePath,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read,
            FileBufferSize,
            FileOptions.SequentialScan | FileOptions.Asynchronous);
        // With leaveOpen false, disposing the archive also closes archiveStream.
        using var archive = new ZipArchive(archiveStream, ZipArchiveMode.Read, leaveOpen: false);
        // The result is a list, so entries.Count gives the total file count for progress reports
        // before extraction starts.
        var entries = ValidateEntries(archive, destinationPath, manifest);
        long bytesExtracted = 0;
        var filesExtracted = 0;

        foreach (var validatedEntry in entries)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var directory = Path.GetDirectoryName(validatedEntry.TargetPath);
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }

            await using var source = validatedEntry.Entry.Open();
            // CreateNew throws if the target file already exists, so extraction never overwrites a
            // file in the destination.
            await using var destination = new FileStream(
                validatedEntry.TargetPath,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None,
                FileBufferSize,
                FileOptions.SequentialScan | FileOptions.Asynchronous);
            // A rented array may be longer than FileBufferSize; each read uses its whole length.
            var buffer = ArrayPool<byte>.Shared.Rent(FileBufferSize);
            long entryBytes = 0;
            try
            {
                int count;
                while ((count = await source.ReadAsync(buffer.AsMemory(0, buffer.Length), cancellationToken).ConfigureAwait(false)) > 0)
                {
                    entryBytes += count;
                    bytesExtracted += count;
                    // Checked before the write, so a chunk that crosses a limit is never written.
                    // Example: an entry that declares 100 bytes but yields 101 fails on the chunk
                    // that brings the count past 100.
                    if (entryBytes > validatedEntry.Entry.Length || bytesExtracted > manifest.Artifact.UncompressedSize)
                    {
                        throw new LauncherException(LauncherLanguage.Text(
                            "Le contenu décompressé dépasse les tailles annoncées.",
                            "The extracted content exceeds the declared sizes."));
                    }

                    await destination.WriteAsync(buffer.AsMemory(0, count), cancellationToken).ConfigureAwait(false);
                    // Reported after every chunk, so byte progress moves within a large file while
                    // FilesExtracted stays unchanged.
                    progress?.Report(new ExtractionProgress(filesExtracted, entries.Count, bytesExtracted, manifest.Artifact.UncompressedSize));
                }
            }
            finally
            {
                // The buffer goes back to the pool even when a size check or a cancellation
                // throws.
                ArrayPool<byte>.Shared.Return(buffer);
            }

            // This catches the opposite case to the overflow check: the stream ended before the
            // declared Length was reached.
            if (entryBytes != validatedEntry.Entry.Length)
            {
                throw new LauncherException(LauncherLanguage.Text(
                    $"Le fichier '{validatedEntry.Entry.FullName}' est incomplet dans le ZIP.",
                    $"The file '{validatedEntry.Entry.FullName}' is incomplete in the ZIP."));
            }
            filesExtracted++;
            progress?.Report(new ExtractionProgress(filesExtracted, entries.Count, bytesExtracted, manifest.Artifact.UncompressedSize));
        }

        // Compares the bytes actually written with the manifest; the earlier sum check only used
        // the sizes the ZIP declares.
        if (bytesExtracted != manifest.Artifact.UncompressedSize)
        {
            throw new LauncherException(LauncherLanguage.Text(
                "La taille décompressée ne correspond pas au manifeste.",
                "The extracted size does not match the manifest."));
        }

        ValidateExtractedInstallation(destinationPath, manifest, configuration);
    }

    /// <summary>
    /// Builds the list of entries paired with their target paths, or throws on the first violation.
    /// No files are touched here.
    /// </summary>
    private static IReadOnlyList<ValidatedArchiveEntry> ValidateEntries(
        ZipArchive archive,
        string destinationPath,
        ReleaseManifest manifest)
    {
        // Because directory entries are rejected below, FileCount must equal the number of files
        // exactly.
        if (archive.Entries.Count != manifest.Artifact.FileCount)
        {
            throw new LauncherException(LauncherLanguage.Text(
                $"Le ZIP contient {archive.Entries.Count} entrées au lieu de {manifest.Artifact.FileCount}.",
                $"The ZIP contains {archive.Entries.Count} entries instead of {manifest.Artifact.FileCount}."));
        }

        // Case-insensitive, so "Data/a.txt" and "data/A.TXT" count as the same path.
        var targetPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var validatedEntries = new List<ValidatedArchiveEntry>(archive.Entries.Count);
        long totalEntrySize = 0;
        foreach (var entry in archive.Entries)
        {
            // An empty Name or a trailing slash or backslash marks a directory entry; the code
            // rejects these instead of skipping them.
            if (string.IsNullOrWhiteSpace(entry.Name) || entry.FullName.EndsWith("/", StringComparison.Ordinal) || entry.FullName.EndsWith('\\'))
            {
                throw new LauncherException(LauncherLanguage.Text(
                    "Le ZIP contient une entrée de dossier inattendue.",
                    "The ZIP contains an unexpected directory entry."));
            }

            var targetPath = PathSafety.GetSafeChildPath(destinationPath, entry.FullName);
            if (!targetPaths.Add(targetPath))
            {
                throw new LauncherException(LauncherLanguage.Text(
                    $"Le ZIP contient un chemin en double : {entry.FullName}",
                    $"The ZIP contains a duplicate path: {entry.FullName}"));
            }

            // A negative Length or an overflow saturates to long.MaxValue, which fails the next
            // check unless the declared size is itself long.MaxValue.
            totalEntrySize = DiskSpaceGuard.SaturatingAdd(totalEntrySize, entry.Length);
            if (totalEntrySize > manifest.Artifact.UncompressedSize)
            {
                throw new LauncherException(LauncherLanguage.Text(
                    "Le ZIP dépasse la taille décompressée annoncée.",
                    "The ZIP exceeds the declared extracted size."));
            }

            validatedEntries.Add(new ValidatedArchiveEntry(entry, targetPath));
        }

        // The declared sizes must add up to exactly the manifest value; a smaller total fails as
        // well.
        if (totalEntrySize != manifest.Artifact.UncompressedSize)
        {
            throw new LauncherException(LauncherLanguage.Text(
                "La taille des entrées du ZIP ne correspond pas au manifeste.",
                "The ZIP entry sizes do not match the manifest."));
        }

        return validatedEntries;
    }

    /// <summary>
    /// Runs only after every byte has been written and counted.
    /// </summary>
    private void ValidateExtractedInstallation(string destinationPath, ReleaseManifest manifest, LauncherConfiguration configuration)
    {
        foreach (var expectedPath in configuration.ExpectedPaths)
        {
            var absolutePath = PathSafety.GetSafeChildPath(destinationPath, expectedPath);
            // A path passes if it exists either as a file or as a directory.
            if (!File.Exists(absolutePath) && !Directory.Exists(absolutePath))
            {
                throw new LauncherException(LauncherLanguage.Text(
                    $"La release ne contient pas '{expectedPath}'.",
                    $"The release does not contain '{expectedPath}'."));
            }
        }

        var buildInfoPath = PathSafety.GetSafeChildPath(destinationPath, "build-info.json");
        if (!File.Exists(buildInfoPath))
        {
            throw new LauncherException(LauncherLanguage.Text(
                "La release ne contient pas build-info.json.",
                "The release does not contain build-info.json."));
        }

        try
        {
            // A JSON literal null deserializes to null and is reported as empty. Only a
            // JsonException is rewrapped, so LauncherExceptions from here or from Validate
            // propagate unchanged.
            var buildInfo = JsonSerializer.Deserialize<BuildInfo>(
                File.ReadAllText(buildInfoPath),
                jsonOptions) ?? throw new LauncherException(LauncherLanguage.Text(
                    "Le build-info.json de la release est vide.",
                    "The release build-info.json is empty."));
            buildInfo.Validate(configuration, manifest.Version);
        }
        catch (JsonException exception)
        {
            throw new LauncherException(LauncherLanguage.Text(
                "Le build-info.json de la release est invalide.",
                "The release build-info.json is invalid."), exception);
        }
    }

    /// <summary>
    /// Pairs a ZIP entry with the target path that was computed and checked for duplicates.
    /// </summary>
    private sealed record ValidatedArchiveEntry(ZipArchiveEntry Entry, string TargetPath);
}
