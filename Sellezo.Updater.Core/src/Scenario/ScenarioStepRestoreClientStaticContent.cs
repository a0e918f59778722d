/*
 * Reverses the backup step. For each target with a backup in the temp folder, it copies that
 * backup onto the site folder, creating the site folder if needed. It then restores custom
 * configuration values and deletes the temp folder. Targets without a backup are skipped.
 */
using System.IO;
using System.Text.Json;
using Sellezo.Updater.InstallPackages;

namespace Sellezo.Updater.Scenario;

public class ScenarioStepRestoreClientStaticContent : ScenarioStepFileSystem
{
    public override string OperationName => "RestoreClientStaticContent";

    public ScenarioStepRestoreClientStaticContent(
        JsonElement step,
        BaseSiteInfo siteInfo,
        BasePkgInfo pkgInfo) : base(step, siteInfo, pkgInfo) { }

    private void RestoreClientStaticFiles()
    {
        Logger.WriteLineDebug("Restoring client content files:");

        var clientFilesTargets = GetClientFilesTargets();
        foreach (var clientFilesTarget in clientFilesTargets)
        {
            string source = clientFilesTarget.source;
            string destination = clientFilesTarget.destination;
            
            // A missing backup means that target was never backed up, so there is nothing to
            // restore.
            if (!Directory.Exists(destination))
            {
                Logger.WriteLineDebug($"{destination} not found; skipped");
                continue;
            }

            if (!Directory.Exists(source))
            {
                Logger.WriteLineDebug($"{source} not found; created");
                ExtendedFile.EnsureDirectoryExists(source);
            }

            // Only the Pkg folder is copied with onlyDiff; every other folder is copied in full.
            bool onlyDiff = clientFilesTarget.rule == "Pkg";
            // The arguments are reversed relative to backup: the temp copy is the source and the
            // site folder is the target.
            CopyFile(destination, source, "*", onlyDiff);
        }
    }

    private void RestoreClientCustomConfig()
    {
        var config = new CustomConfigValues(SiteInfo, PkgInfo);
        config.Restore();
    }

    protected override bool ExecuteInternal()
    {
        RestoreClientStaticFiles();
        RestoreClientCustomConfig();

        Logger.WriteLineDebug($"Removing temporary files in '{DestinationTempPath}'");
        // Runs after both restore parts because they read from this folder.
        ExtendedFile.RecursiveDelete(DestinationTempPath, "*", false);
        return true;
    }
}
