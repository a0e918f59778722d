/*
 * Grants full control over two configuration folders under the package's web app root to the
 * current Windows account and to the IIS_IUSRS group. Each folder is created first if it does not
 * exist. Any error inside the try is logged and makes Execute return false.
 */
using System.Security.AccessControl;
using System.Security.Principal;

namespace Sellezo.Updater.InstallPackages.Validator;

public class IisValidator : IInstallPackageValidator
{
    public static IUpdaterLogger Logger { get; set; } = new NoOpLogger();

    public bool Execute(IInstallPackage installPackage)
    {
        // Thrown outside the try, so on other systems the exception reaches the caller instead of
        // becoming a false result.
        if (!OperatingSystem.IsWindows())
        {
            throw new PlatformNotSupportedException();
        }

        bool result = false;
        try
        {
            var paths = GetPaths(installPackage.PkgInfo.WebAppRootDirectory);
            var users = GetUsers();

            // Pairs every folder with every account: 2 folders × 2 accounts give 4 rules.
            var pathsToUsers = paths.SelectMany(path => users, (path, user) => (path, user));
            foreach (var (path, user) in pathsToUsers)
            {
                ExtendedFile.EnsureDirectoryExists(path);
                AddAccessRule(path, user, FileSystemRights.FullControl, AccessControlType.Allow);
            }

            Logger.WriteLineInfo("\tAccess for folders: successful");
            result = true;
        }
        catch (Exception ex)
        {
            Logger.WriteLineError("\tAccess for folders: " + ex.Message);
        }

        return result;
    }

    private static IEnumerable<string> GetPaths(string webAppRootDirectory)
    {
        return new[] { "conf", "Norlelia.Configuration/Pkg" }.Select(dir => Path.Combine(webAppRootDirectory, dir));
    }

    private static IEnumerable<string> GetUsers()
    {
        if (!OperatingSystem.IsWindows())
        {
            throw new PlatformNotSupportedException();
        }

        string currentUser = WindowsIdentity.GetCurrent().Name;
        string iis = "IIS_IUSRS";
        return new[] { currentUser, iis };
    }

    private static void AddAccessRule(string path, string userName, FileSystemRights rights, AccessControlType type)
    {
        if (!OperatingSystem.IsWindows())
        {
            throw new PlatformNotSupportedException();
        }

        var dir = new DirectoryInfo(path);
        var dSecurity = dir.GetAccessControl();
        // The rule is inherited by the files and subfolders inside each folder.
        var dRule = new FileSystemAccessRule(userName, rights,
            InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, type);
        dSecurity.AddAccessRule(dRule);
        dir.SetAccessControl(dSecurity);
    }
}
