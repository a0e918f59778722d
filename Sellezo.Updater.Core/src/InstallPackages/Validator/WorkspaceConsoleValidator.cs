/*
 * Prepares the package's workspace console, then sets the site's connection string and schema name
 * on it. Any error is logged and makes Execute return false.
 */
namespace Sellezo.Updater.InstallPackages.Validator;

public class WorkspaceConsoleValidator : IInstallPackageValidator
{
    public static IUpdaterLogger Logger { get; set; } = new NoOpLogger();

    public bool Execute(IInstallPackage installPackage)
    {
        bool result = false;
        try
        {
            var workspaceConsole = installPackage.PkgInfo.WorkspaceConsole;
            workspaceConsole.Prepare();
            FixConfig(workspaceConsole, installPackage.SiteInfo);
            Logger.WriteLineInfo("\tWorkspace console: successful");
            result = true;
        }
        catch (Exception ex)
        {
            Logger.WriteLineError("\tWorkspace console: " + ex.Message);
        }

        return result;
    }

    private static void FixConfig(WorkspaceConsole.IWorkspaceConsole workspaceConsole, ISiteInfo siteInfo)
    {
        try
        {
            workspaceConsole.ConnectionString = siteInfo.ConnectionString;
            workspaceConsole.CurrentSchemaName = siteInfo.CurrentSchemaName;
        }
        catch (Exception ex)
        {
            // The original error is kept only as the inner exception; Execute logs just this outer
            // message with the config path.
            throw new Exception($"Can't save '{workspaceConsole.ConfigFilePath}'", ex);
        }
    }
}
