/*
 * Stops and starts an IIS web site and its application pool around an update, but only when
 * ManageHostingProvider returns true. Stop takes the site down first, then stops the pool only if
 * no other site in that pool is still active, and then deletes the ASP.NET compilation temp
 * folders. Delete errors are ignored when the pool stayed up, since its worker process may still
 * hold those files. Start brings up the pool before the site. Every IIS call goes through
 * IServerManagerWrapper, and each start or stop throws unless the returned ObjectState is the
 * expected one.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.Win32;

namespace Sellezo.Updater.Hosting
{
	public class IisHosting : BaseHosting
	{
		/// <summary>
		/// Default number of one-second waits for a pool that reports Stopping; the accepted range
		/// is enforced by StopAppPoolTries.
		/// </summary>
		private const int DefaultStopAppPoolTries = 10;
		private const int MinStopAppPoolTries = 1;
		private const int MaxStopAppPoolTries = 50;
		private const string AspNetTempDirectoryName = "Temporary ASP.NET Files";
		private readonly IServerManagerWrapper _serverManagerWrapper;

		/// <summary>
		/// By default managing IIS hosting is disabled.
		/// </summary>
		public static Func<bool> ManageHostingProvider { get; set; } = () => false;

		/// <summary>
		/// GetStopAppPoolTries provider
		/// </summary>
		public static Func<int> GetStopAppPoolTries { get; set; } = () => DefaultStopAppPoolTries;

		/// <summary>
		/// The provider is read on every Start and Stop call, so replacing it takes effect for
		/// instances that already exist.
		/// </summary>
		private static bool ManageHosting => ManageHostingProvider();
		/// <summary>
		/// Provider values are clamped to 1..50, so 0 becomes 1, 80 becomes 50 and 10 stays 10.
		/// </summary>
		private static int StopAppPoolTries => Math.Clamp(GetStopAppPoolTries(), MinStopAppPoolTries, MaxStopAppPoolTries);

		private string WebServer => _siteInfo.WebServer;
		private string SiteName => _siteInfo.SiteName;
		private string ApplicationPoolName => _siteInfo.ApplicationPoolName;

		/// <summary>
		/// Takes the wrapper from the caller and rejects null; the public constructor instead
		/// builds a ServerManagerWrapper, which only opens a ServerManager for this machine.
		/// </summary>
		protected IisHosting(ISiteInfo siteInfo, IServerManagerWrapper serverManagerWrapper)
			: base(siteInfo)
		{
			_serverManagerWrapper = serverManagerWrapper ?? throw new ArgumentNullException(nameof(serverManagerWrapper));
		}

		public IisHosting(ISiteInfo siteInfo)
			: base(siteInfo)
		{
			_serverManagerWrapper = new ServerManagerWrapper();
		}

		private void StartSite()
		{
			Logger.WriteLineDebug($"Starting web site '{SiteName}'");
			// The wrapper returns the state after its start attempt; any state other than Started,
			// including Starting, is treated as a failure and throws.
			var webPoolState = _serverManagerWrapper.StartSite(WebServer, SiteName);
			if (webPoolState.Equals(Microsoft.Web.Administration.ObjectState.Started)) {
				Logger.WriteLineInfo($"Starting web site '{SiteName}': successful");
				return;
			}
			throw new Exception($"Can't start web site '{SiteName}'. Web pool state = {webPoolState}");
		}

		private void StopSite()
		{
			Logger.WriteLineDebug($"Stopping web site '{SiteName}'");
			var webPoolState = _serverManagerWrapper.StopSite(WebServer, SiteName);
			if (webPoolState.Equals(Microsoft.Web.Administration.ObjectState.Stopped)) {
				Logger.WriteLineInfo($"Stopping web site '{SiteName}': successful");
				return;
			}
			throw new Exception($"Can't stop web site '{SiteName}'. Web pool state = {webPoolState}");
		}

		private void StartAppPool()
		{
			Logger.WriteLineDebug($"Starting app pool '{ApplicationPoolName}'");
			var iisPoolState = _serverManagerWrapper.StartAppPool(WebServer, ApplicationPoolName);
			if (iisPoolState.Equals(Microsoft.Web.Administration.ObjectState.Started)) {
				Logger.WriteLineInfo($"Starting app pool '{ApplicationPoolName}': successful");
				return;
			}
			throw new Exception($"Can't start app pool '{ApplicationPoolName}'. App pool state = {iisPoolState}");
		}

		private void StopAppPool()
		{
			Logger.WriteLineDebug($"Stopping app pool '{ApplicationPoolName}'");
			// A pool may report Stopping after Stop; the wrapper re-reads its state once per
			// second up to StopAppPoolTries times, and a pool still Stopping after that makes this
			// throw.
			var iisPoolState = _serverManagerWrapper.StopAppPool(WebServer, ApplicationPoolName, StopAppPoolTries);
			if (iisPoolState.Equals(Microsoft.Web.Administration.ObjectState.Stopped)) {
				Logger.WriteLineInfo($"Stopping app pool '{ApplicationPoolName}': successful");
				return;
			}
			throw new Exception($"Can't stop app pool '{ApplicationPoolName}'. App pool state = {iisPoolState}");
		}

		/// <summary>
		/// Returns names of the application pool's sites other than the updated one that are still running.
		/// </summary>
		private string[] GetOtherActiveSiteNames()
		{
			var usageInfo = _serverManagerWrapper.GetAppPoolUsage(WebServer, ApplicationPoolName);
			// A null usage result or a pool that is already stopped means no other site can keep
			// it busy, so nothing blocks the stop.
			if (usageInfo == null || usageInfo.PoolState == Microsoft.Web.Administration.ObjectState.Stopped) {
				return Array.Empty<string>();
			}
			// Only Stopped sites are filtered out, so Started, Starting, Stopping and Unknown all
			// count as active; the wrapper reports Unknown for a site whose state can't be read.
			return usageInfo.Sites
				.Where(site => !string.Equals(site.SiteName, SiteName, StringComparison.OrdinalIgnoreCase))
				.Where(site => site.State != Microsoft.Web.Administration.ObjectState.Stopped)
				.Select(site => site.SiteName)
				.ToArray();
		}

		/// <summary>
		/// Stops the application pool only when it has no other active sites. Returns true when the pool was stopped.
		/// </summary>
		private bool TryStopAppPool()
		{
			var otherActiveSites = GetOtherActiveSiteNames();
			// With no other active sites, StopAppPool either stops the pool or throws, so reaching
			// the return means it really stopped.
			if (otherActiveSites.Length == 0) {
				StopAppPool();
				return true;
			}
			var otherActiveSitesList = string.Join(", ", otherActiveSites);
			Logger.WriteLineWarning(
				$"Can't stop app pool '{ApplicationPoolName}': it hosts other active web sites ({otherActiveSitesList}). " +
				$"Stopping the app pool is skipped, only web site '{SiteName}' is stopped. " +
				"Site files can stay locked by the shared worker process - move the site to a dedicated app pool if the update fails on locked files.");
			// Stop passes this false result on, so temp cleanup ignores delete errors because
			// files may still be held.
			return false;
		}

		private static string GetFrameworkRootDirectory(bool enable32BitAppOnWin64)
		{
			// The registry InstallRoot is used only if it names an existing folder; otherwise the
			// path falls back to %windir%\Microsoft.NET\Framework64 on a 64-bit OS with 64-bit
			// pools, and to Framework in every other case.
			var registryValue = GetFrameworkRootDirectoryFromRegistry(enable32BitAppOnWin64);
			if (!string.IsNullOrWhiteSpace(registryValue) && Directory.Exists(registryValue)) {
				return registryValue;
			}

			var winDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
			var frameworkFolderName = Environment.Is64BitOperatingSystem && !enable32BitAppOnWin64
				? "Framework64"
				: "Framework";
			return Path.Combine(winDirectory, "Microsoft.NET", frameworkFolderName);
		}

		private static string GetFrameworkRootDirectoryFromRegistry(bool enable32BitAppOnWin64)
		{
			// Off Windows there is no registry to read, and null sends the caller to the folder
			// fallback.
			if (!OperatingSystem.IsWindows()) {
				return null;
			}
			try {
				// The registry view is chosen by the same rule as the fallback folder, so
				// InstallRoot matches the pool's bitness.
				var registryView = Environment.Is64BitOperatingSystem && !enable32BitAppOnWin64
					? RegistryView.Registry64
					: RegistryView.Registry32;
				using (var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, registryView))
				using (var key = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\.NETFramework")) {
					return key?.GetValue("InstallRoot") as string;
				}
			} catch (Exception) {
				return null;
			}
		}

		private static string GetFrameworkVersionDirectory(string frameworkRootDirectory, string managedRuntimeVersion)
		{
			if (!Directory.Exists(frameworkRootDirectory)) {
				return null;
			}
			// With "v4.0" and subfolders v2.0.50727 and v4.0.30319, only v4.0.30319 matches the
			// prefix. Its name without the 'v' parses as Version 4.0.30319, and the highest parsed
			// version wins. Names that don't parse are dropped, and null is returned when nothing
			// is left.
			var normalizedRuntimeVersion = string.IsNullOrWhiteSpace(managedRuntimeVersion)
				? "v4.0"
				: managedRuntimeVersion.Trim();
			return Directory.EnumerateDirectories(frameworkRootDirectory, "v*")
				.Select(path => new { Path = path, DirectoryName = Path.GetFileName(path) })
				.Where(item => !string.IsNullOrWhiteSpace(item.DirectoryName) && item.DirectoryName.StartsWith(normalizedRuntimeVersion, StringComparison.OrdinalIgnoreCase))
				.Select(item => new { item.Path, Version = Version.TryParse(item.DirectoryName.TrimStart('v', 'V'), out var version) ? version : null })
				.Where(item => item.Version != null)
				.OrderByDescending(item => item.Version)
				.Select(item => item.Path)
				.FirstOrDefault();
		}

		private string[] GetTempDirectories()
		{
			// A tempDirectory set under location path='.' wins over a plain system.web one. When
			// either is set, only that folder is cleaned and no IIS or framework lookup is done.
			var tempDirectoryPath = _siteInfo.WebConfig?.SelectSingleNode("//location[@path='.']/system.web/compilation/@tempDirectory")?.Value
				?? _siteInfo.WebConfig?.SelectSingleNode("//system.web/compilation/@tempDirectory")?.Value;
			if (!string.IsNullOrWhiteSpace(tempDirectoryPath)) {
				return new[] {
					tempDirectoryPath
				};
			}

			// The wrapper picks the pool of the application whose root path matches
			// WebRootDirectory and falls back to the configured pool name, so bitness and runtime
			// come from the pool actually serving the files.
			var hostingInfo = _serverManagerWrapper.GetAspNetHostingInfo(WebServer, SiteName, _siteInfo.WebRootDirectory, ApplicationPoolName);
			var frameworkRootDirectory = GetFrameworkRootDirectory(hostingInfo.Enable32BitAppOnWin64);
			var frameworkVersionDirectory = GetFrameworkVersionDirectory(frameworkRootDirectory, hostingInfo.ManagedRuntimeVersion);
			if (string.IsNullOrWhiteSpace(frameworkVersionDirectory)) {
				return Array.Empty<string>();
			}
			// For example ...\v4.0.30319\Temporary ASP.NET Files\Shop, plus the sibling Shop_0.
			var aspNetTempDirectoryPath = Path.Combine(frameworkVersionDirectory, AspNetTempDirectoryName, SiteName);
			return new[] {
				aspNetTempDirectoryPath,
				aspNetTempDirectoryPath + "_0"
			};
		}

		private void CleanupTempDirectory(bool ignoreErrors)
		{
			var tempDirectoryPaths = GetTempDirectories();
			foreach (var tempDirectoryPath in tempDirectoryPaths) {
				// Folders that don't exist are skipped, so a site that was never compiled causes
				// no error.
				if (!Directory.Exists(tempDirectoryPath)) {
					continue;
				}
				// ignoreErrors is passed through unchanged; when it is false, a failed delete
				// surfaces from Stop.
				ExtendedFile.RecursiveDelete(tempDirectoryPath, "*", ignoreErrors);
			}
		}

		public override void Start()
		{
			if (!ManageHosting) {
				Logger.WriteLineDebug($"Starting hosting for '{SiteName}' skipped");
				return;
			}
			// The pool is started first, so a failure there throws before the site is touched.
			StartAppPool();
			StartSite();
		}

		public override void Stop()
		{
			if (!ManageHosting) {
				Logger.WriteLineDebug($"Stopping hosting for '{SiteName}' skipped");
				return;
			}
			// A throw from StopSite or StopAppPool ends Stop before any temp folder is deleted.
			StopSite();
			var isAppPoolStopped = TryStopAppPool();
			// Delete errors are tolerated only when the pool kept running.
			CleanupTempDirectory(ignoreErrors: !isAppPoolStopped);
		}
	}
}
