/*
 * Holds the manifest as a private array built once from the supplied versions. It exposes that
 * array read-only by index, count, exact search, inclusive slicing and a tail. Parse is the
 * validating entry point: it deserializes a JSON string array and rejects an unreadable, null or
 * empty document and any entry System.Version cannot parse. The public constructor performs none
 * of these checks. Callers treat array position as version order, and with duplicates IndexOf
 * finds the first occurrence.
 */
using System.Text.Json;

namespace Sellezo.Updater.Downloader.Planning;

/// <summary>
/// The ordered global platform version list.
/// </summary>
public sealed class VersionManifest
{
    private readonly string[] _versions;

    /// <summary>
    /// Gets every known global platform version in ascending order.
    /// </summary>
    public IReadOnlyList<string> Versions => _versions;

    /// <summary>
    /// Gets the number of versions in the manifest.
    /// </summary>
    public int Count => _versions.Length;

    /// <summary>
    /// Gets the version at the specified index.
    /// </summary>
    /// <param name="index">The position within the manifest order.</param>
    public string this[int index] => _versions[index];

    /// <summary>
    /// Initializes a new instance of the <see cref="VersionManifest"/> class.
    /// </summary>
    /// <param name="versions">The versions in ascending order.</param>
    public VersionManifest(IEnumerable<string> versions)
    {
        ArgumentNullException.ThrowIfNull(versions);

        // The spread copies the sequence into a new array, so later changes to the source
        // collection do not reach the manifest.
        _versions = [.. versions];
    }

    /// <summary>
    /// Parses and validates a manifest document.
    /// </summary>
    /// <param name="json">The JSON document.</param>
    /// <param name="source">The source reference used in diagnostics.</param>
    /// <returns>The parsed manifest.</returns>
    public static VersionManifest Parse(string json, string source)
    {
        string[]? versions;
        try
        {
            versions = JsonSerializer.Deserialize<string[]>(json);
        }
        catch (JsonException exception)
        {
            throw new DownloaderException(DownloaderMessages.ManifestUnreadable(source, exception.Message));
        }

        // A JSON null literal deserializes to null and an empty array has length 0. Both are
        // reported as an empty manifest.
        if (versions is null || versions.Length == 0)
            throw new DownloaderException(DownloaderMessages.ManifestEmpty(source));

        foreach (string version in versions)
        {
            // TryParse is false for a null entry and for text such as "8.1.x". It accepts two to
            // four numeric parts, so "8.1" passes. The message names the offending entry.
            if (!Version.TryParse(version, out _))
                throw new DownloaderException(DownloaderMessages.ManifestInvalidVersion(source, version));
        }

        // Manifest ascending order is a precondition, not an enforced invariant: order-scanning
        // walks silently misbehave over a misordered manifest.
        return new VersionManifest(versions);
    }

    /// <summary>
    /// Returns the manifest index of the supplied version.
    /// </summary>
    /// <param name="version">The version to find.</param>
    /// <returns>The zero-based index, or -1 when absent.</returns>
    public int IndexOf(string version) => Array.IndexOf(_versions, version);

    /// <summary>
    /// Returns versions from the start to end index inclusive.
    /// </summary>
    /// <param name="startIndex">The first index.</param>
    /// <param name="endIndex">The last index.</param>
    public IReadOnlyList<string> Slice(int startIndex, int endIndex) => _versions[startIndex..(endIndex + 1)];

    /// <summary>
    /// Returns the newest versions in ascending order.
    /// </summary>
    /// <param name="count">The number of versions to return.</param>
    public IEnumerable<string> TakeLast(int count) => _versions.TakeLast(count);
}
