/*
 * Declares IIS ServerManager operations for starting and stopping sites and app pools, each
 * addressed by web server and name, plus app pool usage and ASP.NET hosting queries.
 */
namespace Sellezo.Updater.Hosting
{
    using Microsoft.Web.Administration;
    
    public interface IServerManagerWrapper
	{
		ObjectState StartSite(string webServer, string siteName);

        ObjectState StopSite(string webServer, string siteName);
		
		ObjectState StartAppPool(string webServer, string appPoolName);

		ObjectState StopAppPool(string webServer, string appPoolName, int waitTries);

        AppPoolUsageInfo GetAppPoolUsage(string webServer, string appPoolName);

        AspNetHostingInfo GetAspNetHostingInfo(string webServer, string siteName, string webRootDirectory, string fallbackAppPoolName);
	}
}
