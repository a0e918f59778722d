/*
 * Describes a .NET Framework build package: the web app sits in a subfolder of the web root, uses
 * Web.config, and ApplicationType is NetFramework.
 */
using Sellezo.Updater.Configuration;

namespace Sellezo.Updater.InstallPackages;

public class NetFxPkgInfo : BasePkgInfo
{
    public override string WebAppRootDirectory
    {
        get
        {
            return Path.Combine(WebRootDirectory, "Norlelia.WebApp");
        }
    }

    public override string WebConfigFileName
    {
        get
        {
            return "Web.config";
        }
    }

    public NetFxPkgInfo(string directory) : base(directory)
    {
        ApplicationType = ApplicationType.NetFramework;
    }
}
