/*
 * Gets manifest text from one of three places and hands it to VersionManifest.Parse, which
 * validates it and uses the source only in messages. A source without "://" is read as a local
 * path. A file: URI is converted to its local path and read the same way. Any other URI goes
 * through the injected artifact source as a string, so the text is never saved to disk.
 */
using Sellezo.Updater.Downloader.Transport;

namespace Sellezo.Updater.Downloader.Planning;

/// <summary>
/// Resolves the manifest from a local file or a remote source without writing to disk.
/// </summary>
public sealed class VersionManifestSource(IArtifactSource artifacts, IUpdaterLogger logger)
{
    private readonly IArtifactSource _artifacts = artifacts ?? throw new ArgumentNullException(nameof(artifacts));
    private readonly IUpdaterLogger _logger = logger ?? throw new ArgumentNullException(nameof(logger));

    /// <summary>
    /// Checks existence first so that a missing path raises the typed not-found error. Other read
    /// failures from File.ReadAllText are not caught here.
    /// </summary>
    private static string ReadLocalFile(string path)
    {
        if (!File.Exists(path))
            throw new DownloaderException(DownloaderMessages.ManifestFileNotFound(path));

        return File.ReadAllText(path);
    }

    private string ReadRemote(string source)
    {
        // A file: URI is read directly instead of through the content transport.
        if (Uri.TryCreate(source, UriKind.Absolute, out Uri? uri) && uri.IsFile)
            return ReadLocalFile(uri.LocalPath);

        // Reached for every absolute URI that is not file:, and also for a "://" source that
        // Uri.TryCreate rejects.
        return _artifacts.DownloadString(source);
    }

    /// <summary>
    /// Determines whether the manifest source should be downloaded rather than read directly from the local file system.
    /// </summary>
    /// <param name="source">The source reference.</param>
    /// <returns>True when the manifest source is a remote URI; otherwise, false.</returns>
    public static bool IsRemote(string source) => source.Contains("://", StringComparison.Ordinal);

    /// <summary>
    /// Loads and validates a manifest document from a path or from a URI supported by the content transport.
    /// </summary>
    /// <param name="source">The source reference.</param>
    /// <returns>The parsed manifest.</returns>
    public VersionManifest Load(string source)
    {
        _logger.WriteLineInfo(DownloaderMessages.GetKnownVersions(source));
        string json = IsRemote(source) ? ReadRemote(source) : ReadLocalFile(source);
        return VersionManifest.Parse(json, source);
    }
}
