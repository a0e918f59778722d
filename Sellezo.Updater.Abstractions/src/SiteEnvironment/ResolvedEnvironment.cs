/*
 * Holds the outcome of resolving a site's environment: each value with its origin and problem,
 * plus the chosen directories, version, database, credentials and hosting settings. All members
 * are init-only. GetProblems narrows the values to the unresolved ones a given usage needs.
 */
namespace Sellezo.Updater.SiteEnvironment
{
    public sealed class ResolvedEnvironment
    {
        public IReadOnlyList<EnvironmentValue> Values { get; init; } = [];
        public string WebRootDirectory { get; init; }
        public string WorkDirectory { get; init; }
        public string InstallPackagesPath { get; init; }
        /// <summary>
        /// Nullable, so null means undetermined, which is distinct from NetFramework, the zero
        /// value.
        /// </summary>
        public Configuration.ApplicationType? ApplicationType { get; init; }
        public string Version { get; init; }
        public System.Version SiteVersion { get; init; }
        public string DbEngineType { get; init; }
        public string ConnectionString { get; init; }
        public string SiteConnectionString { get; init; }
        public string CurrentSchemaName { get; init; }
        public string DbServer { get; init; }
        public string Database { get; init; }
        public string UserName { get; init; }
        public string Password { get; init; }
        /// <summary>
        /// Null means the hosting type is unknown, not IIS.
        /// </summary>
        public Hosting.HostingType? HostingType { get; init; }
        public string WebServer { get; init; }
        public string SiteName { get; init; }
        public string ApplicationPoolName { get; init; }
        public string IisApplicationPath { get; init; }
        public string KestrelPorts { get; init; }
        public string WCConnectionTimeout { get; init; }

        /// <summary>
        /// Matches on any shared flag bit, so Update | Database returns problems needed by either,
        /// and None always returns an empty array. Example: a value required for Download is
        /// returned for Download but not for Update.
        /// </summary>
        public IReadOnlyList<EnvironmentValue> GetProblems(EnvironmentUsage usage) =>
            Values.Where(value => !value.IsResolved && (value.RequiredFor & usage) != 0).ToArray();
    }
}
