/*
 * Reuses the copy-file step unchanged except that files go to conf/bin under the web application
 * root instead of the web root, so Mask and Path keep the same meaning.
 */
using System.IO;
using System.Text.Json;
using Sellezo.Updater.InstallPackages;

namespace Sellezo.Updater.Scenario;

public class ScenarioStepCopyConfigurationFile : ScenarioStepCopyFile
{
    protected override string DestinationPath => Path.Combine(SiteInfo.WebAppRootDirectory, "conf", "bin");
    public override string OperationName => "CopyConfigurationFile";

    public ScenarioStepCopyConfigurationFile(
        JsonElement step,
        BaseSiteInfo siteInfo,
        BasePkgInfo pkgInfo) : base(step, siteInfo, pkgInfo) { }
}
