/*
 * Holds an ordered list of source-to-target product versions and finds the target for a downloaded
 * product and version. The list comes from JSON text through Parse or, for Embedded, from a
 * resource in this assembly that is read once on first use. Lookups scan the entries in file order
 * and return the first one whose product and version both match, ignoring case.
 */
using System.Text.Json;

namespace Sellezo.Updater.Downloader.Planning;

/// <summary>
/// The ordered product/version relations shipped in the assembly, loaded as application data
/// from a JSON file instead of being typed again as source on every release.
/// </summary>
public sealed class ProductMapping
{
    /// <summary>
    /// The resource name of the embedded JSON file.
    /// </summary>
    private const string EmbeddedResourceName = "Sellezo.Updater.Downloader.Resources.mapping.json";

    /// <summary>
    /// Lazy runs LoadEmbedded on the first access to Embedded and keeps the result for the process;
    /// with the default thread-safety mode, an exception from loading is cached and thrown again on
    /// later accesses.
    /// </summary>
    private static readonly Lazy<ProductMapping> EmbeddedMapping = new(LoadEmbedded);

    /// <summary>
    /// Kept as an array, so file order is preserved and decides which match TryGetTarget finds
    /// first.
    /// </summary>
    private readonly (ProductVersion Source, ProductVersion Target)[] _entries;

    /// <summary>
    /// Initializes a new instance of the <see cref="ProductMapping"/> class with the given ordered
    /// relations.
    /// </summary>
    /// <param name="entries">The relations in file order; lookup returns the first match.</param>
    public ProductMapping(IEnumerable<(ProductVersion Source, ProductVersion Target)> entries)
    {
        ArgumentNullException.ThrowIfNull(entries);
        // Copies the input, so later changes to the caller's sequence do not affect the mapping.
        _entries = entries.ToArray();
    }

    /// <summary>
    /// The relations shipped in the assembly.
    /// </summary>
    public static ProductMapping Embedded => EmbeddedMapping.Value;

    /// <summary>
    /// Gets an empty mapping whose lookups always fail, for tests.
    /// </summary>
    public static ProductMapping Empty { get; } =
        new(Array.Empty<(ProductVersion Source, ProductVersion Target)>());

    /// <summary>
    /// All relations in file order.
    /// </summary>
    public IReadOnlyList<(ProductVersion Source, ProductVersion Target)> Entries => _entries;

    /// <summary>
    /// Loads the relations from a JSON document of the shape
    /// <c>[{ "source": { "product", "version" }, "target": { "product", "version" } }]</c>.
    /// </summary>
    /// <param name="json">The file content.</param>
    /// <returns>The parsed mapping.</returns>
    /// <exception cref="JsonException">When the document has a wrong shape.</exception>
    public static ProductMapping Parse(string json)
    {
        using var document = JsonDocument.Parse(json);
        // ToArray forces every entry to be read while the JsonDocument is still alive; the
        // deferred Select would otherwise read elements after the using has disposed the document.
        // A root that is not an array makes EnumerateArray throw.
        return new ProductMapping(document.RootElement.EnumerateArray().Select(entry => (
            Source: ReadPoint(entry, "source"),
            Target: ReadPoint(entry, "target"))).ToArray());
    }

    private static ProductMapping LoadEmbedded()
    {
        // A missing resource fails with InvalidOperationException, and through the Lazy above that
        // failure repeats on every later access.
        using var stream = typeof(ProductMapping).Assembly.GetManifestResourceStream(EmbeddedResourceName)
            ?? throw new InvalidOperationException($"Embedded resource '{EmbeddedResourceName}' is missing.");
        using var reader = new StreamReader(stream);
        return Parse(reader.ReadToEnd());
    }

    private static ProductVersion ReadPoint(JsonElement entry, string propertyName)
    {
        var point = entry.GetProperty(propertyName);
        // GetProperty throws KeyNotFoundException when a property is missing, and GetString
        // returns null for a JSON null, which ProductVersion accepts without checks.
        return new ProductVersion(point.GetProperty("product").GetString(), point.GetProperty("version").GetString());
    }

    /// <summary>
    /// Gets the first relation whose source matches the downloaded distribution.
    /// </summary>
    /// <param name="product">The downloaded distribution product.</param>
    /// <param name="version">The downloaded distribution version.</param>
    /// <param name="target">When the method returns, the migration point to reach; otherwise <see langword="null"/>.</param>
    /// <returns><see langword="true"/> when a relation matched; otherwise <see langword="false"/>.</returns>
    public bool TryGetTarget(string product, string version, out ProductVersion target)
    {
        // Both fields are compared without regard to case. When no entry matches, FirstOrDefault
        // yields null for this reference type, and the ! only silences the nullability warning.
        target = _entries
            .Where(entry => string.Equals(entry.Source.Version, version, StringComparison.OrdinalIgnoreCase)
                            && string.Equals(entry.Source.Product, product, StringComparison.OrdinalIgnoreCase))
            .Select(entry => entry.Target)
            .FirstOrDefault()!;

        return target is not null;
    }
}
