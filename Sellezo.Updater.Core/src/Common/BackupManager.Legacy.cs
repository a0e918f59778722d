/*
 * Guards, backs up and restores an update run, with each step gated by feature flags read through
 * the replaceable GetFeature delegate. A "CheckRollback" row in the SysSettings table acts as a
 * marker: CreateRollbackMarker inserts it, RemoveRollbackMarker deletes it only when
 * ExecutionResult reports success, and while it exists CheckIfApplicationWasRolledBack aborts the
 * run. Backup and restore both handle the database first and the site directory second, and they
 * turn the first failure into an exception.
 */
namespace Sellezo.Updater.Common
{
	using Configuration;

	using System;

	public static class BackupManager
	{
		/// <summary>
		/// Returns false for every feature name, so rollback checks, backup and restore all stay
		/// off until a host assigns a real lookup.
		/// </summary>
		public static Func<string, bool> GetFeature = feature => false;
		public static IUpdaterLogger Logger { get; set; } = new NoOpLogger();

		public static void CheckIfApplicationWasRolledBack(ISiteInfo siteInfo)
		{
			// Throws only when the flag is on and the marker row still exists, that is, when an
			// earlier run created it and did not finish successfully.
			if (GetFeature("CheckRollback") && !IsRolledBack(siteInfo))
			{
				throw new ApplicationException("Application was not rolled back. " +
												"Update process is terminated. " +
												"Please roll back all changes and try again.");
			}
		}

		public static void CreateRollbackMarker(ISiteInfo siteInfo)
		{
			if (GetFeature("CheckRollback"))
			{
				SysSettingsManager.CreateSysSetting(siteInfo, "CheckRollback");
			}
		}

		public static void RemoveRollbackMarker(ISiteInfo siteInfo)
		{
			// A failed run keeps the marker, so the next CheckIfApplicationWasRolledBack call
			// stops the update.
			if (ExecutionResult.IsSuccess && GetFeature("CheckRollback"))
			{
				SysSettingsManager.DeleteSysSetting(siteInfo, "CheckRollback");
			}
		}

		/// <summary>
		/// Deletes the marker whatever the feature flag or run outcome.
		/// </summary>
		public static void ForceRemoveRollbackMarker(ISiteInfo siteInfo)
		{
			SysSettingsManager.DeleteSysSetting(siteInfo, "CheckRollback");
		}

		private static bool IsRolledBack(ISiteInfo siteInfo)
		{
			// An empty result means no row with this code exists, because GetSysSetting maps a
			// missing row to an empty string.
			return string.IsNullOrEmpty(SysSettingsManager.GetSysSetting(siteInfo, "CheckRollback"));
		}

		private static bool RestoreSite(ISiteInfo siteInfo, IInstallConfig installConfig)
		{
			Logger.WriteLineInfo("\tRestore site");
			// A missing "AppDirectory" key and a blank value are both reported as a false result
			// instead of an exception.
			if (!installConfig.BackupParams.TryGetValue("AppDirectory", out string backupSiteDirectory)
				|| string.IsNullOrWhiteSpace(backupSiteDirectory))
			{
				Logger.WriteLineError("Backup parameter 'AppDirectory' is required and cannot be empty.");
				return false;
			}
			bool isRestored = siteInfo.Restore(siteInfo.WebRootDirectory, backupSiteDirectory);
			if (isRestored)
			{
				Logger.WriteLineInfo("\tRestore site successful");
				return isRestored;
			}
			Logger.WriteLineError("\tRestore site failed");
			return isRestored;
		}

		private static bool RestoreDatabase(ISiteInfo siteInfo, IInstallConfig installConfig)
		{
			Logger.WriteLineInfo("\tRestore database");
			bool isRestored = siteInfo.DbRepository.Restore(installConfig.BackupParams);
			if (isRestored)
			{
				Logger.WriteLineInfo("\tRestore database successful");
				return isRestored;
			}
			Logger.WriteLineError("\tRestore database failed");
			return isRestored;
		}

		public static void BackupApplication(ISiteInfo siteInfo, IInstallConfig installConfig)
		{
			if (!GetFeature("ForceBackup"))
			{
				Logger.WriteLineDebug("Backup application skipped");
				return;
			}
			Logger.WriteLineDebug("Backup application");

			// An empty BackupParams dictionary throws here, while a missing AppDirectory entry
			// alone only makes BackupSite return false.
			if (installConfig.BackupParams.Count == 0)
			{
				throw new Exception("Backup parameters are required and cannot be empty.");
			}

			// The short-circuit && backs up the site only after the database backup succeeds, so a
			// database failure leaves the site untouched.
			var isSiteBacked = BackupDatabase(siteInfo, installConfig) && BackupSite(siteInfo, installConfig);

			if (isSiteBacked)
			{
				Logger.WriteLineInfo("Backup application successful");
				return;
			}
			throw new Exception("Backup application failed");
		}

		public static bool BackupSite(ISiteInfo siteInfo, IInstallConfig installConfig)
		{
			Logger.WriteLineDebug("\tBackup site");
			if (!installConfig.BackupParams.TryGetValue("AppDirectory", out string backupSiteDirectory)
				|| string.IsNullOrWhiteSpace(backupSiteDirectory))
			{
				Logger.WriteLineError("Backup parameter 'AppDirectory' is required and cannot be empty.");
				return false;
			}
			bool isBacked = siteInfo.Backup(siteInfo.WebRootDirectory, backupSiteDirectory);
			if (isBacked)
			{
				Logger.WriteLineInfo("\tBackup site successful");
				return isBacked;
			}
			Logger.WriteLineError("\tBackup site failed");
			return isBacked;
		}

		public static bool BackupDatabase(ISiteInfo siteInfo, IInstallConfig installConfig)
		{
			Logger.WriteLineDebug("\tBackup database");
			bool isBacked = siteInfo.DbRepository.Backup(installConfig.BackupParams);
			if (isBacked)
			{
				Logger.WriteLineInfo("\tBackup database successful");
				return isBacked;
			}
			Logger.WriteLineError("\tBackup database failed");
			return isBacked;
		}

		public static void RestoreApplication(ISiteInfo siteInfo, IInstallConfig installConfig)
		{
			// Restore runs only after a failed run with ForceRestore on, and any other case
			// returns without touching anything.
			if (ExecutionResult.IsSuccess || !GetFeature("ForceRestore"))
			{
				Logger.WriteLineDebug("\tRestore application skipped");
				return;
			}
			Logger.WriteLineInfo("\tRestore application");

			if (installConfig.BackupParams.Count == 0)
			{
				throw new Exception("Backup parameters are required and cannot be empty.");
			}

			// The database is restored first, and a database failure skips the site restore;
			// either failure ends in the exception below.
			var isSiteRestored = RestoreDatabase(siteInfo, installConfig) && RestoreSite(siteInfo, installConfig);

			if (isSiteRestored)
			{
				Logger.WriteLineInfo("\tRestore application successful");
				return;
			}
			throw new Exception("\tRestore application failed");
		}
	}
}
