/*
 * Applies a Macros map to files under the web root, taking path and mask together from a single
 * File parameter split by a regex. It logs an obsolescence warning as soon as it is constructed.
 * It runs only when base skip rules allow and both template feature flags are on.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.IO;
using System.Text.RegularExpressions;
using Sellezo.Updater.InstallPackages;

namespace Sellezo.Updater.Scenario;

public class ScenarioStepFormatMacros : ScenarioStep
{
    private readonly string _path;
    private readonly string _mask;
    private readonly Dictionary<string, string> _macrosToReplace;

    public override string OperationName => "FormatMacros";

    public ScenarioStepFormatMacros(
        JsonElement step,
        BaseSiteInfo siteInfo,
        BasePkgInfo pkgInfo
    ) : base(step, siteInfo, pkgInfo)
    {
        Logger.WriteLineWarning("FormatMacros is obsolete scenario step.\n" +
                                "Use ReplaceMacros scenario step");
        var file = GetParameter("File");
        // Splits File into an optional drive and folder part and a trailing mask:
        // "conf\app.config" gives path "conf\" and mask "app.config", while "*.json" gives an
        // empty path and mask "*.json".
        var regex = new Regex(@"(?<path>(?<disk>[a-zA-Z]:\\)?(?<directory>[\w\-\.\\\/]+[\\\/])?)(?<mask>[\w\.*]+)");
        var groups = regex.Match(file).Groups;
        // An empty path leaves _path as the web root itself; a path with a drive letter is rooted,
        // so Path.Combine returns it unchanged.
        _path = Path.Combine(SiteInfo.WebRootDirectory, groups["path"].Value);
        _mask = groups["mask"].Value;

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
            false, false
        );

        return true;
    }

    public override bool Skip() =>
        base.Skip()
        || !FeatureProvider.GetFeature("UseInstallPackageNativeTemplate")
        || !FeatureProvider.GetFeature("UseInstallPackageTemplateValues");
}
