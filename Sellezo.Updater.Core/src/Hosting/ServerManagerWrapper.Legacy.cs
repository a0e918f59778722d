/*
 * Implements IServerManagerWrapper by creating a fresh adapter through a factory for each call,
 * keyed by web server name, and disposing it before returning. Start and stop methods act only
 * when the current state differs from the target. They return the resulting state and leave the
 * success check to the caller. Missing sites or pools raise InvalidOperationException. The default
 * factory opens a ServerManager only when the web server refers to this machine: ".", localhost, a
 * loopback address, or a name or address from LocalHostIdentityProvider.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using Microsoft.Web.Administration;

namespace Sellezo.Updater.Hosting
{
	public class ServerManagerWrapper : IServerManagerWrapper
	{
		private const string LocalHostName = "localhost";
		/// <summary>
		/// Called with the web server name for every operation; each adapter it returns is disposed
		/// by that operation's using block.
		/// </summary>
		private readonly Func<string, IServerManagerAdapter> _adapterFactory;

		/// <summary>
		/// Provider of the local machine identity used to decide whether an IIS web server is local.
		/// </summary>
		public static Func<LocalHostIdentity> LocalHostIdentityProvider { get; set; } = DiscoverLocalHostIdentity;

		/// <summary>
		/// Creates wrapper around the real Administration API ("." / localhost web servers).
		/// </summary>
		public ServerManagerWrapper()
			: this(webServer => new ServerManagerAdapter(OpenServerManager(webServer)))
		{
		}

		/// <summary>
		/// Creates wrapper with an injected server manager factory.
		/// </summary>
		protected ServerManagerWrapper(Func<string, IServerManagerAdapter> adapterFactory)
		{
			_adapterFactory = adapterFactory ?? throw new ArgumentNullException(nameof(adapterFactory));
		}

		/// <summary>
		/// Used only while listing pool usage, so one unreadable site doesn't fail the whole query.
		/// </summary>
		private static ObjectState GetSiteState(ISiteAdapter site)
		{
			try {
				return site.State;
			} catch (Exception) {
				// Web site is missing or can't be read - it doesn't keep the app pool busy.
				return ObjectState.Unknown;
			}
		}

		public ObjectState StartSite(string webServer, string siteName)
		{
			using (var serverManager = _adapterFactory(webServer)) {
				var site = serverManager.GetSite(siteName)
					?? throw new InvalidOperationException($"Site '{siteName}' not found on '{webServer}'");
				// A site already Started is left alone and its current state is returned as is.
				var state = site.State;
				if (state != ObjectState.Started) {
					state = site.Start();
				}
				return state;
			}
		}

		public ObjectState StopSite(string webServer, string siteName)
		{
			using (var serverManager = _adapterFactory(webServer)) {
				var site = serverManager.GetSite(siteName)
					?? throw new InvalidOperationException($"Site '{siteName}' not found on '{webServer}'");
				var state = site.State;
				if (state != ObjectState.Stopped) {
					state = site.Stop();
				}
				return state;
			}
		}

		public ObjectState StartAppPool(string webServer, string appPoolName)
		{
			using (var serverManager = _adapterFactory(webServer)) {
				var pool = serverManager.GetApplicationPool(appPoolName)
					?? throw new InvalidOperationException($"App pool '{appPoolName}' not found on '{webServer}'");
				var state = pool.State;
				if (state != ObjectState.Started) {
					state = pool.Start();
				}
				return state;
			}
		}

		/// <summary>
		/// Suppose Stop returns Stopping and waitTries is 10. The loop sleeps one second and
		/// re-reads the state at most ten times, returning Stopping if the pool is still stopping
		/// after about ten seconds. A waitTries of 0 skips waiting entirely.
		/// </summary>
		public ObjectState StopAppPool(string webServer, string appPoolName, int waitTries)
		{
			using (var serverManager = _adapterFactory(webServer)) {
				var pool = serverManager.GetApplicationPool(appPoolName)
					?? throw new InvalidOperationException($"App pool '{appPoolName}' not found on '{webServer}'");
				var state = pool.State;
				if (state != ObjectState.Stopped) {
					state = pool.Stop();
				}
				var waitTry = 0;
				while (state == ObjectState.Stopping && (waitTry++ < waitTries)) {
					Thread.Sleep(1000);
					state = pool.State;
				}
				return state;
			}
		}

		public AppPoolUsageInfo GetAppPoolUsage(string webServer, string appPoolName)
		{
			using (var serverManager = _adapterFactory(webServer)) {
				var pool = serverManager.GetApplicationPool(appPoolName)
					?? throw new InvalidOperationException($"App pool '{appPoolName}' not found on '{webServer}'");
				// A site is included when any of its applications uses the pool, matched
				// case-insensitively. The pool's own state is read after the sites are listed.
				var sites = serverManager.GetSites()
					.Where(site => site.GetApplicationPoolNames().Contains(
						appPoolName, StringComparer.OrdinalIgnoreCase))
					.Select(site => new AppPoolSiteState(site.Name, GetSiteState(site)))
					.ToArray();
				return new AppPoolUsageInfo(pool.State, sites);
			}
		}

		public AspNetHostingInfo GetAspNetHostingInfo(string webServer, string siteName, string webRootDirectory, string fallbackAppPoolName)
		{
			using (var serverManager = _adapterFactory(webServer)) {
				var site = serverManager.GetSite(siteName)
					?? throw new InvalidOperationException($"Site '{siteName}' not found on '{webServer}'");
				// Falls back to the given pool name when no application root matches
				// webRootDirectory.
				var applicationPoolName = site.GetApplicationPoolName(webRootDirectory)
					?? fallbackAppPoolName;
				var pool = serverManager.GetApplicationPool(applicationPoolName)
					?? throw new InvalidOperationException($"App pool '{applicationPoolName}' not found on '{webServer}'");
				return new AspNetHostingInfo(applicationPoolName, pool.Enable32BitAppOnWin64, pool.ManagedRuntimeVersion);
			}
		}

		public static LocalHostIdentity DiscoverLocalHostIdentity()
		{
			return new LocalHostIdentity(
				GetLocalHostNames().ToArray(),
				GetLocalAddresses().ToArray());
		}

		/// <summary>
		/// Determines whether the specified IIS web server refers to this machine.
		/// </summary>
		public static bool IsLocalWebServer(string webServer)
		{
			// An empty or blank server name means this machine.
			if (string.IsNullOrWhiteSpace(webServer)) {
				return true;
			}
			var normalized = webServer.Trim();
			if (normalized == "." || normalized.Equals(LocalHostName, StringComparison.OrdinalIgnoreCase)) {
				return true;
			}
			// An IP literal is local if it is loopback or equals one of this machine's interface
			// addresses after normalization.
			if (IPAddress.TryParse(normalized, out var serverAddress)) {
				return IPAddress.IsLoopback(serverAddress) || IsLocalAddress(serverAddress);
			}
			// Any other name is compared case-insensitively with the machine name, the host name
			// and host.domain from LocalHostIdentityProvider.
			return IsLocalHostName(normalized);
		}

		public static ServerManager OpenServerManager(string webServer)
		{
			// Remote servers are refused before any ServerManager is created.
			if (IsLocalWebServer(webServer)) {
				return new ServerManager();
			}
			throw new NotSupportedException(
				$"Remote IIS management is not supported: web server '{webServer}' is not this machine " +
				$"('{Environment.MachineName}'). Run the Updater on the IIS host and set 'WebServer' to " +
				$"{LocalHostName} or leave it empty.");
		}

		private static IEnumerable<string> GetLocalHostNames()
		{
			// The machine name is always yielded, even when the IP properties below can't be read.
			yield return Environment.MachineName;
			var ipProperties = TryGet(IPGlobalProperties.GetIPGlobalProperties);
			if (ipProperties == null || string.IsNullOrEmpty(ipProperties.HostName)) {
				yield break;
			}
			yield return ipProperties.HostName;
			if (!string.IsNullOrEmpty(ipProperties.DomainName)) {
				yield return ipProperties.HostName + "." + ipProperties.DomainName;
			}
		}

		private static IEnumerable<IPAddress> GetLocalAddresses()
		{
			// A failure to enumerate interfaces yields no addresses, and an interface whose
			// properties can't be read is skipped.
			var interfaces = TryGet(NetworkInterface.GetAllNetworkInterfaces) ?? Array.Empty<NetworkInterface>();
			foreach (var networkInterface in interfaces) {
				var ipProperties = TryGet(networkInterface.GetIPProperties);
				if (ipProperties == null) {
					continue;
				}
				foreach (var unicastAddress in ipProperties.UnicastAddresses) {
					yield return unicastAddress.Address;
				}
			}
		}

		private static bool IsLocalHostName(string host)
		{
			// The provider is called on each check, so the default rediscovers names and addresses
			// every time.
			return LocalHostIdentityProvider().Names.Any(name => name.Equals(host, StringComparison.OrdinalIgnoreCase));
		}

		private static bool IsLocalAddress(IPAddress address)
		{
			var normalized = Normalize(address);
			return LocalHostIdentityProvider().Addresses.Any(local => Normalize(local).Equals(normalized));
		}

		private static IPAddress Normalize(IPAddress address)
		{
			if (address.IsIPv4MappedToIPv6) {
				return address.MapToIPv4();
			}
			if (address.AddressFamily == AddressFamily.InterNetworkV6 && address.ScopeId != 0) {
				return new IPAddress(address.GetAddressBytes());
			}
			return address;
		}

		/// <summary>
		/// Any exception from the getter becomes null, which callers treat as "not available".
		/// </summary>
		private static T TryGet<T>(Func<T> getter) where T : class
		{
			try {
				return getter();
			} catch (Exception) {
				return null;
			}
		}
	}
}
