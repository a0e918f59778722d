/*
 * Gives the .NET Framework site variant its file layout by asking SiteLayout with
 * ApplicationType.NetFramework.
 */
using Sellezo.Updater.Configuration;
using Sellezo.Updater.SiteEnvironment;

namespace Sellezo.Updater
{
	public class NetFxSiteInfo : BaseSiteInfo
	{
		public override string WebConfigFileName => SiteLayout.GetWebConfigFileName(ApplicationType.NetFramework);

		public override ApplicationType ApplicationType => ApplicationType.NetFramework;

		public NetFxSiteInfo(ResolvedEnvironment environment) : base(environment) { }

		public override string GetWebAppRootDirectory() =>
			SiteLayout.GetWebAppRootDirectory(WebRootDirectory, ApplicationType.NetFramework);

		/// <summary>
		/// For this application type, binaries sit in the bin folder under the web root.
		/// </summary>
		public override string GetBinDirectory() =>
			SiteLayout.GetBinDirectory(WebRootDirectory, ApplicationType.NetFramework);
	}
}
