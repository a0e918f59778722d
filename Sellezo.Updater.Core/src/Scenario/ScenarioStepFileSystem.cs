/*
 * Base for file-system steps. It supplies a per-site temp folder and copy and delete helpers that
 * run ExtendedFile calls under a spinner and turn exceptions into logged messages and a bool
 * result. It also holds the fixed list of client content folders. Backup copies each entry's
 * source to its destination, and restore copies destination back to source, so both steps depend
 * on this one list.
 */
using System;
using System.IO;
using System.Text.Json;
using Sellezo.Updater.InstallPackages;

namespace Sellezo.Updater.Scenario;

public abstract class ScenarioStepFileSystem : ScenarioStep
{
    /// <summary>
    /// Named after WebRootName, so backup and restore of the same site meet in the same folder; a
    /// web root named "shop" gives "&lt;temp&gt;/shop".
    /// </summary>
    public string DestinationTempPath => Path.Combine(Path.GetTempPath(),
        SiteInfo.WebRootName);

    public ScenarioStepFileSystem(
        JsonElement step,
        BaseSiteInfo siteInfo,
        BasePkgInfo pkgInfo) : base(step, siteInfo, pkgInfo) { }

    /// <summary>
    /// Returns true only when ExtendedFile.CopyFiles throws nothing; any exception is logged as an
    /// error and gives false, leaving the caller to decide whether that stops anything. The default
    /// mask "*" takes every file, and onlyDiff is passed straight through.
    /// </summary>
    internal bool CopyFile(string sourcePath, string destinationPath, string mask = "*", bool onlyDiff = false)
    {
        var result = false;
        try
        {
            Logger.WriteLineDebug($"Copy files" +
                                  $"\n\tfrom '{sourcePath}'" +
                                  $"\n\tto '{destinationPath}'" +
                                  $"\n\tonlyDiff '{onlyDiff}'");
            Logger.WriteLineProgressWithSpinner(ctx =>
            {
                ctx.Status("Copying files...");
                ExtendedFile.CopyFiles(sourcePath, destinationPath, mask, onlyDiff);
            });

            result = true;
        }
        catch (Exception e)
        {
            LogError($"Can't copy {sourcePath} to {destinationPath}\n" +
                     $"{e.Message}");
        }

        return result;
    }

    /// <summary>
    /// ignoreError is both handed to RecursiveDelete and used here: with it set, an exception is
    /// logged as a warning and the method still returns true; without it, the exception is logged
    /// as an error and the result is false.
    /// </summary>
    internal bool RemoveFile(string path, string mask = "*", bool ignoreError = false)
    {
        var result = false;
        try
        {
            Logger.WriteLineProgressWithSpinner(ctx =>
            {
                ctx.Status("Removing files...");
                ExtendedFile.RecursiveDelete(path, mask, ignoreError, true);
            });

            result = true;
        }
        catch (Exception e)
        {
            if (ignoreError)
            {
                LogWarning($"Can't delete {path}\n{e.Message}");
                return true;
            }

            LogError($"Can't delete {path}\n{e.Message}");
        }

        return result;
    }

    /// <summary>
    /// Returns anonymous objects typed as dynamic so callers read source, destination and rule at
    /// runtime; those member names must match what callers use. The two Certificates sources share
    /// a folder name, so the web app copy gets the distinct destination "WebAppCertificates".
    /// </summary>
    internal dynamic GetClientFilesTargets()
    {
        return new[]
        {
            new
            {
                source = Path.Combine(SiteInfo.WebAppRootDirectory, "Norlelia.Configuration", "Pkg"),
                destination = Path.Combine(DestinationTempPath, "Pkg"),
                rule = "Pkg"
            },
            new
            {
                source = Path.Combine(SiteInfo.WebAppRootDirectory, "SspServices"),
                destination = Path.Combine(DestinationTempPath, "SspServices"),
                rule = "SspServices"
            },
            new
            {
                source = Path.Combine(SiteInfo.WebAppRootDirectory, "conf", "inactive-packages"),
                destination = Path.Combine(DestinationTempPath, "inactive-packages"),
                rule = "inactive-packages"
            },
            new
            {
                source = Path.Combine(SiteInfo.WebAppRootDirectory, "conf", "pluginPackages"),
                destination = Path.Combine(DestinationTempPath, "pluginPackages"),
                rule = "pluginPackages"
            },
            new
            {
                source = Path.Combine(SiteInfo.WebRootDirectory, "Certificates"),
                destination = Path.Combine(DestinationTempPath, "Certificates"),
                rule = "Certificates"
            },
            new
            {
                source = Path.Combine(SiteInfo.WebAppRootDirectory, "Certificates"),
                destination = Path.Combine(DestinationTempPath, "WebAppCertificates"),
                rule = "WebAppCertificates"
            }
        };
    }
}
