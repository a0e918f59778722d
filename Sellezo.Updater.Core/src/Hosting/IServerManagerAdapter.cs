/*
 * Looks up sites and application pools by name and lists all sites, returning adapters instead of
 * IIS objects. Because it is IDisposable, callers own it and dispose it when done.
 */
using System;
using System.Collections.Generic;

namespace Sellezo.Updater.Hosting
{
	// Thin, mockable adapter over the IIS-side Microsoft.Web.Administration.ServerManager type so
	// app-pool / application code can be unit-tested without a web server. Wraps items in
	// mockable adapters.
	public interface IServerManagerAdapter : IDisposable
	{
		ISiteAdapter GetSite(string name);

		// Resolves a pool by name.
		IApplicationPoolAdapter GetApplicationPool(string name);

		IReadOnlyCollection<ISiteAdapter> GetSites();
	}
}
