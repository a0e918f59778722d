/*
 * Checks that the package zip can be read, then replaces the web root directory with the zip's
 * contents. Any failure, from a missing path to a broken archive or a folder that cannot be
 * deleted, is logged and makes Execute return false.
 */
using System.IO.Compression;

namespace Sellezo.Updater.InstallPackages.Validator;

public class ArchiveValidator : IInstallPackageValidator
{
    public static IUpdaterLogger Logger { get; set; } = new NoOpLogger();

    public bool Execute(IInstallPackage installPackage)
    {
        bool result = false;
        try
        {
            Logger.WriteLineDebug("\tUnpacking:");

            IPkgInfo pkgInfo = installPackage.PkgInfo;
            string installPackageFilePath = GetInstallPackageFilePath(pkgInfo);
            PrepareAppDirectory(pkgInfo, installPackageFilePath);

            Logger.WriteLineInfo("\tUnpacking: successful");
            result = true;
        }
        catch (Exception ex)
        {
            Logger.WriteLineError("\tUnpacking: " + ex.Message);
        }

        return result;
    }

    private static string GetInstallPackageFilePath(IPkgInfo pkgInfo)
    {
        string zip = pkgInfo.ZipPath;
        if (string.IsNullOrWhiteSpace(zip))
        {
            // An empty ZipPath means the package has no archive. The exception is caught and
            // logged by Execute.
            throw new FileNotFoundException("No one *.zip found");
        }

        Logger.WriteLineDebug($"\t\tzip was found at '{zip}'");
        Logger.WriteLineDebug("\t\tChecking zip for validity:");

        try
        {
            using (var archive = ZipFile.OpenRead(zip))
            {
                // Reading Entries forces every entry header to be parsed, so a truncated or
                // non-zip file fails here rather than partway through extraction.
                _ = archive.Entries;
                Logger.WriteLineInfo("\t\tChecking zip for validity: valid");
            }
        }
        catch
        {
            Logger.WriteLineError("\t\tChecking zip for validity: broken");
            throw;
        }

        return zip;
    }

    private static void PrepareAppDirectory(IPkgInfo pkgInfo, string zip)
    {
        string destination = pkgInfo.WebRootDirectory;
        Logger.WriteLineDebug($"\t\tUnpacking app to '{destination}'");

        var appDirectory = new DirectoryInfo(destination);
        if (appDirectory.Exists)
        {
            Logger.WriteLineWarning("\t\tUnpacking app: directory already exists, deleting first");
            // Deleted recursively so that no files from the previous build remain, and so that
            // ExtractToDirectory, which does not overwrite, meets no existing files.
            appDirectory.Delete(true);
        }

        ZipFile.ExtractToDirectory(zip, destination);
        Logger.WriteLineInfo("\t\tUnpacking app: success");
    }
}
