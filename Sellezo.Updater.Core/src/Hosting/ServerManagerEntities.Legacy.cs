using System;
using System.Collections.Generic;
using Microsoft.Web.Administration;

namespace Sellezo.Updater.Hosting
{
	/// <summary>
	/// ASP.NET related settings of the application pool, needed to resolve the compilation temp directory.
	/// </summary>
	public sealed class AspNetHostingInfo
	{
		public AspNetHostingInfo(string applicationPoolName, bool enable32BitAppOnWin64, string managedRuntimeVersion)
		{
			ApplicationPoolName = applicationPoolName ?? throw new ArgumentNullException(nameof(applicationPoolName));
			ManagedRuntimeVersion = managedRuntimeVersion ?? throw new ArgumentNullException(nameof(managedRuntimeVersion));
			Enable32BitAppOnWin64 = enable32BitAppOnWin64;
		}

		public string ApplicationPoolName { get; }
		public bool Enable32BitAppOnWin64 { get; }
		public string ManagedRuntimeVersion { get; }
	}

	/// <summary>
	/// State of a web site hosted by an application pool.
	/// </summary>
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

	/// <summary>
	/// Usage information of an application pool: its own state and the sites hosted by it.
	/// </summary>
	public sealed class AppPoolUsageInfo
	{
		public AppPoolUsageInfo(ObjectState poolState, IReadOnlyCollection<AppPoolSiteState> sites)
		{
			Sites = sites ?? throw new ArgumentNullException(nameof(sites));
			PoolState = poolState;
		}

		public ObjectState PoolState { get; }
		public IReadOnlyCollection<AppPoolSiteState> Sites { get; }
	}

	/// <summary>
	/// Identity of the local machine used to decide whether an IIS web server is local.
	/// </summary>
	public sealed class LocalHostIdentity
	{
		public LocalHostIdentity(IReadOnlyCollection<string> names, IReadOnlyCollection<System.Net.IPAddress> addresses)
		{
			Names = names ?? throw new ArgumentNullException(nameof(names));
			Addresses = addresses ?? throw new ArgumentNullException(nameof(addresses));
		}

		public IReadOnlyCollection<string> Names { get; }
		public IReadOnlyCollection<System.Net.IPAddress> Addresses { get; }
	}
}
