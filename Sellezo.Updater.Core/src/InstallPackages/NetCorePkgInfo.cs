/*
 * Package layout for .NET Core builds: the web app root is the web root itself, and the config
 * file is Norlelia.WebHost.dll.config.
 */
namespace Sellezo.Updater.InstallPackages;


public class NetCorePkgInfo : BasePkgInfo
{
	public override string WebAppRootDirectory => WebRootDirectory;

	public override string WebConfigFileName => "Norlelia.WebHost.dll.config";

	public NetCorePkgInfo(string directory) : base(directory)
	{
		ApplicationType = Configuration.ApplicationType.NetCore;
	}
}
