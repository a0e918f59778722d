/*
 * Copies each client content folder from GetClientFilesTargets out of the site into a per-site
 * folder under the system temp path, then saves custom configuration values through
 * CustomConfigValues. A target whose site folder does not exist is logged and skipped. The restore
 * step reads this same temp folder back.
 */
using System.IO;
using System.Text.Json;
using Sellezo.Updater.InstallPackages;

namespace Sellezo.Updater.Scenario;

public class ScenarioStepBackupClientStaticContent : ScenarioStepFileSystem
{
    public override string OperationName => "BackupClientStaticContent";

    public ScenarioStepBackupClientStaticContent(
        JsonElement step,
        BaseSiteInfo siteInfo,
        BasePkgInfo pkgInfo) : base(step, siteInfo, pkgInfo) { }

    private void BackupClientStaticFiles()
    {
        Logger.WriteLineDebug("Backuping client content files:");
        // The temp root is created first so every per-target destination beneath it has an
        // existing parent.
        ExtendedFile.EnsureDirectoryExists(DestinationTempPath);

        var clientFilesTargets = GetClientFilesTargets();
        foreach (var clientFilesTarget in clientFilesTargets)
        {
            string source = clientFilesTarget.source;
            string destination = clientFilesTarget.destination;
            
            if (!Directory.Exists(source))
            {
                Logger.WriteLineDebug($"{source} not found; skipped");
                continue;
            }
            CopyFile(source, destination);
        }
    }

    private void BackupClientCustomConfig()
    {
        var config =
            new CustomConfigValues(SiteInfo, PkgInfo);
        config.Backup();
    }

    protected override bool ExecuteInternal()
    {
        BackupClientStaticFiles();
        // Static files are copied before the config backup runs.
        BackupClientCustomConfig();

        return true;
    }
}
