/*
 * Describes one package download request and its result. The request holds the work directory,
 * product, engine and application type, current and target version, locale, hub credentials and
 * skip switches. The result lists the local package directories and the number of steps run.
 * Neither type can change after construction: the request has init-only properties, and the result
 * has get-only properties set in its constructor.
 */
namespace Sellezo.Updater.Downloader;

/// <summary>
/// Strings left out of the object initializer stay null, every switch defaults to false, and
/// SkipVersions defaults to an empty list, not null.
/// </summary>
public sealed class DownloadRequest
{
    /// <summary>Working directory where downloaded packages are stored.</summary>
    public string WorkDirectory { get; init; }

    /// <summary>Product name matching hub folder structure.</summary>
    public string Product { get; init; }

    /// <summary>DB engine type, e.g. "MsSql", "PostgreSql".</summary>
    public string DbEngineType { get; init; }

    /// <summary>Application type, e.g. "NetFramework", "NetCore".</summary>
    public string ApplicationType { get; init; }

    /// <summary>Currently installed Sellezo version, e.g. "7.18.2.1469".</summary>
    public string CurrentVersion { get; init; }

    /// <summary>Target version to update to, e.g. "7.19.0.1475".</summary>
    public string TargetVersion { get; init; }

    /// <summary>Locale code, e.g. "en-US", "ru-RU".</summary>
    public string Locale { get; init; }

    /// <summary>Hub credentials (for authenticated sources).</summary>
    public string HubUser { get; init; }
    /// <summary>
    /// Paired with HubUser, and covered by the summary above it.
    /// </summary>
    public string HubPassword { get; init; }

    /// <summary>Skip downloading binary packages.</summary>
    public bool SkipBinary { get; init; }

    /// <summary>Skip downloading scenario packages.</summary>
    public bool SkipScenario { get; init; }

    /// <summary>Skip downloading resource kit.</summary>
    public bool SkipResKit { get; init; }

    /// <summary>Skip cumulative scenarios.</summary>
    public bool SkipCumulativeScenarios { get; init; }

    /// <summary>
    /// Defaults to false when left out, like the skip switches.
    /// </summary>
    public bool ExtendProduct { get; init; }

    /// <summary>Optional versions manifest URL.</summary>
    public string VersionsUrl { get; init; }

    /// <summary>Versions to skip during download.</summary>
    public IReadOnlyList<string> SkipVersions { get; init; } = Array.Empty<string>();
}

/// <summary>
/// StepCount alone decides NothingToDownload, so a result with directories but a step count of zero
/// still reports nothing to download.
/// </summary>
public sealed class DownloadResult
{
    /// <summary>Local directories containing downloaded packages.</summary>
    public IReadOnlyList<string> PackageDirectories { get; }

    /// <summary>Number of steps executed. Zero when up-to-date.</summary>
    public int StepCount { get; }

    /// <summary>True when no updates were found (already up-to-date).</summary>
    public bool NothingToDownload => StepCount == 0;

    /// <summary>
    /// stepCount is stored unchecked; a negative count is not zero, so it reads as something to
    /// download.
    /// </summary>
    public DownloadResult(IReadOnlyList<string> packageDirectories, int stepCount)
    {
        // A null list becomes an empty array, so PackageDirectories is never null and callers can
        // enumerate it without a check.
        PackageDirectories = packageDirectories ?? Array.Empty<string>();
        StepCount = stepCount;
    }
}
