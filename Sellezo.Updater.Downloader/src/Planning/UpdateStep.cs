/*
 * An immutable pair of product versions forming one route entry. ToString formats both through
 * interpolation as "From -> To" for logging.
 */
namespace Sellezo.Updater.Downloader.Planning;

/// <summary>Describes one applied package and the logical position after it.</summary>
/// <param name="from">The platform version covered by the applied package.</param>
/// <param name="to">The logical platform position after applying the package.</param>
public sealed class UpdateStep(ProductVersion from, ProductVersion to)
{
    public ProductVersion From { get; } = from;
    public ProductVersion To { get; } = to;

    public override string ToString() => $"{From} -> {To}";
}
