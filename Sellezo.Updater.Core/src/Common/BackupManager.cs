/*
 * Coordinates database and site backup and restore around an update, along with a rollback marker
 * row kept in SysSettings. Every step is gated by GetFeature, which returns false for every flag
 * until it is replaced, so all gated work is skipped by default. Backup and restore both handle
 * the database first and the site second, stop at the first failure and then throw.
 * CreateRollbackMarker inserts the marker row, RemoveRollbackMarker deletes it only when
 * ExecutionResult reports success, and CheckIfApplicationWasRolledBack throws while the row is
 * still there.
 */
namespace Sellezo.Updater.Common
{
	using System;
	using Sellezo.Updater.Configuration;

	public static class BackupManager
	{
		public static Func<string, bool> GetFeature { get; set; } = featureFlag => false;

		public static IUpdaterLogger Logger { get; set; } = new NoOpLogger();

		public static void CheckIfApplicationWasRolledBack(ISiteInfo siteInfo)
		{
			// Passes when the feature is off or the marker row is absent; a remaining row stops
			// the update.
			if (!GetFeature("CheckRollback") || IsRolledBack(siteInfo))
			{
				return;
			}

			throw new ApplicationException("Application was not rolled back. Update process is terminated. Please roll back all changes and try again.");
		}

		public static void CreateRollbackMarker(ISiteInfo siteInfo)
		{
			if (!GetFeature("CheckRollback"))
			{
				return;
			}

			SysSettingsManager.CreateSysSetting(siteInfo, "CheckRollback");
		}

		public static void RemoveRollbackMarker(ISiteInfo siteInfo)
		{
			// After a failed run the marker stays, so later CheckIfApplicationWasRolledBack calls
			// throw while the row remains.
			if (!ExecutionResult.IsSuccess || !GetFeature("CheckRollback"))
			{
				return;
			}

			SysSettingsManager.DeleteSysSetting(siteInfo, "CheckRollback");
		}

		/// <summary>
		/// Ignores both the feature flag and the run result.
		/// </summary>
		public static void ForceRemoveRollbackMarker(ISiteInfo siteInfo) => SysSettingsManager.DeleteSysSetting(siteInfo, "CheckRollback");

		/// <summary>
		/// GetSysSetting returns an empty string when no row matches, so an absent marker counts as
		/// rolled back.
		/// </summary>
		private static bool IsRolledBack(ISiteInfo siteInfo) => string.IsNullOrEmpty(SysSettingsManager.GetSysSetting(siteInfo, "CheckRollback"));

		/// <summary>
		///     Returns true when backup/restore is enabled but sellezo.json has no 'Backup' block. The caller should then skip the operation instead of
		///     attempting a backup/restore against null parameters.
		/// </summary>
		private static bool HasNoBackupBlock(IInstallConfig installConfig, string operation, string feature)
		{
			// The property pattern is false for null as well as for an empty dictionary, so both
			// count as having no Backup block.
			if (installConfig.BackupParams is { Count: > 0 })
			{
				return false;
			}

			Logger.WriteLineWarning($"{operation} skipped: the feature '{feature}' is on, but sellezo.json has no 'Backup' block ('AppDirectory', 'DbDirectory').");
			return true;
		}

		private static bool RestoreSite(ISiteInfo siteInfo, IInstallConfig installConfig)
		{
			Logger.WriteLineInfo("\tRestore site");

			// Only the site steps read AppDirectory here; the database steps hand the whole
			// BackupParams to the repository.
			if (!installConfig.BackupParams.TryGetValue("AppDirectory", out string backupPath)
				|| string.IsNullOrWhiteSpace(backupPath))
			{
				Logger.WriteLineError("Backup parameter 'AppDirectory' is required and cannot be empty.");
				return false;
			}

			bool success = siteInfo.Restore(siteInfo.WebRootDirectory, backupPath);
			if (success)
			{
				Logger.WriteLineInfo("\tRestore site successful");
			}
			else
			{
				Logger.WriteLineError("\tRestore site failed");
			}

			return success;
		}

		private static bool RestoreDatabase(ISiteInfo siteInfo, IInstallConfig installConfig)
		{
			Logger.WriteLineInfo("\tRestore database");

			bool success = siteInfo.DbRepository.Restore(installConfig.BackupParams);
			if (success)
			{
				Logger.WriteLineInfo("\tRestore database successful");
			}
			else
			{
				Logger.WriteLineError("\tRestore database failed");
			}

			return success;
		}

		public static void BackupApplication(ISiteInfo siteInfo, IInstallConfig installConfig)
		{
			if (!GetFeature("ForceBackup"))
			{
				Logger.WriteLineDebug("Backup application skipped");
				return;
			}

			Logger.WriteLineDebug("Backup application");

			if (HasNoBackupBlock(installConfig, "Backup application", "ForceBackup"))
			{
				return;
			}

			// && short-circuits, so a failed database backup skips the site backup; either failure
			// throws below.
			if ((BackupDatabase(siteInfo, installConfig) && BackupSite(siteInfo, installConfig)))
			{
				Logger.WriteLineInfo("Backup application successful");
				return;
			}

			throw new Exception("Backup application failed");
		}

		public static bool BackupSite(ISiteInfo siteInfo, IInstallConfig installConfig)
		{
			Logger.WriteLineDebug("\tBackup site");

			if (!installConfig.BackupParams.TryGetValue("AppDirectory", out string backupPath)
				|| string.IsNullOrWhiteSpace(backupPath))
			{
				Logger.WriteLineError("Backup parameter 'AppDirectory' is required and cannot be empty.");
				return false;
			}

			bool success = siteInfo.Backup(siteInfo.WebRootDirectory, backupPath);
			if (success)
			{
				Logger.WriteLineInfo("\tBackup site successful");
			}
			else
			{
				Logger.WriteLineError("\tBackup site failed");
			}

			return success;
		}

		public static bool BackupDatabase(ISiteInfo siteInfo, IInstallConfig installConfig)
		{
			Logger.WriteLineDebug("\tBackup database");

			bool success = siteInfo.DbRepository.Backup(installConfig.BackupParams);
			if (success)
			{
				Logger.WriteLineInfo("\tBackup database successful");
			}
			else
			{
				Logger.WriteLineError("\tBackup database failed");
			}

			return success;
		}

		public static void RestoreApplication(ISiteInfo siteInfo, IInstallConfig installConfig)
		{
			// Runs only after a failed run with ForceRestore on; a successful run skips restore
			// whatever the flag says.
			if (ExecutionResult.IsSuccess || !GetFeature("ForceRestore"))
			{
				Logger.WriteLineDebug("\tRestore application skipped");
				return;
			}

			Logger.WriteLineInfo("\tRestore application");

			if (HasNoBackupBlock(installConfig, "\tRestore application", "ForceRestore"))
			{
				return;
			}

			// If the database restore fails, the site is left untouched and the method throws.
			if ((RestoreDatabase(siteInfo, installConfig) && RestoreSite(siteInfo, installConfig)))
			{
				Logger.WriteLineInfo("\tRestore application successful");
				return;
			}

			throw new Exception("\tRestore application failed");
		}
	}
}
