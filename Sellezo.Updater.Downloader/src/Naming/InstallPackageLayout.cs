/*
 * Supplies the fixed folder and archive names of the installer layout and builds package directory
 * names through VersionTokens. Example: version 8.1.2 yields "8_01" when the folder covers the
 * minor line and "8_01_2" otherwise.
 */
namespace Sellezo.Updater.Downloader.Naming;

/// <summary>
/// Names the platform-version directories and ResKit folder in the installer layout.
/// </summary>
public static class InstallPackageLayout
{
    public static string InstallPackagesFolderName => "InstallPackages";
    public static string ScenarioFolderName => "Scenario";
    public static string ResKitFolderName => "ResKit";
    public static string ResKitArchiveName => "ResKit.zip";

    /// <summary>
    /// Gets the local installer-package directory inside the working directory.
    /// </summary>
    public static string GetInstallPackagesDirectory(string workDirectory) =>
        Path.Combine(workDirectory, InstallPackagesFolderName);

    /// <summary>
    /// Resolves the archive folder name for a target version, either for its whole minor line
    /// or for the specific build.
    /// </summary>
    public static string GetPackageDirectoryName(Version versionTo, bool coversMinorLine) =>
        coversMinorLine
            ? VersionTokens.ToMinorDirectoryName(versionTo)
            : VersionTokens.ToDirectoryName(versionTo);
}
