/*
 * Unpacks a ZIP archive under a destination folder in phases. It first rejects the archive when
 * the entry count or the total declared uncompressed size exceeds the static limits. It then
 * resolves every entry to a full target path and rejects the whole archive if any would land
 * outside the destination. Only after that does it create folders and write files, so one escaping
 * entry leaves nothing written. Extract wraps this work and turns archive-format, I/O and access
 * errors into the updater's typed error.
 */
using System.IO.Compression;

namespace Sellezo.Updater.Downloader.Archive;

/// <summary>
/// Extracts an archive to a normalized relative folder name.
/// </summary>
public static class NormalizingArchiveExtractor
{
    /// <summary>
    /// The entry-count ceiling an archive must fit within.
    /// </summary>
    public static int MaxEntries { get; set; } = 100000;

    /// <summary>
    /// The extracted-bytes ceiling an archive must fit within.
    /// </summary>
    public static long MaxExtractedBytes { get; set; } = 4294967296L;

    /// <summary>
    /// Paths compare ignoring case where the separator is a backslash and ordinally elsewhere, so
    /// the containment test follows each platform's usual path casing.
    /// </summary>
    private static StringComparison PathComparison =>
        Path.DirectorySeparatorChar == '\\' ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

    // ZipArchive leaves a malformed entry or an unreadable/corrupt archive to surface as one of
    // these. Extract classifies them as a typed error so the session renders a message instead
    // of the raw exception.
    private static void ExtractArchive(string zipPath, string destination)
    {
        using ZipArchive archive = ZipFile.OpenRead(zipPath);

        CheckLimits(archive, zipPath);

        foreach ((ZipArchiveEntry entry, string targetPath, bool isFolder) in PlanExtraction(archive, destination))
        {
            if (isFolder)
            {
                Directory.CreateDirectory(targetPath);
                continue;
            }

            // A file's parent folder is prepared before writing, because an archive need not list
            // folder entries for it.
            DownloaderFileSystem.EnsureParentDirectory(targetPath);
            // overwrite: true replaces files already present, including one written earlier from a
            // repeated entry name in the same archive.
            entry.ExtractToFile(targetPath, overwrite: true);
        }
    }

    // Enforced before any entry is materialized, so an oversized archive fails before anything
    // is written.
    private static void CheckLimits(ZipArchive archive, string zipPath)
    {
        if (archive.Entries.Count > MaxEntries)
            throw new DownloaderException(DownloaderMessages.ArchiveTooManyEntries(zipPath, MaxEntries));

        // Length is the uncompressed size recorded for each entry. The byte limit defaults to 4
        // GiB, and both limits are static settings shared by every extraction in the process.
        if (archive.Entries.Sum(entry => entry.Length) > MaxExtractedBytes)
            throw new DownloaderException(DownloaderMessages.ArchiveTooLarge(zipPath, MaxExtractedBytes));
    }

    // Every entry must stay under the destination once resolved; a rooted entry is accepted as
    // the relative path it denotes.
    private static List<(ZipArchiveEntry Entry, string TargetPath, bool IsFolder)> PlanExtraction(
        ZipArchive archive,
        string destination)
    {
        string root = Path.GetFullPath(destination);
        // The trailing separator stops a sibling such as "/data/out2" from passing the prefix test
        // for a root of "/data/out".
        if (!root.EndsWith(Path.DirectorySeparatorChar))
            root += Path.DirectorySeparatorChar;

        List<(ZipArchiveEntry, string, bool)> plan = [];
        foreach (ZipArchiveEntry entry in archive.Entries)
        {
            // Backslashes become slashes and leading slashes are removed, so a rooted "/a/b" is
            // planned as "a/b" under the root. An entry made only of slashes becomes empty and is
            // skipped.
            string entryPath = entry.FullName.Replace('\\', '/').TrimStart('/');
            if (entryPath.Length == 0)
                continue;

            // GetFullPath collapses ".." segments, so "docs/../../x" resolves to the root's parent
            // and fails the check below.
            string targetPath = Path.GetFullPath(Path.Combine(root, entryPath));
            if (!targetPath.StartsWith(root, PathComparison))
                throw new DownloaderException(DownloaderMessages.ZipEntryOutsideDestination(entry.FullName, destination));

            // The second test catches a trailing backslash, which entryPath has already turned
            // into a slash.
            bool isFolder = entry.Name.Length == 0 || entryPath.EndsWith('/');
            plan.Add((entry, targetPath, isFolder));
        }

        return plan;
    }

    /// <summary>
    /// Extracts a ZIP archive into an existing folder.
    /// </summary>
    public static void Extract(string zipPath, string destination)
    {
        try
        {
            ExtractArchive(zipPath, destination);
        }
        catch (Exception exception) when (exception is InvalidDataException or IOException or UnauthorizedAccessException)
        {
            // Only these three exception kinds are translated. Other exceptions propagate
            // unchanged.
            throw new DownloaderException(DownloaderMessages.ArchiveExtractionFailed(zipPath, destination, exception.Message));
        }
    }
}
