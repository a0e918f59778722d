/*
 * Holds a machine's names and IP addresses as two read-only collections. Both must be non-null,
 * though either may be empty.
 */
using System.Net;

namespace Sellezo.Updater.Hosting
{
    /// <summary>
    /// A machine's own names and addresses.
    /// </summary>
    public sealed class LocalHostIdentity
    {
        public LocalHostIdentity(IReadOnlyCollection<string> names, IReadOnlyCollection<IPAddress> addresses)
        {
            // The collections are kept as passed, not copied.
            Names = names ?? throw new ArgumentNullException(nameof(names));
            Addresses = addresses ?? throw new ArgumentNullException(nameof(addresses));
        }

        public IReadOnlyCollection<string> Names { get; }

        public IReadOnlyCollection<IPAddress> Addresses { get; }
    }
}
