/*
 * Every method takes a webServer name along with the site or pool name, so each call addresses the
 * server itself rather than going through a held object. Start and stop calls return the resulting
 * ObjectState, and StopAppPool takes a count of wait tries.
 */
using System.Collections.Generic;
using Microsoft.Web.Administration;

namespace Sellezo.Updater.Hosting
{
	// Manipulation of IIS web sites and application pools through
	// Microsoft.Web.Administration.
	public interface IServerManagerWrapper
	{
		ObjectState StartSite(string webServer, string siteName);

		ObjectState StopSite(string webServer, string siteName);

		ObjectState StartAppPool(string webServer, string appPoolName);

		ObjectState StopAppPool(string webServer, string appPoolName, int waitTries);

		AppPoolUsageInfo GetAppPoolUsage(string webServer, string appPoolName);

		AspNetHostingInfo GetAspNetHostingInfo(string webServer, string siteName, string webRootDirectory,
			string fallbackAppPoolName);

		IReadOnlyCollection<IisApplicationInfo> FindApplications(string webServer, string physicalPath);
	}
}
