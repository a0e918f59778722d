/*
 * Describes a .NET build package: the web app root is the web root itself, the config is the host
 * DLL's .config, and ApplicationType is NetCore.
 */
using Sellezo.Updater.Configuration;

namespace Sellezo.Updater.InstallPackages;

public class NetCorePkgInfo : BasePkgInfo
{
    public override string WebAppRootDirectory
    {
        get
        {
            return WebRootDirectory;
        }
    }

    public override string WebConfigFileName
    {
        get
        {
            return "Norlelia.WebHost.dll.config";
        }
    }

    public NetCorePkgInfo(string directory) : base(directory)
    {
        ApplicationType = ApplicationType.NetCore;
    }
}
