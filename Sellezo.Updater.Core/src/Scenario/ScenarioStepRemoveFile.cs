/*
 * Deletes files matching Mask under the web root and stops the scenario on failure. If the
 * ForceSkipRemoveFileStepErrors feature is on, delete errors only produce a warning and the step
 * reports success.
 */
using System.Text.Json;
using Sellezo.Updater.InstallPackages;

namespace Sellezo.Updater.Scenario;

public class ScenarioStepRemoveFile : ScenarioStepFileSystem
{
    private readonly string _mask;

    public override string OperationName => "RemoveFile";
    public override ErrorAction ErrorAction => ErrorAction.Stop;

    public ScenarioStepRemoveFile(
        JsonElement step,
        BaseSiteInfo siteInfo,
        BasePkgInfo pkgInfo) : base(step, siteInfo, pkgInfo)
    {
        _mask = GetParameter("Mask");
    }

    protected override bool ExecuteInternal()
    {
        return RemoveFile(SiteInfo.WebRootDirectory, _mask,
            FeatureProvider.GetFeature("ForceSkipRemoveFileStepErrors"));
    }
}
