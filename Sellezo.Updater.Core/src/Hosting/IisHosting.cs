/*
 * Stops and starts an application's IIS hosting around an update and clears its temporary ASP.NET
 * compilation directories, all through a server manager wrapper. Nothing happens unless the host's
 * provider opts in. For a site root, Stop stops the site, then stops the pool only when no other
 * running site uses it, then clears the temp directories. For a nested application, Stop stops
 * only the pool and throws when the pool serves live applications elsewhere. Start starts the pool
 * and, for a site root, the site. Any state change that does not reach the wanted state throws.
 */
namespace Sellezo.Updater.Hosting
{
    public class IisHosting : BaseHosting
    {
        private const int DefaultStopAppPoolTries = 10;
        private const int MinStopAppPoolTries = 1;
        private const int MaxStopAppPoolTries = 50;
        private const string AspNetTempDirectoryName = "Temporary ASP.NET Files";

        // Off by default: the host opts in explicitly.
        public static Func<bool> ManageHostingProvider { get; set; } = () => false;

        public static Func<int> GetStopAppPoolTries { get; set; } = () => DefaultStopAppPoolTries;

        /// <summary>
        /// The provider is evaluated on every Start and Stop, so its answer may change between
        /// calls.
        /// </summary>
        private static bool ManageHosting => ManageHostingProvider();

        /// <summary>
        /// The value is read on each pool stop and clamped, so 0 becomes 1 and 100 becomes 50.
        /// </summary>
        private static int StopAppPoolTries => Math.Clamp(GetStopAppPoolTries(), MinStopAppPoolTries, MaxStopAppPoolTries);

        private readonly IServerManagerWrapper _serverManagerWrapper;

        /// <summary>
        /// A supplied wrapper replaces the server calls, while the public constructor builds the
        /// default wrapper.
        /// </summary>
        protected IisHosting(ISiteInfo siteInfo, IServerManagerWrapper serverManagerWrapper) : base(siteInfo)
        {
            _serverManagerWrapper = serverManagerWrapper ?? throw new ArgumentNullException(nameof(serverManagerWrapper));
        }

        public IisHosting(ISiteInfo siteInfo) : base(siteInfo)
        {
            _serverManagerWrapper = new ServerManagerWrapper();
        }

        private string WebServer => _siteInfo.WebServer;

        private string SiteName => _siteInfo.SiteName;

        private string ApplicationPoolName => _siteInfo.ApplicationPoolName;

        /// <summary>
        /// An empty path or "/" means the site root, and any other path is a nested application.
        /// </summary>
        private bool IsWebSiteRoot => string.IsNullOrEmpty(_siteInfo.IisApplicationPath) || _siteInfo.IisApplicationPath == "/";

        private void StartSite()
        {
            Logger.WriteLineDebug("Starting web site '" + SiteName + "'");
            var state = _serverManagerWrapper.StartSite(WebServer, SiteName);
            // The wrapper returns the resulting state, and anything but Started throws, including
            // a transient Starting.
            if (state.Equals(Microsoft.Web.Administration.ObjectState.Started))
            {
                Logger.WriteLineInfo("Starting web site '" + SiteName + "': successful");
            }
            else
            {
                throw new Exception($"Can't start web site '{SiteName}'. Web pool state = {state}");
            }
        }

        private void StopSite()
        {
            Logger.WriteLineDebug("Stopping web site '" + SiteName + "'");
            var state = _serverManagerWrapper.StopSite(WebServer, SiteName);
            if (state.Equals(Microsoft.Web.Administration.ObjectState.Stopped))
            {
                Logger.WriteLineInfo("Stopping web site '" + SiteName + "': successful");
            }
            else
            {
                throw new Exception($"Can't stop web site '{SiteName}'. Web pool state = {state}");
            }
        }

        private void StartAppPool()
        {
            Logger.WriteLineDebug("Starting app pool '" + ApplicationPoolName + "'");
            var state = _serverManagerWrapper.StartAppPool(WebServer, ApplicationPoolName);
            if (state.Equals(Microsoft.Web.Administration.ObjectState.Started))
            {
                Logger.WriteLineInfo("Starting app pool '" + ApplicationPoolName + "': successful");
            }
            else
            {
                throw new Exception($"Can't start app pool '{ApplicationPoolName}'. App pool state = {state}");
            }
        }

        private void StopAppPool()
        {
            Logger.WriteLineDebug("Stopping app pool '" + ApplicationPoolName + "'");
            // The clamped try count is handed to the wrapper with the stop request.
            var state = _serverManagerWrapper.StopAppPool(WebServer, ApplicationPoolName, StopAppPoolTries);
            if (state.Equals(Microsoft.Web.Administration.ObjectState.Stopped))
            {
                Logger.WriteLineInfo("Stopping app pool '" + ApplicationPoolName + "': successful");
            }
            else
            {
                throw new Exception($"Can't stop app pool '{ApplicationPoolName}'. App pool state = {state}");
            }
        }

        private bool IsAppPoolAlreadyStopped(AppPoolUsageInfo usage)
        {
            // A null usage counts as not stopped, so the caller goes on to stop the pool.
            if (usage?.PoolState != Microsoft.Web.Administration.ObjectState.Stopped)
            {
                return false;
            }
            Logger.WriteLineInfo("App pool '" + ApplicationPoolName + "' is already stopped");
            return true;
        }

        private string[] GetOtherActiveSiteNames(AppPoolUsageInfo usage)
        {
            if (usage == null)
            {
                return Array.Empty<string>();
            }
            // Site names compare case-insensitively, and any state other than Stopped counts as
            // active, Stopping included.
            return usage.Sites
                .Where(site => !string.Equals(site.SiteName, SiteName, StringComparison.OrdinalIgnoreCase))
                .Where(site => site.State != Microsoft.Web.Administration.ObjectState.Stopped)
                .Select(site => site.SiteName)
                .ToArray();
        }

        private bool BelongsToSite(IisApplicationInfo application)
        {
            if (!string.Equals(application.SiteName, SiteName, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            // Trimming the trailing slash makes "/shop/" match "/shop" and "/shop/api" but not
            // "/shopping".
            string updatedPath = _siteInfo.IisApplicationPath.TrimEnd('/');
            return string.Equals(application.Path, updatedPath, StringComparison.OrdinalIgnoreCase)
                || application.Path.StartsWith(updatedPath + "/", StringComparison.OrdinalIgnoreCase);
        }

        private string[] GetOtherActiveApplications(AppPoolUsageInfo usage)
        {
            // Applications whose site is stopped are ignored. Each remaining one is labelled as
            // the site name plus its path.
            var stoppedSites = usage.Sites
                .Where(site => site.State == Microsoft.Web.Administration.ObjectState.Stopped)
                .Select(site => site.SiteName)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            return usage.Applications
                .Where(application => !BelongsToSite(application))
                .Where(application => !stoppedSites.Contains(application.SiteName))
                .Select(application => "'" + application.SiteName + application.Path + "'")
                .ToArray();
        }

        private void StopNestedApplication()
        {
            var updatedApplication = "'" + SiteName + _siteInfo.IisApplicationPath + "'";
            var usage = _serverManagerWrapper.GetAppPoolUsage(WebServer, ApplicationPoolName);
            // When the pool is already stopped, Stop still clears the temp directories afterward.
            if (IsAppPoolAlreadyStopped(usage))
            {
                return;
            }
            // Any live application outside the updated one blocks the stop, even one in the same
            // site.
            string[] otherApplications = usage == null ? Array.Empty<string>() : GetOtherActiveApplications(usage);
            if (otherApplications.Length > 0)
            {
                throw new InvalidOperationException(
                    $"Can't stop {updatedApplication}: web site '{SiteName}' hosts other applications, " +
                    $"and application pool '{ApplicationPoolName}' also serves {string.Join(", ", otherApplications)}. " +
                    "Give the site its own application pool, or stop it yourself and run the update with the 'ManageHosting' feature disabled.");
            }
            Logger.WriteLineInfo($"Web site '{SiteName}' hosts other applications too: only the application pool of {updatedApplication} is stopped.");
            // The pool is dedicated to this application - no other site needs it served.
            StopAppPool();
        }

        private bool TryStopAppPool()
        {
            var usage = _serverManagerWrapper.GetAppPoolUsage(WebServer, ApplicationPoolName);
            if (IsAppPoolAlreadyStopped(usage))
            {
                return true;
            }
            // A null usage gives no other sites, so the pool is stopped.
            var otherSites = GetOtherActiveSiteNames(usage);
            if (otherSites.Length == 0)
            {
                StopAppPool();
                return true;
            }
            var otherSitesLabel = string.Join(", ", otherSites);
            Logger.WriteLineWarning($"Can't stop app pool '{ApplicationPoolName}': it hosts other active web sites ({otherSitesLabel}). " +
                $"Stopping the app pool is skipped, only web site '{SiteName}' is stopped. " +
                "Site files can stay locked by the shared worker process - move the site to a dedicated app pool if the update fails on locked files.");
            // False tells Stop that the shared worker process may still hold files, so cleanup
            // errors are tolerated.
            return false;
        }

        private static string GetFrameworkRootDirectory(bool enable32BitAppOnWin64)
        {
            // The registry InstallRoot wins when it names an existing directory. Otherwise the
            // path is built under the Windows directory, with Framework64 used only on a 64-bit OS
            // whose pool does not run 32-bit apps.
            var installRoot = GetFrameworkRootDirectoryFromRegistry(enable32BitAppOnWin64);
            if (!string.IsNullOrWhiteSpace(installRoot) && Directory.Exists(installRoot))
            {
                return installRoot;
            }
            var windowsDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            var frameworkDirectory = Environment.Is64BitOperatingSystem && !enable32BitAppOnWin64
                ? "Framework64"
                : "Framework";
            return Path.Combine(windowsDirectory, "Microsoft.NET", frameworkDirectory);
        }

        private static string GetFrameworkRootDirectoryFromRegistry(bool enable32BitAppOnWin64)
        {
            if (!OperatingSystem.IsWindows())
            {
                return null;
            }
            try
            {
                // The registry view follows the pool's bitness, so a 32-bit pool on 64-bit Windows
                // reads the 32-bit InstallRoot.
                var registryView = Environment.Is64BitOperatingSystem && !enable32BitAppOnWin64
                    ? Microsoft.Win32.RegistryView.Registry64
                    : Microsoft.Win32.RegistryView.Registry32;
                using var hklm = Microsoft.Win32.RegistryKey.OpenBaseKey(
                    Microsoft.Win32.RegistryHive.LocalMachine,
                    registryView);
                using var subKey = hklm.OpenSubKey(@"SOFTWARE\Microsoft\.NETFramework");
                return subKey?.GetValue("InstallRoot") as string;
            }
            catch (Exception)
            {
                // Any registry failure falls back to the built path.
                return null;
            }
        }

        private static string GetFrameworkVersionDirectory(string frameworkRootDirectory, string managedRuntimeVersion)
        {
            if (!Directory.Exists(frameworkRootDirectory))
            {
                return null;
            }
            // A blank runtime version means v4.0. Directories are matched by prefix, and the
            // highest parsable version wins, so with v4.0.1 and v4.0.30319 present, v4.0.30319 is
            // chosen. Unparsable names are dropped, and a missing root gives null.
            var normalizedRuntimeVersion = string.IsNullOrWhiteSpace(managedRuntimeVersion) ? "v4.0" : managedRuntimeVersion.Trim();
            return Directory.EnumerateDirectories(frameworkRootDirectory, "v*")
                .Select(path => new { Path = path, DirectoryName = Path.GetFileName(path) })
                .Where(item => !string.IsNullOrWhiteSpace(item.DirectoryName)
                    && item.DirectoryName.StartsWith(normalizedRuntimeVersion, StringComparison.OrdinalIgnoreCase))
                .Select(item => new { item.Path, Version = Version.TryParse(item.DirectoryName.TrimStart('v', 'V'), out var version) ? version : null })
                .Where(item => item.Version != null)
                .OrderByDescending(item => item.Version)
                .Select(item => item.Path)
                .FirstOrDefault();
        }

        private string[] GetTempDirectories()
        {
            // The web.config override wins over the app pool settings.
            string configured = _siteInfo.WebConfig?.SelectSingleNode("//location[@path='.']/system.web/compilation/@tempDirectory")?.Value
                ?? _siteInfo.WebConfig?.SelectSingleNode("//system.web/compilation/@tempDirectory")?.Value;
            if (!string.IsNullOrWhiteSpace(configured))
            {
                return new[] { configured };
            }
            var hostingInfo = _serverManagerWrapper.GetAspNetHostingInfo(WebServer, SiteName, _siteInfo.WebRootDirectory, ApplicationPoolName);
            var frameworkDirectory = GetFrameworkVersionDirectory(GetFrameworkRootDirectory(hostingInfo.Enable32BitAppOnWin64), hostingInfo.ManagedRuntimeVersion);
            if (string.IsNullOrWhiteSpace(frameworkDirectory))
            {
                // With no framework directory there is nothing to clean.
                return Array.Empty<string>();
            }
            var directory = Path.Combine(frameworkDirectory, AspNetTempDirectoryName, SiteName);
            // Two candidates are returned: the site name under Temporary ASP.NET Files, and the
            // same path with "_0" appended.
            return new[] { directory, directory + "_0" };
        }

        private void CleanupTempDirectory(bool ignoreErrors)
        {
            foreach (var directory in GetTempDirectories())
            {
                // Missing directories are skipped, and ignoreErrors is passed straight to the
                // recursive delete.
                if (Directory.Exists(directory))
                {
                    ExtendedFile.RecursiveDelete(directory, ignoreError: ignoreErrors);
                }
            }
        }

        public override void Start()
        {
            if (!ManageHosting)
            {
                Logger.WriteLineDebug("Starting hosting for '" + SiteName + "' skipped");
                return;
            }
            // The pool is started before the site, the reverse of Stop's order.
            StartAppPool();
            if (IsWebSiteRoot)
            {
                StartSite();
            }
        }

        public override void Stop()
        {
            if (!ManageHosting)
            {
                Logger.WriteLineDebug("Stopping hosting for '" + SiteName + "' skipped");
                return;
            }
            if (!IsWebSiteRoot)
            {
                // A nested application runs in its parent site: only its pool can be stopped,
                // and the site root itself may be served by another pool or other applications.
                StopNestedApplication();
                // The site's other pools may still hold files in its temp folder, so a locked
                // file is logged, not thrown.
                CleanupTempDirectory(ignoreErrors: true);
                return;
            }
            // If stopping the site throws, the pool is never touched and no cleanup runs.
            StopSite();
            bool poolStopped = TryStopAppPool();
            // With the pool still alive a locked file must surface in the log, not break the run.
            CleanupTempDirectory(ignoreErrors: !poolStopped);
        }
    }
}
