/*
 * Wraps a ServerManager behind adapter interfaces, so sites and application pools are reached
 * without the concrete types. A name lookup returns null for a missing site or pool rather than an
 * empty adapter. Disposing the adapter disposes the wrapped ServerManager.
 */
using Microsoft.Web.Administration;

namespace Sellezo.Updater.Hosting
{
    internal sealed class ServerManagerAdapter : IServerManagerAdapter, IDisposable
    {
        private readonly ServerManager _inner;

        public ServerManagerAdapter(ServerManager inner)
        {
            _inner = inner ?? throw new ArgumentNullException(nameof(inner));
        }

        public ISiteAdapter GetSite(string name)
        {
            var site = _inner.Sites[name];
            return site == null ? null : new SiteAdapter(site);
        }

        public IApplicationPoolAdapter GetApplicationPool(string name)
        {
            var appPool = _inner.ApplicationPools[name];
            return appPool == null ? null : new ApplicationPoolAdapter(appPool);
        }

        public IReadOnlyCollection<ISiteAdapter> GetSites()
        {
            // Materialized to an array so callers get a fixed snapshot.
            return _inner.Sites.Select(site => (ISiteAdapter)new SiteAdapter(site)).ToArray();
        }

        public void Dispose() => _inner.Dispose();
    }
}
