/*
 * Immutable snapshots of IIS state that the server manager wrapper hands to the hosting code. They
 * record which sites and applications a pool serves, with their states, and the pool's bitness and
 * runtime version used to find the ASP.NET temp directory. Constructors reject null for required
 * names and collections and turn null optional values into empty ones, so readers need no null
 * checks on those members.
 */
using Microsoft.Web.Administration;

namespace Sellezo.Updater.Hosting
{
    /// <summary>
    /// What an IIS app pool currently runs - used to find a site that is served
    /// together with other sites and can't be stopped wholesale.
    /// </summary>
    public sealed class AppPoolUsageInfo
    {
        public AppPoolUsageInfo(ObjectState poolState, IReadOnlyCollection<AppPoolSiteState> sites, IReadOnlyCollection<IisApplicationInfo>? applications = null)
        {
            Sites = sites ?? throw new ArgumentNullException(nameof(sites));
            // Without applications, the nested-application check finds no others and lets the pool
            // stop.
            Applications = applications ?? Array.Empty<IisApplicationInfo>();
            PoolState = poolState;
        }

        public ObjectState PoolState { get; }

        public IReadOnlyCollection<AppPoolSiteState> Sites { get; }

        public IReadOnlyCollection<IisApplicationInfo> Applications { get; }
    }

    public sealed class IisApplicationInfo
    {
        public IisApplicationInfo(string siteName, string path, string physicalPath, string applicationPoolName)
        {
            SiteName = siteName ?? throw new ArgumentNullException(nameof(siteName));
            // The path is compared by prefix in the hosting code, for example "/shop", and null
            // becomes empty.
            Path = path ?? string.Empty;
            PhysicalPath = physicalPath ?? string.Empty;
            ApplicationPoolName = applicationPoolName ?? string.Empty;
        }

        public string SiteName { get; }

        public string Path { get; }

        public string PhysicalPath { get; }

        public string ApplicationPoolName { get; }
    }

    public sealed class AppPoolSiteState
    {
        public AppPoolSiteState(string siteName, ObjectState state)
        {
            SiteName = siteName ?? throw new ArgumentNullException(nameof(siteName));
            State = state;
        }

        public string SiteName { get; }

        public ObjectState State { get; }
    }

    public sealed class AspNetHostingInfo
    {
        public AspNetHostingInfo(string applicationPoolName, bool enable32BitAppOnWin64, string managedRuntimeVersion)
        {
            ApplicationPoolName = applicationPoolName ?? throw new ArgumentNullException(nameof(applicationPoolName));
            // The version must be non-null but may be empty, which the temp directory lookup
            // treats as v4.0.
            ManagedRuntimeVersion = managedRuntimeVersion ?? throw new ArgumentNullException(nameof(managedRuntimeVersion));
            Enable32BitAppOnWin64 = enable32BitAppOnWin64;
        }

        public string ApplicationPoolName { get; }

        public bool Enable32BitAppOnWin64 { get; }

        public string ManagedRuntimeVersion { get; }
    }
}
