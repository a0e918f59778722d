/*
 * Rejects a package older than the site and passes one that is equal or newer, logging a warning
 * when the versions match. Any error, including a lower version, is logged and gives false.
 */
namespace Sellezo.Updater.InstallPackages.Validator;

public class VersionValidator : IInstallPackageValidator
{
    public static IUpdaterLogger Logger { get; set; } = new NoOpLogger();

    public bool Execute(IInstallPackage installPackage)
    {
        bool result = false;

        try
        {
            Logger.WriteLineDebug("\tChecking for version:");
            Version packageVersion = installPackage.PkgInfo.Version;
            Version siteVersion = (installPackage.SiteInfo as BaseSiteInfo).GetVersion();
            // The site version is cut to the package's length. Package 8.1 against site 8.1.3
            // compares 8.1 with 8.1 and passes. Package 8.1.2 against 8.1.3 is lower and fails.
            var siteVersionToComparison = packageVersion.Build < 0 ? new Version(siteVersion.Major, siteVersion.Minor) : new Version(siteVersion.Major, siteVersion.Minor, siteVersion.Build);

            if (packageVersion < siteVersionToComparison)
            {
                throw new Exception($"\t\tinstall package version '{packageVersion}' is lower than site version '{siteVersionToComparison}'");
            }

            if (packageVersion == siteVersionToComparison)
            {
                Logger.WriteLineWarning($"\t\tinstall package version '{packageVersion}' is the same as site version");
                result = true;
            }
            else
            {
                Logger.WriteLineInfo($"\t\tinstall package version '{packageVersion}' is higher than site version '{siteVersionToComparison}'");
                result = true;
            }
        }
        catch (Exception ex)
        {
            Logger.WriteLineError("\tChecking for version: " + ex.Message);
        }

        return result;
    }
}
