/*
 * Holds the download source URLs and the retry, timeout and user-agent settings for package
 * downloads. Every setting except the URLs has a default.
 */
namespace Sellezo.Updater.Downloader;

/// <summary>
/// A plain mutable settings object; URLs left unset are null rather than empty, and
/// UpdaterCoreOptions falls back to a new instance with exactly these defaults.
/// </summary>
public sealed class DownloaderSettings
{
    /// <summary>Hub release feed base URL.</summary>
    public string HubReleasesUrl { get; set; }

    /// <summary>Resource-kit base URL.</summary>
    public string ResKitUrl { get; set; }

    /// <summary>Third-party delivery URL.</summary>
    public string DeliveryUrl { get; set; }

    /// <summary>Optional versions manifest URL.</summary>
    public string VersionManifestUrl { get; set; }

    /// <summary>Maximum number of download attempts before giving up. Default 5.</summary>
    public int MaxAttempts { get; set; } = 5;

    /// <summary>Initial retry delay in seconds. Default 2.</summary>
    public int InitialRetryDelaySeconds { get; set; } = 2;

    /// <summary>Timeout waiting for response headers in seconds. Default 600 (10 min).</summary>
    public int ResponseTimeoutSeconds { get; set; } = 600;

    /// <summary>Timeout for reading/writing individual data blocks in seconds. Default 300 (5 min).</summary>
    public int ReadWriteTimeoutSeconds { get; set; } = 300;

    /// <summary>HTTP User-Agent sent with all requests.</summary>
    public string UserAgent { get; set; } = "Sellezo-Downloader/1.0";
}
