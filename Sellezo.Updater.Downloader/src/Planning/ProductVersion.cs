/*
 * Pairs a product name with a version string, as read from the mapping file and compared by
 * ProductMapping.TryGetTarget.
 */
namespace Sellezo.Updater.Downloader.Planning;

/// <summary>
/// A product name paired with one of its versions.
/// </summary>
public sealed class ProductVersion
{
    /// <summary>
    /// Initializes a new instance of the <see cref="ProductVersion"/> class.
    /// </summary>
    /// <param name="product">The product name.</param>
    /// <param name="version">The product version.</param>
    public ProductVersion(string product, string version)
    {
        // Stores the values without checks, so a JSON null from the mapping file arrives here as
        // null.
        Product = product;
        Version = version;
    }

    /// <summary>
    /// Gets the product name.
    /// </summary>
    public string Product { get; }

    /// <summary>
    /// Gets the product version.
    /// </summary>
    public string Version { get; }

    /// <inheritdoc />
    public override string ToString() => $"{Product} {Version}";
}
