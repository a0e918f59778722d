/*
 * Runs IIS site and application pool operations on the local machine. Each call opens its own
 * server manager through a factory and disposes it before returning, so no state is kept between
 * calls. Every operation looks up its site or pool by name and throws InvalidOperationException
 * when the object is missing. Start and stop requests are skipped when the object is already in
 * the target state. The default factory accepts a web server name only when it denotes this
 * machine and throws NotSupportedException for any other name.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace Sellezo.Updater.Hosting
{
	public class ServerManagerWrapper : IServerManagerWrapper
	{
		private const string LocalHostName = "localhost";

		private readonly Func<string, IServerManagerAdapter> _adapterFactory;

		/// <summary>
		/// Takes the factory that turns a web server name into a disposable adapter. Every public
		/// operation calls it exactly once.
		/// </summary>
		protected ServerManagerWrapper(Func<string, IServerManagerAdapter> adapterFactory)
		{
			_adapterFactory = adapterFactory
				?? throw new ArgumentNullException(nameof(adapterFactory));
		}

		/// <summary>
		/// Opens a real server manager. This throws for any web server that is not this machine.
		/// </summary>
		public ServerManagerWrapper()
			: this(static webServer => new ServerManagerAdapter(OpenServerManager(webServer)))
		{
		}

		/// <summary>
		/// Reading a site's state can throw. Mapping the failure to Unknown keeps one unreadable
		/// site from failing a whole usage report.
		/// </summary>
		private static Microsoft.Web.Administration.ObjectState GetSiteState(ISiteAdapter site)
		{
			try
			{
				return site.State;
			}
			catch (Exception)
			{
				return Microsoft.Web.Administration.ObjectState.Unknown;
			}
		}

		/// <summary>
		/// Yields the machine name first. When the network properties can be read, it also yields
		/// the host name and the host name joined with the domain name, so "web01" and "corp.local"
		/// give "web01.corp.local". If those properties cannot be read, only the machine name is
		/// returned.
		/// </summary>
		private static IEnumerable<string> GetLocalHostNames()
		{
			yield return Environment.MachineName;

			IPGlobalProperties? ipProperties = TryGet(IPGlobalProperties.GetIPGlobalProperties);
			if (ipProperties == null || string.IsNullOrEmpty(ipProperties.HostName))
				yield break;

			yield return ipProperties.HostName;

			if (!string.IsNullOrEmpty(ipProperties.DomainName))
				yield return $"{ipProperties.HostName}.{ipProperties.DomainName}";
		}

		/// <summary>
		/// Collects every unicast address of every interface. Interfaces whose properties cannot be
		/// read are skipped, and an unreadable interface list yields no addresses.
		/// </summary>
		private static IEnumerable<IPAddress> GetLocalAddresses()
		{
			NetworkInterface[] interfaces = TryGet(NetworkInterface.GetAllNetworkInterfaces)
				?? Array.Empty<NetworkInterface>();

			foreach (NetworkInterface networkInterface in interfaces)
			{
				IPInterfaceProperties? interfaceProperties =
					TryGet(networkInterface.GetIPProperties);

				if (interfaceProperties == null)
					continue;

				foreach (UnicastIPAddressInformation unicastAddress in
					interfaceProperties.UnicastAddresses)
				{
					yield return unicastAddress.Address;
				}
			}
		}

		/// <summary>
		/// Calls the provider on every check, so a replaced provider takes effect at once.
		/// </summary>
		private static bool IsLocalHostName(string host)
		{
			return LocalHostIdentityProvider().Names.Any(name =>
				name.Equals(host, StringComparison.OrdinalIgnoreCase));
		}

		private static bool IsLocalAddress(IPAddress address)
		{
			IPAddress normalized = Normalize(address);
			return LocalHostIdentityProvider().Addresses.Any(local =>
				Normalize(local).Equals(normalized));
		}

		private static IPAddress Normalize(IPAddress address)
		{
			if (address.IsIPv4MappedToIPv6)
				return address.MapToIPv4();

			return address.AddressFamily == AddressFamily.InterNetworkV6
					&& address.ScopeId != 0
				? new IPAddress(address.GetAddressBytes())
				: address;
		}

		/// <summary>
		/// Swallows any exception from the getter and returns null. The discovery methods treat
		/// null as "nothing found".
		/// </summary>
		private static T? TryGet<T>(Func<T> getter)
			where T : class
		{
			try
			{
				return getter();
			}
			catch (Exception)
			{
				return null;
			}
		}

		/// <summary>
		/// Expands environment variables, resolves the result to a full path and removes one
		/// trailing separator. For example, "C:\Sites\App\" and "C:\Sites\App" normalize alike, and
		/// a relative path resolves against the current directory. Blank or malformed paths become
		/// empty.
		/// </summary>
		private static string NormalizePhysicalPath(string path)
		{
			if (string.IsNullOrWhiteSpace(path))
				return string.Empty;

			try
			{
				return Path.TrimEndingDirectorySeparator(
					Path.GetFullPath(Environment.ExpandEnvironmentVariables(path.Trim())));
			}
			catch (Exception ex) when (
				ex is ArgumentException ||
				ex is NotSupportedException ||
				ex is PathTooLongException)
			{
				return string.Empty;
			}
		}

		public Microsoft.Web.Administration.ObjectState StartSite(string webServer, string siteName)
		{
			using IServerManagerAdapter serverManager = _adapterFactory(webServer);
			ISiteAdapter site = serverManager.GetSite(siteName)
				?? throw new InvalidOperationException($"Site '{siteName}' not found on '{webServer}'");

			// Start is requested only when the site is not already Started, and the result is
			// whatever state Start reports.
			Microsoft.Web.Administration.ObjectState siteState = site.State;
			if (siteState != Microsoft.Web.Administration.ObjectState.Started)
				siteState = site.Start();
			return siteState;
		}

		public Microsoft.Web.Administration.ObjectState StopSite(string webServer, string siteName)
		{
			using IServerManagerAdapter serverManager = _adapterFactory(webServer);
			ISiteAdapter site = serverManager.GetSite(siteName)
				?? throw new InvalidOperationException($"Site '{siteName}' not found on '{webServer}'");

			Microsoft.Web.Administration.ObjectState siteState = site.State;
			if (siteState != Microsoft.Web.Administration.ObjectState.Stopped)
				siteState = site.Stop();
			return siteState;
		}

		public Microsoft.Web.Administration.ObjectState StartAppPool(string webServer, string appPoolName)
		{
			using IServerManagerAdapter serverManager = _adapterFactory(webServer);
			IApplicationPoolAdapter appPool = serverManager.GetApplicationPool(appPoolName)
				?? throw new InvalidOperationException($"App pool '{appPoolName}' not found on '{webServer}'");

			Microsoft.Web.Administration.ObjectState appPoolState = appPool.State;
			if (appPoolState != Microsoft.Web.Administration.ObjectState.Started)
				appPoolState = appPool.Start();
			return appPoolState;
		}

		public Microsoft.Web.Administration.ObjectState StopAppPool(string webServer, string appPoolName, int waitTries)
		{
			using IServerManagerAdapter serverManager = _adapterFactory(webServer);
			IApplicationPoolAdapter appPool = serverManager.GetApplicationPool(appPoolName)
				?? throw new InvalidOperationException($"App pool '{appPoolName}' not found on '{webServer}'");

			Microsoft.Web.Administration.ObjectState appPoolState = appPool.State;
			if (appPoolState != Microsoft.Web.Administration.ObjectState.Stopped)
				appPoolState = appPool.Stop();

			// Polls the pool once a second while it reports Stopping, at most waitTries times.
			// With waitTries 3, the call waits up to about three seconds and then returns the last
			// state it read, which may still be Stopping. Zero or a negative value means no
			// waiting.
			int tries = 0;
			while ((appPoolState == Microsoft.Web.Administration.ObjectState.Stopping) && (tries++ < waitTries))
			{
				System.Threading.Thread.Sleep(1000);
				appPoolState = appPool.State;
			}
			return appPoolState;
		}

		public AppPoolUsageInfo GetAppPoolUsage(string webServer, string appPoolName)
		{
			using IServerManagerAdapter serverManager = _adapterFactory(webServer);
			IApplicationPoolAdapter? targetAppPool = serverManager.GetApplicationPool(appPoolName);
			if (targetAppPool == null)
				throw new InvalidOperationException($"App pool '{appPoolName}' not found on '{webServer}'");

			// Picks the sites that have any application using the pool, comparing pool names
			// without regard to case.
			ISiteAdapter[] sites = serverManager.GetSites()
				.Where(site => site.GetApplicationPoolNames().Contains(appPoolName, StringComparer.OrdinalIgnoreCase))
				.ToArray();

			// Filters applications again because a selected site may also host applications in
			// other pools. A null application list counts as empty.
			IisApplicationInfo[] applications = sites
				.SelectMany(site => site.GetApplications() ?? Array.Empty<IisApplicationInfo>())
				.Where(application => string.Equals(
					application.ApplicationPoolName,
					appPoolName,
					StringComparison.OrdinalIgnoreCase))
				.ToArray();

			return new AppPoolUsageInfo(
				targetAppPool.State,
				sites.Select(site => new AppPoolSiteState(site.Name, GetSiteState(site))).ToArray(),
				applications);
		}

		public AspNetHostingInfo GetAspNetHostingInfo(string webServer, string siteName, string webRootDirectory, string fallbackAppPoolName)
		{
			using IServerManagerAdapter serverManager = _adapterFactory(webServer);
			ISiteAdapter site = serverManager.GetSite(siteName)
				?? throw new InvalidOperationException($"Site '{siteName}' not found on '{webServer}'");

			// When no application's root directory matches webRootDirectory, the fallback pool
			// name is used, and that pool must still exist.
			string appPoolName = site.GetApplicationPoolName(webRootDirectory) ?? fallbackAppPoolName;
			IApplicationPoolAdapter appPool = serverManager.GetApplicationPool(appPoolName)
				?? throw new InvalidOperationException($"App pool '{appPoolName}' not found on '{webServer}'");

			return new AspNetHostingInfo(
				appPoolName,
				appPool.Enable32BitAppOnWin64,
				appPool.ManagedRuntimeVersion);
		}

		public IReadOnlyCollection<IisApplicationInfo> FindApplications(string webServer, string physicalPath)
		{
			// A blank or malformed path returns an empty result without opening the server
			// manager.
			string normalizedPhysicalPath = NormalizePhysicalPath(physicalPath);
			if (normalizedPhysicalPath.Length == 0)
				return Array.Empty<IisApplicationInfo>();

			using IServerManagerAdapter serverManager = _adapterFactory(webServer);
			// Searches only sites with an http or https binding. Both paths are fully normalized
			// before they are compared, and case is ignored.
			return serverManager.GetSites()
				.Where(site => site.ServesHttp)
				.SelectMany(site => site.GetApplications() ?? Array.Empty<IisApplicationInfo>())
				.Where(application => string.Equals(
					NormalizePhysicalPath(application.PhysicalPath),
					normalizedPhysicalPath,
					StringComparison.OrdinalIgnoreCase))
				.ToArray();
		}

		public static LocalHostIdentity DiscoverLocalHostIdentity()
		{
			return new LocalHostIdentity(
				GetLocalHostNames().ToArray(),
				GetLocalAddresses().ToArray());
		}

		/// <summary>
		/// A blank or whitespace-only name counts as this machine. A name that is not an address is
		/// compared without case against the discovered host names, so "WEB01" matches a machine
		/// named web01.
		/// </summary>
		public static bool IsLocalWebServer(string webServer)
		{
			if (string.IsNullOrWhiteSpace(webServer))
				return true;

			string host = webServer.Trim();

			if (host == "." || host.Equals(LocalHostName, StringComparison.OrdinalIgnoreCase))
				return true;

			if (IPAddress.TryParse(host, out IPAddress? address))
				return IPAddress.IsLoopback(address) || IsLocalAddress(address);

			return IsLocalHostName(host);
		}

		public static Microsoft.Web.Administration.ServerManager OpenServerManager(string webServer)
		{
			if (IsLocalWebServer(webServer))
				return new Microsoft.Web.Administration.ServerManager();

			throw new NotSupportedException(
				$"Remote IIS management is not supported: web server '{webServer}' is not this machine " +
				$"('{Environment.MachineName}'). Run the Updater on the IIS host and set 'WebServer' to " +
				$"localhost or leave it empty.");
		}

		/// <summary>
		/// Supplies the names and addresses treated as this machine. It defaults to live discovery
		/// and can be replaced.
		/// </summary>
		[ExcludeFromCodeCoverage]
		public static Func<LocalHostIdentity> LocalHostIdentityProvider { get; set; } =
			DiscoverLocalHostIdentity;
	}
}
