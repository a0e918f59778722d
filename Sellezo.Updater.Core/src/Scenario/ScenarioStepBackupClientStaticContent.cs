/*
 * A file-system step that copies every client static directory that exists from
 * GetClientFilesTargets to its destination. It then backs up the site's custom configuration
 * values through CustomConfigValues. It returns true whenever it finishes; any exception is
 * recorded as a failed Result by the base Execute.
 */
using Sellezo.Updater.InstallPackages;

using System.IO;

namespace Sellezo.Updater.Scenario;

/// <summary>
/// Represents a step in a scenario that backs up client static content.
/// </summary>
public class ScenarioStepBackupClientStaticContent(
	System.Text.Json.JsonElement step,
	BaseSiteInfo siteInfo,
	BasePkgInfo pkgInfo)
	: ScenarioStepFileSystem(step, siteInfo, pkgInfo)
{
	/// <summary>
	/// Gets the name of the operation for this scenario step.
	/// </summary>
	public override string OperationName => "BackupClientStaticContent";

	/// <summary>
	/// Backups the client static files.
	/// </summary>
	private void BackupClientStaticFiles()
	{
		Logger.WriteLineDebug("Backuping client content files:");
		// The temporary destination is created before the loop, so every copy has a parent
		// directory to write into.
		DestinationTempPath.EnsureDirectoryExists();

		var staticFiles = GetClientFilesTargets();
		foreach (var target in staticFiles)
		{
			string sourcePath = target.source;
			string destinationPath = target.destination;

			// A missing source directory is logged and skipped; it never fails the step.
			if (Directory.Exists(sourcePath) is false)
			{
				Logger.WriteLineDebug(sourcePath + " not found; skipped");
				continue;
			}

			CopyFile(sourcePath, destinationPath, "*", false);
		}
	}

	/// <summary>
	/// Backups client custom config.
	/// </summary>
	private void BackupClientCustomConfig()
	{
		new CustomConfigValues(SiteInfo, PkgInfo).Backup();
	}

	/// <summary>
	/// Executes the specific logic for the scenario step.
	/// </summary>
	/// <returns>True if the scenario step execution is successful.</returns>
	protected override bool ExecuteInternal()
	{
		// The files are copied before the configuration is backed up, so an exception during the
		// file copy means the configuration backup never runs.
		BackupClientStaticFiles();
		BackupClientCustomConfig();

		return true;
	}
}
