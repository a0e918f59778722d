/*
 * Decides before an update whether the packages directory can be used, and reports Missing,
 * Outdated or Available. Only subfolders whose names parse as versions count as packages. Each one
 * is checked for a zip archive and an update scenario, unless config flags skip those checks. The
 * collected versions are then compared with the site version. An outdated package takes precedence
 * over missing content, and a directory with no package folders counts as Missing.
 */
using Sellezo.Updater.Configuration;

namespace Sellezo.Updater.InstallPackages;

public class InstallPackagesChecker
{
    private readonly IInstallConfig _installConfig;
    private readonly ISiteInfo _siteInfo;

    private const string ScenarioDirectoryName = "Scenario";
    private const string ScenarioFileName = "UpdateScenario.json";
    private const string CheckMessage = "Checking required update packages and scenarios:";
    private const string InstallPackagesPathConfigKey = "InstallPackagesPath";
    private const string SkipBinaryConfigKey = "SkipBinary";
    private const string SkipScenarioConfigKey = "SkipScenario";

    public static IUpdaterLogger Logger { get; set; } = new NoOpLogger();

    public InstallPackagesChecker(IInstallConfig installConfig, ISiteInfo siteInfo)
    {
        _installConfig = installConfig;
        _siteInfo = siteInfo;
    }

    public InstallPackagesState CheckAvailability()
    {
        Logger.WriteLineDebug(CheckMessage);

        string installPackagesPath = _installConfig[InstallPackagesPathConfigKey];
        if (string.IsNullOrWhiteSpace(installPackagesPath))
        {
            Logger.WriteLineWarning("\t'InstallPackagesPath' is not specified in the configuration");
            return InstallPackagesState.Missing;
        }

        Logger.WriteLineDebug($"\tat directory '{installPackagesPath}'");

        if (!Directory.Exists(installPackagesPath))
        {
            Logger.WriteLineWarning($"\tinstall packages directory '{installPackagesPath}' does not exist");
            return InstallPackagesState.Missing;
        }

        string[] packageDirectories = Directory.GetDirectories(installPackagesPath);
        var packageVersions = new List<Version>();
        // Combined with &= so that CheckPackageContent still runs and logs for every package after
        // one has failed.
        bool content = true;

        foreach (string packageDirectory in packageDirectories)
        {
            var version = GetVersionFromDirectoryName(packageDirectory);
            // A folder named '8_1_0' becomes 8.1.0. Other names, including a bare '8' (Version
            // needs at least two parts), give null and are skipped with a warning.
            if (version == null)
            {
                Logger.WriteLineWarning($"\t'{new DirectoryInfo(packageDirectory).Name}' is not an install package directory; expected name like '8_1_0'");
                continue;
            }

            packageVersions.Add(version);
            content &= CheckPackageContent(packageDirectory);
        }

        if (packageVersions.Count == 0)
        {
            Logger.WriteLineWarning($"\tno install packages found in '{installPackagesPath}'");
            return InstallPackagesState.Missing;
        }

        // The version check comes before the content result, so a directory with an outdated
        // package reports Outdated even when some content is missing.
        if (!CheckPackageVersions(packageVersions))
        {
            return InstallPackagesState.Outdated;
        }

        if (!content)
        {
            return InstallPackagesState.Missing;
        }

        Logger.WriteLineInfo($"{CheckMessage} all {packageVersions.Count} install package(s) are available\n");
        return InstallPackagesState.Available;
    }

    private bool GetConfigFlag(string key)
    {
        // A missing key, or any text other than 'true' or 'false' in any letter case, reads as
        // false, so the check stays on.
        return bool.TryParse(_installConfig[key], out bool result) && result;
    }

    private static Version GetVersionFromDirectoryName(string path)
    {
        // Underscores become dots. '8_1' gives 8.1 with Build -1, which later selects the two-part
        // comparison.
        string directoryName = new DirectoryInfo(path).Name.Replace("_", ".");
        return Version.TryParse(directoryName, out var version) ? version : null;
    }

    private Version GetSiteVersion()
    {
        try
        {
            Version version = _siteInfo?.Version;
            return version == null ? null : new Version(version.Major, version.Minor, version.Build);
        }
        catch (Exception ex)
        {
            Logger.WriteLineDebug($"\tsite version is unavailable ({ex.Message}); version comparison skipped");
            return null;
        }
    }

    /// <summary>Checks that a package has all the files the update requires: binaries archive and update scenario.</summary>
    private bool CheckPackageContent(string packageDirectory)
    {
        string packageName = new DirectoryInfo(packageDirectory).Name;
        var missing = new List<string>();

        if (!GetConfigFlag(SkipBinaryConfigKey)
            && !Directory.EnumerateFiles(packageDirectory, "*.zip").Any())
        {
            missing.Add("binaries archive (*.zip)");
        }

        string scenarioPath = Path.Combine(packageDirectory, ScenarioDirectoryName, ScenarioFileName);
        if (!GetConfigFlag(SkipScenarioConfigKey) && !File.Exists(scenarioPath))
        {
            missing.Add($"update scenario ({ScenarioDirectoryName}\\{ScenarioFileName})");
        }

        if (missing.Count > 0)
        {
            Logger.WriteLineWarning($"\t'{packageName}': missing {string.Join(", ", missing)}");
            return false;
        }

        Logger.WriteLineDebug($"\t'{packageName}': binaries archive and update scenario are present");
        return true;
    }

    /// <summary>Checks that no available package is older than the current site version.</summary>
    private bool CheckPackageVersions(List<Version> packageVersions)
    {
        Version siteVersion = GetSiteVersion();
        if (siteVersion == null)
        {
            // Without a site version no package can be judged outdated, so the check passes.
            return true;
        }

        var outdatedVersions = packageVersions
            .Where(packageVersion => packageVersion < GetComparableSiteVersion(siteVersion, packageVersion))
            .ToList();

        outdatedVersions.ForEach(packageVersion =>
            Logger.WriteLineWarning($"\tinstall package version '{packageVersion}' is lower than site version '{siteVersion}'; outdated"));

        return outdatedVersions.Count == 0;
    }

    /// <summary>
    /// A 2-number package version is compared with 2 numbers from the site version.
    /// </summary>
    private static Version GetComparableSiteVersion(Version siteVersion, Version packageVersion)
    {
        // Build is -1 when the package version has only two parts, e.g. 8.1, so the site version
        // is cut to the same length.
        return packageVersion.Build >= 0
            ? new Version(siteVersion.Major, siteVersion.Minor, siteVersion.Build)
            : new Version(siteVersion.Major, siteVersion.Minor);
    }
}
