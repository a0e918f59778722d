/*
 * Copies files matching the step's Mask from its Path parameter into the site's web root. Because
 * ErrorAction is Stop, a false result from CopyFile halts the scenario.
 */
using System.Text.Json;
using Sellezo.Updater.InstallPackages;

namespace Sellezo.Updater.Scenario;

public class ScenarioStepCopyFile : ScenarioStepFileSystem
{
    private readonly string mask;
    private readonly string sourcePath;
    /// <summary>
    /// Read at execution time, so a subclass can override it to redirect the copy.
    /// </summary>
    protected virtual string DestinationPath => SiteInfo.WebRootDirectory;
    public override string OperationName => "CopyFile";
    public override ErrorAction ErrorAction => ErrorAction.Stop;

    public ScenarioStepCopyFile(
        JsonElement step,
        BaseSiteInfo siteInfo,
        BasePkgInfo pkgInfo) : base(step, siteInfo, pkgInfo)
    {
        mask = GetParameter("Mask");
        sourcePath = GetParameter("Path");
    }

    protected override bool ExecuteInternal()
    {
        return CopyFile(sourcePath, DestinationPath, mask);
    }
}
