/*
 * Picks the scenario archive token for a version range by asking the hub which archives exist.
 * Resolve tries the exact token first, then the token for the target's minor version, each through
 * Exists. Exists builds the full address with ArtifactUrlBuilder and the engine token, and it
 * caches every answer under that address. A check that fails throws from IArtifactSource.Exists
 * and is not cached, so a later call checks again.
 */
using Sellezo.Updater.Downloader.Naming;
using Sellezo.Updater.Downloader.Transport;

namespace Sellezo.Updater.Downloader.Planning;

/// <summary>
/// Decides which scenario archive a version range should use, and remembers per address which
/// archives the hub offers.
///
/// <para>
/// Resolution tries:
/// </para>
///
/// <list type="number">
/// <item><description>the exact archive for the range the user asked for, or for the target version alone when both versions are equal;</description></item>
/// <item><description>the archive for the target minor version.</description></item>
/// </list>
///
/// <para>
/// When neither exists, the exact token is returned.
/// </para>
/// </summary>
public sealed class ScenarioArchiveResolver
{
    private readonly ArtifactUrlBuilder _urls;
    private readonly string _dbEngineToken;
    private readonly IArtifactSource _artifacts;
    private readonly IUpdaterLogger _logger;
    /// <summary>
    /// Keyed by the full archive address, compared ordinally, and kept for the lifetime of this
    /// resolver.
    /// </summary>
    private readonly Dictionary<string, bool> _probes = new(StringComparer.Ordinal);

    /// <summary>
    /// Initializes a new instance of the <see cref="ScenarioArchiveResolver"/> class.
    /// </summary>
    /// <param name="urls">The builder for hub archive addresses.</param>
    /// <param name="dbEngineToken">The database engine URL token.</param>
    /// <param name="artifacts">The artifact source, probed for scenario archives.</param>
    /// <param name="logger">The logger for the resolution trace.</param>
    /// <exception cref="ArgumentNullException">When any argument is <see langword="null"/>.</exception>
    public ScenarioArchiveResolver(ArtifactUrlBuilder urls, string dbEngineToken, IArtifactSource artifacts, IUpdaterLogger logger)
    {
        _urls = urls ?? throw new ArgumentNullException(nameof(urls));
        _dbEngineToken = dbEngineToken ?? throw new ArgumentNullException(nameof(dbEngineToken));
        _artifacts = artifacts ?? throw new ArgumentNullException(nameof(artifacts));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Builds the underscore token a cumulative url and a scenario entry are keyed on.
    /// </summary>
    /// <param name="versionFrom">The version already installed.</param>
    /// <param name="versionTo">The version to install.</param>
    /// <returns>The cumulative token, for example <c>8.3.0_8.4.1</c>.</returns>
    private static string GetCumulativeToken(string versionFrom, string versionTo) =>
        $"{versionFrom}_{versionTo}";

    /// <summary>
    /// Tells whether the hub offers an archive under the given scenario token. The answer is
    /// remembered per address, so resolution probes each archive at most once per run.
    /// </summary>
    /// <param name="scenarioToken">The scenario token to probe.</param>
    /// <returns><see langword="true"/> when the hub reports an existing archive.</returns>
    public bool Exists(string scenarioToken)
    {
        // The engine token is part of the address, so the same scenario token checked for another
        // engine is a separate cache entry.
        string url = _urls.GetScenarioUrl(scenarioToken, _dbEngineToken);

        // A cached answer returns without a network request and without repeating the log line.
        if (_probes.TryGetValue(url, out bool cached))
        {
            return cached;
        }

        // Can throw DownloaderException after all attempts fail; the line that caches the answer
        // is then skipped.
        bool exists = _artifacts.Exists(url);
        _probes[url] = exists;
        _logger.WriteLineInfo(DownloaderMessages.ScenarioExistence(url, exists));
        return exists;
    }

    /// <summary>
    /// Probes the cumulative archive published for two exact versions. The verbose log line is
    /// emitted by <see cref="Exists"/> with the full address.
    /// </summary>
    /// <param name="versionFrom">The source version.</param>
    /// <param name="versionTo">The target version.</param>
    /// <returns><see langword="true"/> when the hub publishes the pair.</returns>
    public bool CumulativeScenarioExists(string versionFrom, string versionTo) =>
        Exists(GetCumulativeToken(versionFrom, versionTo));

    /// <summary>
    /// Resolves the scenario token whose archive should be used for an installation range.
    /// </summary>
    /// <param name="versionFrom">The source version.</param>
    /// <param name="versionTo">The target version.</param>
    /// <returns>The scenario token to plan the stages from.</returns>
    public string Resolve(string versionFrom, string versionTo)
    {
        // Equal versions, compared ignoring case, give the target version alone; for example,
        // 8.3.0 and 8.4.1 give 8.3.0_8.4.1, while 8.4.1 and 8.4.1 give 8.4.1.
        string exactToken = string.Equals(versionFrom, versionTo, StringComparison.OrdinalIgnoreCase)
            ? versionTo
            : GetCumulativeToken(versionFrom, versionTo);

        // The exact token is checked first, so its log line always comes before any fallback
        // check.
        if (Exists(exactToken))
        {
            return Resolved(exactToken, versionFrom, versionTo);
        }

        // Fall back to the archive published for the target's minor version.
        string minor = VersionTokens.ToMinor(Version.Parse(versionTo));
        // Skips the second check when the minor token equals the exact token, because that address
        // was already checked. Version.Parse runs only on this path and throws FormatException for
        // a target version it cannot parse.
        if (!string.Equals(minor, exactToken, StringComparison.OrdinalIgnoreCase) && Exists(minor))
        {
            return Resolved(minor, versionFrom, versionTo);
        }

        // Neither archive was found; the exact token is returned as it stands.
        return exactToken;
    }

    /// <summary>
    /// Logs which token was chosen for the range and returns it, so both successful branches of
    /// Resolve share one trace line.
    /// </summary>
    private string Resolved(string scenarioToken, string versionFrom, string versionTo)
    {
        _logger.WriteLineInfo(DownloaderMessages.ScenarioResolved(scenarioToken, versionFrom, versionTo));
        return scenarioToken;
    }
}
