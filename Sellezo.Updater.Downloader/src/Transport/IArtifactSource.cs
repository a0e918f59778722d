namespace Sellezo.Updater.Downloader.Transport;

/// <summary>
/// The transfer of a downloaded update artifact to its destination file.
/// </summary>
public interface IArtifactSource : IDisposable
{
    /// <summary>
    /// Downloads a source into a destination file.
    /// </summary>
    /// <param name="source">The source reference.</param>
    /// <param name="target">The destination file path.</param>
    /// <param name="credentials">The credentials; null when anonymous.</param>
    void DownloadFile(string source, string target, HubCredentials? credentials);

    /// <summary>
    /// Downloads a source as text.
    /// </summary>
    /// <param name="source">The source reference.</param>
    public string DownloadString(string source);

    /// <summary>
    /// Determines whether a source is reachable.
    /// </summary>
    /// <param name="source">The source reference.</param>
    public bool Exists(string source);
}
