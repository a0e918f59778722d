/*
 * Wraps one IIS site so the hosting code can read its name and state, start or stop it, and ask
 * which application pools its applications use. ServerManagerWrapper reaches sites only through
 * these members, so its pool, application and binding lookups all come through here. Physical
 * paths are matched after environment variables are expanded and trailing separators are trimmed.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Sellezo.Updater.Hosting
{
	internal sealed class SiteAdapter : ISiteAdapter
	{
		private readonly Microsoft.Web.Administration.Site _site;

		public SiteAdapter(Microsoft.Web.Administration.Site site)
		{
			_site = site ?? throw new ArgumentNullException(nameof(site));
		}

		public string Name => _site.Name;

		public Microsoft.Web.Administration.ObjectState State => _site.State;

		/// <summary>
		/// True when any binding uses http or https, in any letter case. A site that has only other
		/// protocols, or no bindings, gives false.
		/// </summary>
		public bool ServesHttp =>
			_site.Bindings.Any(static binding =>
				string.Equals(binding.Protocol, "http", StringComparison.OrdinalIgnoreCase) ||
				string.Equals(binding.Protocol, "https", StringComparison.OrdinalIgnoreCase));

		public Microsoft.Web.Administration.ObjectState Start()
		{
			return _site.Start();
		}

		public Microsoft.Web.Administration.ObjectState Stop()
		{
			return _site.Stop();
		}

		/// <summary>
		/// Returns the pool of the first application whose root virtual directory matches the given
		/// path, or null when none does. Case is ignored, so "%SystemDrive%\inetpub\app\" matches
		/// "c:\inetpub\app" when the system drive is C:.
		/// </summary>
		public string GetApplicationPoolName(string physicalPath)
		{
			string normalizedPhysicalPath = NormalizePhysicalPath(physicalPath);
			return _site.Applications
				.FirstOrDefault(app => string.Equals(
					NormalizePhysicalPath(app.VirtualDirectories["/"]?.PhysicalPath),
					normalizedPhysicalPath,
					StringComparison.OrdinalIgnoreCase))
				?.ApplicationPoolName;
		}

		/// <summary>
		/// Blank pool names are dropped, and names that differ only in case appear once.
		/// </summary>
		public IReadOnlyCollection<string> GetApplicationPoolNames()
		{
			return _site.Applications
				.Select(application => application.ApplicationPoolName)
				.Where(name => !string.IsNullOrWhiteSpace(name))
				.Distinct(StringComparer.OrdinalIgnoreCase)
				.ToArray();
		}

		public IReadOnlyCollection<IisApplicationInfo> GetApplications()
		{
			return _site.Applications
				.Select(application => new IisApplicationInfo(
					_site.Name,
					application.Path,
					application.VirtualDirectories["/"]?.PhysicalPath,
					application.ApplicationPoolName))
				.ToArray();
		}

		private static string NormalizePhysicalPath(string path)
		{
			return string.IsNullOrWhiteSpace(path)
				? string.Empty
				: Environment
					.ExpandEnvironmentVariables(path)
					.TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar);
		}
	}
}
