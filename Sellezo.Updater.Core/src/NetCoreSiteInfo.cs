/*
 * Gives the .NET Core site variant its file layout by asking SiteLayout with
 * ApplicationType.NetCore.
 */
using Sellezo.Updater.Configuration;
using Sellezo.Updater.SiteEnvironment;

namespace Sellezo.Updater
{
	public class NetCoreSiteInfo : BaseSiteInfo
	{
		public override string WebConfigFileName => SiteLayout.GetWebConfigFileName(ApplicationType.NetCore);

		public override ApplicationType ApplicationType => ApplicationType.NetCore;

		public NetCoreSiteInfo(ResolvedEnvironment environment) : base(environment) { }

		public override string GetWebAppRootDirectory() =>
			SiteLayout.GetWebAppRootDirectory(WebRootDirectory, ApplicationType.NetCore);

		/// <summary>
		/// For this application type, the bin directory and the app root are both the web root
		/// itself.
		/// </summary>
		public override string GetBinDirectory() => SiteLayout.GetBinDirectory(WebRootDirectory, ApplicationType.NetCore);
	}
}
