/*
 * Turns an installed version and product into an ordered list of update steps over the version
 * manifest. Plan first asks GetIntervalVersions for the manifest slice from the installed version
 * to the target. GetIntervalProductVersions then walks that slice, letting the product mapping
 * change the product or jump ahead at each link, and it rejects loops. The resulting chain becomes
 * steps in one of two ways: one step per version minus the manually skipped ones, or
 * GetCumulativeSteps, which jumps between major versions whenever the injected predicate reports a
 * cumulative scenario for that pair. The manifest, mapping, predicate and logger are set at
 * construction and only read afterwards.
 */
using System.Text.RegularExpressions;
using Sellezo.Updater.Downloader.Naming;

namespace Sellezo.Updater.Downloader.Planning;

/// <summary>Plans product updates as manifest version intervals.</summary>
public sealed partial class UpdatePathPlanner
{
    /// <summary>
    /// Caps how many of the newest manifest versions are listed in the error raised when a target
    /// cannot be resolved.
    /// </summary>
    private const int LatestKnownVersionsShown = 5;

    private readonly VersionManifest _manifest;
    private readonly ProductMapping _mapping;
    /// <summary>
    /// Called with a source and a destination version, both major. A true result lets
    /// GetCumulativeSteps replace every link between them with one step.
    /// </summary>
    private readonly Func<string, string, bool> _cumulativeScenarioExists;
    private readonly IUpdaterLogger _logger;

    /// <summary>
    /// Initializes a new instance of the <see cref="UpdatePathPlanner"/> class.
    /// </summary>
    /// <param name="manifest">The global platform version manifest.</param>
    /// <param name="mapping">The local version-to-product mapping.</param>
    /// <param name="cumulativeScenarioExists">Whether a cumulative scenario is known to exist on the Delivery storage.</param>
    /// <param name="logger">The updater logger.</param>
    public UpdatePathPlanner(
        VersionManifest manifest,
        ProductMapping mapping,
        Func<string, string, bool> cumulativeScenarioExists,
        IUpdaterLogger logger)
    {
        _manifest = manifest ?? throw new ArgumentNullException(nameof(manifest));
        _mapping = mapping ?? throw new ArgumentNullException(nameof(mapping));
        _cumulativeScenarioExists = cumulativeScenarioExists ?? throw new ArgumentNullException(nameof(cumulativeScenarioExists));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Accepts exactly two dot-separated digit groups such as "8.1". The last argument is a
    /// one-second match timeout.
    /// </summary>
    [GeneratedRegex(@"^\d+\.\d+$", RegexOptions.CultureInvariant, 1000)]
    private static partial Regex TwoPartVersionPattern();

    /// <summary>
    /// Parses the text, so a malformed version throws. A two-part version such as "8.1" has no
    /// build number (Build is -1), so it never counts as major.
    /// </summary>
    private static bool IsMajor(string version) => VersionTokens.IsMajor(Version.Parse(version));

    /// <summary>
    /// A mapping entry for the current product and version wins; it may change the product, jump
    /// several versions ahead or stay on the same version. Otherwise the product carries over to
    /// the next interval version. The caller's loop condition keeps currentIndex + 1 in range.
    /// </summary>
    private (ProductVersion, int) GetNextVersion(IReadOnlyList<string> versions, ProductVersion current, int currentIndex)
    {
        if (_mapping.TryGetTarget(current.Product, current.Version, out var mapped))
        {
            var mappedIndex = IndexOf(versions, mapped.Version);
            // A mapped version absent from the interval gives -1 and fails this test, as does one
            // earlier than the current position. An equal index passes, and the caller's
            // visited-link set stops it from repeating forever.
            if (mappedIndex < currentIndex)
                throw new DownloaderException(
                    DownloaderMessages.MappingTargetOutsideInterval(current.Product, current.Version, mapped.Product, mapped.Version));

            return (mapped, mappedIndex);
        }

        return (new ProductVersion(current.Product, versions[currentIndex + 1]), currentIndex + 1);
    }

    private static string GetLinkKey(ProductVersion link) => link.Product + "@" + link.Version;

    /// <summary>
    /// Ordinal, case-sensitive linear search over an interval list, returning the first match or
    /// -1.
    /// </summary>
    private static int IndexOf(IReadOnlyList<string> versions, string version)
    {
        for (int index = 0; index < versions.Count; index++)
            if (string.Equals(versions[index], version, StringComparison.Ordinal))
                return index;

        return -1;
    }

    /// <summary>
    /// Resolves the manifest index of the target version.
    /// </summary>
    /// <param name="targetVersion">The target version, exact or its two-part "Major.Minor" prefix.</param>
    /// <returns>The manifest index of the target version.</returns>
    public int ResolveTargetVersionIndex(string targetVersion)
    {
        // An exact match is tried first and is case-sensitive, so a manifest entry written in two
        // parts resolves to itself rather than to the newest build on its line.
        int exactIndex = _manifest.IndexOf(targetVersion);
        if (exactIndex != -1)
            return exactIndex;

        // A two-part "Major.Minor" target is a platform line rather than a concrete build, so
        // it resolves to the newest manifest version on that line, relying on the manifest's
        // ascending order.
        if (TwoPartVersionPattern().IsMatch(targetVersion))
        {
            // The trailing dot keeps "8.1" from matching 8.10.x builds. With a manifest of 8.1.0,
            // 8.1.2, 8.2.0, the backward scan returns index 1.
            string prefix = targetVersion + ".";
            for (int index = _manifest.Count - 1; index >= 0; index--)
            {
                if (_manifest[index].StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    return index;
            }
        }

        // Reached for an unknown exact version, for text that is neither exact nor two-part, and
        // for a two-part line with no build in the manifest.
        throw new DownloaderException(DownloaderMessages.TargetVersionNotFound(targetVersion, _manifest.TakeLast(LatestKnownVersionsShown)));
    }

    /// <summary>
    /// Returns the manifest versions of the update interval [current, target].
    /// </summary>
    /// <param name="currentVersion">The installed version.</param>
    /// <param name="extendProduct">Whether the target may be the current version.</param>
    /// <param name="targetVersion">The target version; latest when empty.</param>
    /// <returns>An empty sequence when the target is the current version.</returns>
    public IReadOnlyList<string> GetIntervalVersions(string currentVersion, bool extendProduct, string targetVersion)
    {
        if (string.IsNullOrWhiteSpace(currentVersion))
            throw new DownloaderException(DownloaderMessages.CurrentVersionMissing);

        // An empty target means the last manifest entry. The target is resolved before the current
        // version is looked up, so a bad target is reported even when the current version is also
        // unknown.
        int targetIndex = string.IsNullOrWhiteSpace(targetVersion) ? _manifest.Count - 1 : ResolveTargetVersionIndex(targetVersion);
        int currentIndex = _manifest.IndexOf(currentVersion);
        if (currentIndex == -1)
            throw new DownloaderException(DownloaderMessages.CurrentVersionNotFound(currentVersion));
        // Example: with a manifest of 8.0.0, 8.1.0, 8.1.2, current 8.1.0 and target "8.0", the
        // target resolves to index 0 and the call fails here.
        if (targetIndex < currentIndex)
            throw new DownloaderException(DownloaderMessages.TargetVersionOlderThanCurrent(targetVersion, currentVersion));

        // Both ends are included. In that manifest, current 8.0.0 and target 8.1.2 give all three
        // versions, starting with the installed one.
        if (targetIndex > currentIndex)
            return _manifest.Slice(currentIndex, targetIndex);

        // The target equals the current version. With extendProduct, a one-element interval is
        // returned so the planner can still produce a same-version step.
        if (extendProduct)
            return [currentVersion];

        // The warning separates an implicit latest target, meaning nothing newer exists, from an
        // explicit target equal to the installed version. Either way the interval is empty.
        _logger.WriteLineWarning(string.IsNullOrWhiteSpace(targetVersion)
            ? DownloaderMessages.NoMoreVersions(currentVersion)
            : DownloaderMessages.TargetEqualsCurrent(targetVersion, currentVersion));

        return [];
    }

    /// <summary>
    /// Resolves the product of every manifest version in the update interval [current, target],
    /// following the mapping at each step.
    /// </summary>
    /// <param name="currentVersion">The installed version.</param>
    /// <param name="product">The installed product.</param>
    /// <param name="extendProduct">Whether the target may be the current version.</param>
    /// <param name="targetVersion">The target version; latest when empty.</param>
    /// <returns>Versions with their resolved products, oldest first.</returns>
    public IReadOnlyList<ProductVersion> GetIntervalProductVersions(
        string currentVersion,
        string product,
        bool extendProduct,
        string targetVersion)
    {
        // Throws for an unknown current version or target before any walk starts.
        IReadOnlyList<string> intervalVersions = GetIntervalVersions(currentVersion, extendProduct, targetVersion);

        // The installed product and version always form the first element, so the result is never
        // empty, even for an empty interval.
        var current = new ProductVersion(product, currentVersion);
        List<ProductVersion> result = [current];
        // Track consumed links (manifest version + changed product), not versions. Keying on
        // the version alone would treat a legitimate repeat of the same version under a new
        // product (a product switch back onto that version) as a mapping cycle. Reaching the
        // exact same link again means the mapping has actually looped.
        HashSet<string> visitedLinks = new(StringComparer.OrdinalIgnoreCase) { GetLinkKey(current) };

        // The interval starts with the current version, so this is 0 for a non-empty interval. It
        // is -1 for an empty one, which makes the loop condition false at once.
        int previousIndex = IndexOf(intervalVersions, currentVersion);
        // Each pass appends one link. A mapping jump moves previousIndex by more than one, so the
        // versions it passes over never appear in the result.
        while (previousIndex + 1 < intervalVersions.Count)
        {
            (current, int nextIndex) = GetNextVersion(intervalVersions, current, previousIndex);

            if (!visitedLinks.Add(GetLinkKey(current)))
                throw new DownloaderException(DownloaderMessages.MappingCycle(current.Product, current.Version));

            result.Add(current);
            previousIndex = nextIndex;
        }

        return result;
    }

    /// <summary>
    /// Builds the step for every manifest version in the interval, except versions skipped manually.
    /// </summary>
    /// <param name="versions">Versions in the interval, with products.</param>
    /// <param name="skipVersions">Versions skipped manually; comparison is case-insensitive.</param>
    /// <returns>Steps from the start version to the last non-skipped version.</returns>
    public static IReadOnlyList<UpdateStep> GetVersionSteps(
        IReadOnlyList<ProductVersion> versions,
        IReadOnlyCollection<string>? skipVersions)
    {
        ArgumentNullException.ThrowIfNull(versions);

        // A null skip list behaves as an empty one.
        skipVersions ??= [];
        List<UpdateStep> steps = [];
        // Element 0 is the installed version and never becomes a step. Each later link yields a
        // step whose From and To are both that link.
        for (int index = 0; index < versions.Count - 1; index++)
        {
            ProductVersion version = versions[index + 1];
            // Only version text is compared, so a skip removes every link at that version whatever
            // its product. Example: P 8.0.0, P 8.1.0, Q 8.1.0, Q 8.2.0 with 8.1.0 skipped leaves
            // the single step for Q 8.2.0.
            if (!skipVersions.Contains(version.Version, StringComparer.OrdinalIgnoreCase))
                steps.Add(new UpdateStep(version, version));
        }

        return steps;
    }

    /// <summary>
    /// Finds the next major version after <paramref name="startIndex"/>.
    /// </summary>
    public static int GetFirstMajorVersionIndex(IReadOnlyList<ProductVersion> versions, int startIndex)
    {
        ArgumentNullException.ThrowIfNull(versions);

        // Scans from startIndex itself, clamping a negative start to 0. Returns -1 when no element
        // from there has build number 0.
        for (int index = Math.Max(startIndex, 0); index < versions.Count; index++)
        {
            if (IsMajor(versions[index].Version))
                return index;
        }

        return -1;
    }

    /// <summary>
    /// Builds a route that uses cumulative scenarios wherever they exist and atomic scenarios elsewhere.
    /// </summary>
    /// <param name="versions">Versions in the interval, with products.</param>
    public IReadOnlyList<UpdateStep> GetCumulativeSteps(IReadOnlyList<ProductVersion> versions)
    {
        ArgumentNullException.ThrowIfNull(versions);

        List<UpdateStep> result = [];
        // The index advances inside the body: by one for an atomic step, or straight to the next
        // major for a cumulative one. The last element is only ever a destination.
        for (int index = 0; index < versions.Count - 1;)
        {
            ProductVersion from = versions[index];
            // Only a major version can start a cumulative step.
            if (IsMajor(from.Version))
            {
                int majorIndex = GetFirstMajorVersionIndex(versions, index + 1);
                // The search starts at index + 1, so majorIndex is either -1 or at least 1, and
                // the positive test means a later major exists. Example: 8.0.0, 8.0.3, 8.1.0,
                // 8.1.2 with a scenario for 8.0.0 to 8.1.0 give one step 8.0.0 -> 8.1.0, then an
                // atomic step to 8.1.2.
                if (majorIndex > 0 && _cumulativeScenarioExists(from.Version, versions[majorIndex].Version))
                {
                    result.Add(new UpdateStep(from, versions[majorIndex]));
                    // Continuing from the reached major lets it start another cumulative step if a
                    // scenario covers the next pair of majors.
                    index = majorIndex;
                    continue;
                }
            }

            // Without a qualifying scenario, the next link becomes a same-version step, built the
            // same way as in GetVersionSteps.
            ProductVersion to = versions[index + 1];
            result.Add(new UpdateStep(to, to));
            index++;
        }

        return result;
    }

    /// <summary>
    /// Builds the install route; the scenario file directs itself, so the route is a list of steps for logging.
    /// </summary>
    public IReadOnlyList<UpdateStep> Plan(
        string currentVersion,
        string product,
        IReadOnlyCollection<string>? skipVersions,
        bool skipCumulativeScenarios,
        bool extendProduct,
        string targetVersion)
    {
        IReadOnlyList<ProductVersion> versions = GetIntervalProductVersions(currentVersion, product, extendProduct, targetVersion);

        _logger.WriteLineInfo(DownloaderMessages.SkipCumulativeScenarios(skipCumulativeScenarios));
        IReadOnlyList<UpdateStep> steps;
        // Skip versions only reach the step-by-step route. The cumulative route never consults
        // them.
        if (skipCumulativeScenarios)
        {
            _logger.WriteLineInfo(DownloaderMessages.BuildStepScenarios);
            steps = GetVersionSteps(versions, skipVersions);
        }
        else
        {
            _logger.WriteLineInfo(DownloaderMessages.BuildCumulativeScenarios);
            steps = GetCumulativeSteps(versions);
        }

        // Steps are empty when an extended product stays on its current version, and also when
        // every version was skipped. In both cases a single same-version step for the installed
        // product is returned.
        if (extendProduct && steps.Count == 0)
        {
            _logger.WriteLineInfo(DownloaderMessages.ExtendProductSameVersionStep(currentVersion));
            ProductVersion current = new(product, currentVersion);
            steps = [new UpdateStep(current, current)];
        }

        return steps;
    }
}
