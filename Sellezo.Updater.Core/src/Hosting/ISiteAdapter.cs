/*
 * Reads a site's name, state and whether it serves HTTP, and starts and stops the site. It also
 * maps a physical path to its pool name and lists the pool names and applications across the site.
 */
using System.Collections.Generic;
using Microsoft.Web.Administration;

namespace Sellezo.Updater.Hosting
{
	// Thin, mockable adapter over Microsoft.Web.Administration.Site.
	public interface ISiteAdapter
	{
		string Name { get; }
		ObjectState State { get; }

		// True when the site serves HTTP.
		bool ServesHttp { get; }

		ObjectState Start();
		ObjectState Stop();

		// Pool name of the application at the given physical path.
		string GetApplicationPoolName(string physicalPath);

		// Pool names of all applications in the site.
		IReadOnlyCollection<string> GetApplicationPoolNames();

		IReadOnlyCollection<IisApplicationInfo> GetApplications();
	}
}
