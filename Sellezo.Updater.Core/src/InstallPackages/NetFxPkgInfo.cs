/*
 * Package layout for .NET Framework builds: the web app sits in a Norlelia.WebApp subfolder of the
 * web root, configured by Web.config.
 */
namespace Sellezo.Updater.InstallPackages;

using System.IO;

public class NetFxPkgInfo : BasePkgInfo
{
	public override string WebAppRootDirectory => Path.Combine(WebRootDirectory, "Norlelia.WebApp");

	public override string WebConfigFileName => "Web.config";

	public NetFxPkgInfo(string directory) : base(directory)
	{
		ApplicationType = Configuration.ApplicationType.NetFramework;
	}
}
