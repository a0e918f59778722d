/*
 * Builds the ordered list of packages to apply from the subfolders of one directory. The
 * constructor throws when the directory is missing or has no subfolders. It turns each subfolder
 * into a package and sorts them by ascending version. Execute then prints, validates, runs and
 * reports each package in that order.
 */
using Sellezo.Updater.Common;
using Sellezo.Updater.Exceptions;

namespace Sellezo.Updater.InstallPackages;

public class InstallPackageList : List<IInstallPackage>, ILogCollector
{
    public static IUpdaterLogger Logger { get; set; } = new NoOpLogger();

    public InstallPackageList(string installPackagesPath, ISiteInfo siteInfo)
    {
        LoadInstallPackageList(installPackagesPath, siteInfo);
    }

    private void LoadInstallPackageList(string installPackagesPath, ISiteInfo siteInfo)
    {
        if (!Directory.Exists(installPackagesPath))
        {
            throw new InstallPackagesPathException(installPackagesPath);
        }

        var installPackages = Directory
            .GetDirectories(installPackagesPath)
            .Select(path => new InstallPackage(siteInfo, path))
            .OrderBy(installPackage => installPackage.PkgInfo.Version);

        if (!installPackages.Any())
        {
            throw new InstallPackagesCountException(installPackagesPath);
        }

        AddRange(installPackages);
    }

    public bool Execute()
    {
        // All stops at the first package whose scenario returns false, so later, newer packages
        // are neither validated nor run, and the overall result is false.
        return this.All(installPackage =>
        {
            installPackage.PrintInfo();
            installPackage.Validate();
            var result = installPackage.ExecuteScenario();
            installPackage.PrintResult(result);
            return result;
        });
    }

    public void CollectLogs(string destinationPath)
    {
        Logger.WriteLineInfo("Version logs:");
        this.ForEach(installPackage => (installPackage as ILogCollector).CollectLogs(destinationPath));
        Logger.WriteLineInfo("");
    }
}
