/*
 * Site layout for .NET Framework deployments: Web.config sits in the web root, binaries in its bin
 * folder, and the app root in the Norlelia.WebApp subfolder, so the version is read from
 * bin\Norlelia.Common.dll.
 */
using System.IO;
using Sellezo.Updater.Configuration;

namespace Sellezo.Updater
{
    public class NetFxSiteInfo : BaseSiteInfo
    {
        public override string WebConfigFileName => "Web.config";
        public override ApplicationType ApplicationType => ApplicationType.NetFramework;

        public NetFxSiteInfo(IInstallConfig installConfig) : base(installConfig) { }

        public override string GetWebAppRootDirectory() => Path.Combine(WebRootDirectory, "Norlelia.WebApp");

        public override string GetBinDirectory() => Path.Combine(WebRootDirectory, "bin");
    }
}
