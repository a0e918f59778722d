/*
 * Site layout for .NET Core deployments: the app root and binaries sit directly in the web root,
 * and settings live in Norlelia.WebHost.dll.config beside them.
 */
using Sellezo.Updater.Configuration;

namespace Sellezo.Updater
{
    public class NetCoreSiteInfo : BaseSiteInfo
    {
        public override string WebConfigFileName => "Norlelia.WebHost.dll.config";
        public override ApplicationType ApplicationType => ApplicationType.NetCore;

        public NetCoreSiteInfo(IInstallConfig installConfig) : base(installConfig) { }

        public override string GetWebAppRootDirectory() => WebRootDirectory;

        public override string GetBinDirectory() => WebRootDirectory;
    }
}
