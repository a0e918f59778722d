/*
 * Applies the step's Macros map to files matching Mask in Path. Path is used exactly as given
 * rather than joined to the web root. The step runs only when base skip rules allow and both
 * UseInstallPackageNativeTemplate and UseInstallPackageTemplateValues are enabled.
 */
using System.Collections.Generic;
using Sellezo.Updater.InstallPackages;
using System.Text.Json;
using System.IO;

namespace Sellezo.Updater.Scenario;

public class ScenarioStepReplaceMacros : ScenarioStep
{
    private readonly string _path;
    private readonly string _mask;
    private readonly Dictionary<string, string> _macrosToReplace;

    public override string OperationName => "ReplaceMacros";

    public ScenarioStepReplaceMacros(
        JsonElement step,
        BaseSiteInfo siteInfo,
        BasePkgInfo pkgInfo)
        : base(step, siteInfo, pkgInfo)
    {
        _path = GetParameter("Path");
        _mask = GetParameter("Mask");
        // Params and Macros are looked up case-insensitively, and ParseParameters turns the Macros
        // element into a name-to-value map.
        var macrosToReplace =
            step.GetJsonPropertyIgnoreCase("Params").Value.GetJsonPropertyIgnoreCase("Macros").Value;
        _macrosToReplace = ParseParameters(macrosToReplace);
    }

    protected override bool ExecuteInternal()
    {
        MacrosApplier.ApplyToDirectory(
            _path,
            _mask,
            _macrosToReplace,
            replaceCommonMacros: false, strictMatch: false
        );
        return true;
    }

    public override bool Skip() =>
        base.Skip()
        || !FeatureProvider.GetFeature("UseInstallPackageNativeTemplate")
        || !FeatureProvider.GetFeature("UseInstallPackageTemplateValues");
}
