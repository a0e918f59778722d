/*
 * Reads the product catalog, a JSON array of names in knownProducts.json inside
 * ConfigurationDirectory, and checks it before it is used. Load raises one typed error for a read
 * or JSON failure, a null or empty list, a null name or one with characters outside letters,
 * digits and underscore, or a duplicate that ignores case, checked in that order.
 * TryGetCanonicalName then maps user input onto the catalog's own spelling.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Sellezo.Updater.Downloader.Naming;

/// <summary>
/// Loads and validates the authoritative product catalog that drives product discovery and
/// name resolution.
/// </summary>
public static partial class KnownProducts
{
    /// <summary>
    /// Mutable static state read on every Load call. The default "." resolves against the process's
    /// current directory.
    /// </summary>
    public static string ConfigurationDirectory { get; set; } = ".";
    private const string FileName = "knownProducts.json";

    // A product surfaces as a component URI and package file name unencoded, so it is held
    // to a token that needs neither encoding nor normalization.
    [GeneratedRegex(@"^[A-Za-z0-9_]+$")]
    private static partial Regex ProductNamePattern();

    private static DownloaderException Unreadable(string path, string reason) =>
        new(DownloaderMessages.KnownProductsUnreadable(path, reason));

    /// <summary>
    /// Loads and validates the catalog in the configured directory.
    /// </summary>
    public static IReadOnlyList<string> Load()
    {
        string path = Path.Combine(ConfigurationDirectory, FileName);

        string[]? products;
        try
        {
            products = JsonSerializer.Deserialize<string[]>(File.ReadAllText(path));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            throw Unreadable(path, exception.Message);
        }

        if (products is null || products.Length == 0)
            throw Unreadable(path, "the list is empty");

        // FindIndex reports the first failing position. Interpolating a null entry prints it as an
        // empty name.
        int invalid = Array.FindIndex(products, product => product is null || !ProductNamePattern().IsMatch(product));
        if (invalid >= 0)
            throw Unreadable(path, $"invalid product name '{products[invalid]}'");

        // Grouping ignores case, so "Sales" and "SALES" count as one product, and the key reported
        // is the first spelling seen.
        string? duplicate = products.GroupBy(product => product, StringComparer.OrdinalIgnoreCase)
            .FirstOrDefault(group => group.Count() > 1)?.Key;
        if (duplicate is not null)
            throw Unreadable(path, $"the product '{duplicate}' is listed more than once");

        // The array keeps its original spelling, which TryGetCanonicalName later hands back.
        return products;
    }

    /// <summary>
    /// Resolves a product name to its catalog entry, case-insensitively.
    /// </summary>
    public static bool TryGetCanonicalName(IReadOnlyList<string> products, string product, out string? canonicalName)
    {
        // Input is trimmed and compared ignoring case, and the out value takes the catalog's
        // spelling: " sales" maps to "Sales". Null input gives false.
        string? candidate = product?.Trim();
        canonicalName = products.FirstOrDefault(
            name => string.Equals(name, candidate, StringComparison.OrdinalIgnoreCase));
        return canonicalName is not null;
    }
}
