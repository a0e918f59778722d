/*
 * Wraps Microsoft.Web.Administration's ServerManager, Site and ApplicationPool behind adapter
 * interfaces, which ServerManagerWrapper consumes. Lookups by name return null rather than an
 * adapter over a missing object. Site adapters also map a physical path to its application pool,
 * and list the distinct pools used by a site's applications. Disposing the server manager adapter
 * disposes the wrapped ServerManager.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Web.Administration;

namespace Sellezo.Updater.Hosting
{
	/// <summary>
	/// Presents the local <see cref="ServerManager"/> through the <see cref="IServerManagerAdapter"/> abstraction.
	/// </summary>
	internal sealed class ServerManagerAdapter : IServerManagerAdapter
	{
		private readonly ServerManager _inner;

		public ServerManagerAdapter(ServerManager inner)
		{
			_inner = inner ?? throw new ArgumentNullException(nameof(inner));
		}

		public ISiteAdapter GetSite(string name)
		{
			// A null adapter tells the caller the name is unknown; the wrapper turns this into
			// InvalidOperationException.
			var site = _inner.Sites[name];
			return site != null ? new SiteAdapter(site) : null;
		}

		public IApplicationPoolAdapter GetApplicationPool(string name)
		{
			var pool = _inner.ApplicationPools[name];
			return pool != null ? new ApplicationPoolAdapter(pool) : null;
		}

		public IReadOnlyCollection<ISiteAdapter> GetSites()
		{
			// Returns an array snapshot with each site wrapped, rather than a lazy view over the
			// live collection.
			return _inner.Sites.Select(site => (ISiteAdapter)new SiteAdapter(site)).ToArray();
		}

		public void Dispose()
		{
			// The adapter owns the ServerManager it was given, and disposing it ends that manager.
			_inner.Dispose();
		}
	}

	/// <summary>
	/// Presents the <see cref="Site"/> through the <see cref="ISiteAdapter"/> abstraction.
	/// </summary>
	internal sealed class SiteAdapter : ISiteAdapter
	{
		private readonly Site _site;

		public SiteAdapter(Site site)
		{
			_site = site ?? throw new ArgumentNullException(nameof(site));
		}

		public string Name => _site.Name;

		public ObjectState State => _site.State;

		public ObjectState Start() => _site.Start();

		public ObjectState Stop() => _site.Stop();

		/// <summary>
		/// Finds the first application whose root "/" virtual directory has the same path after
		/// normalization, compared case-insensitively. For example "%SystemDrive%\inetpub\shop\"
		/// matches "C:\inetpub\shop" when SystemDrive is C:. Returns null when nothing matches, and
		/// the wrapper then uses its fallback pool name.
		/// </summary>
		public string GetApplicationPoolName(string physicalPath)
		{
			var normalizedPhysicalPath = NormalizePhysicalPath(physicalPath);
			var application = _site.Applications.FirstOrDefault(app =>
				string.Equals(NormalizePhysicalPath(app.VirtualDirectories["/"]?.PhysicalPath), normalizedPhysicalPath, StringComparison.OrdinalIgnoreCase));
			return application?.ApplicationPoolName;
		}

		public IReadOnlyCollection<string> GetApplicationPoolNames()
		{
			// Blank names are dropped and duplicates are merged case-insensitively, so a site with
			// several applications in one pool lists that pool once.
			return _site.Applications
				.Select(application => application.ApplicationPoolName)
				.Where(name => !string.IsNullOrWhiteSpace(name))
				.Distinct(StringComparer.OrdinalIgnoreCase)
				.ToArray();
		}

		private static string NormalizePhysicalPath(string path)
		{
			if (string.IsNullOrWhiteSpace(path)) {
				return string.Empty;
			}
			// Trailing separators are trimmed so "C:\site\" and "C:\site" compare equal.
			return Environment.ExpandEnvironmentVariables(path)
				.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
		}
	}

	/// <summary>
	/// Presents the <see cref="ApplicationPool"/> through the <see cref="IApplicationPoolAdapter"/> abstraction.
	/// </summary>
	internal sealed class ApplicationPoolAdapter : IApplicationPoolAdapter
	{
		private readonly ApplicationPool _pool;

		public ApplicationPoolAdapter(ApplicationPool pool)
		{
			_pool = pool ?? throw new ArgumentNullException(nameof(pool));
		}

		public string Name => _pool.Name;

		public ObjectState State => _pool.State;

		public bool Enable32BitAppOnWin64 => _pool.Enable32BitAppOnWin64;

		public string ManagedRuntimeVersion => _pool.ManagedRuntimeVersion;

		public ObjectState Start() => _pool.Start();

		public ObjectState Stop() => _pool.Stop();
	}
}
