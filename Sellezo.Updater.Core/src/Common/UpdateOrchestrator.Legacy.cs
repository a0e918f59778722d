/*
 * Runs the updater's commands: a full update, a package download, showing the changelog and
 * removing the rollback marker. All behaviour hooks are static settable properties with no-op or
 * empty defaults, so every instance shares them and the host must assign them before a run.
 * RunUpdate loads the config and site info, creates hosting and runs BeforeUpdate. BeforeUpdate
 * does the version and prerequisite checks, ensures packages are present (downloading once if
 * needed), records microservice states, stops hosting and backs up. RunUpdate then executes the
 * packages into Environment.ExitCode, and AfterUpdate finishes with cache clearing, hosting start,
 * restore and log collection. The file also defines the package availability states used by these
 * checks.
 */
namespace Sellezo.Updater.Common
{
	using System;
	using System.Collections.Generic;
	using System.IO;
	using Sellezo.Updater;
	using Sellezo.Updater.Configuration;
	using Sellezo.Updater.Exceptions;
	using Sellezo.Updater.Hosting;
	using Sellezo.Updater.InstallPackages;
	using Sellezo.Updater.Microservices;
	using Sellezo.Updater.PowerShell;
	using Sellezo.Updater.Prerequisites;
	

	/// <summary>
	/// Orchestrates the updater run: version checks, prerequisites, package installation,
	/// backup/restore, hosting control, log collection, downloader execution and changelog viewing.
	/// </summary>
	public sealed class UpdateOrchestrator : IUpdateOrchestrator
	{
		/// <summary>
		/// Function name that PowerShellExecutor invokes inside the downloader script.
		/// </summary>
		private const string DownloaderScriptEntryPoint = "Main";
		
		/// <summary>
		/// Subfolder of WorkDirectory where the downloader puts packages; used here only to compare
		/// against InstallPackagesPath when explaining a failure.
		/// </summary>
		private const string DownloaderOutputFolderName = "InstallPackages";
		/// <summary>
		/// Config key read only when building the still-missing message, to hint that a set value
		/// limits what is downloaded.
		/// </summary>
		private const string TargetVersionConfigKey = "TargetVersion";
		
		// Sink for all updater messages.
		public static IUpdaterLogger Logger { get; set; } = new NoOpLogger();

		// Host feature toggle provider; defaults to the no-op provider.
		public static IFeatureProvider FeatureProvider { get; set; } = new NoOpFeatureProvider();
		
		// Bundled updater version retrieval.
		public static Func<Version> GetUpdaterVersion { get; set; } = () => new Version(0, 0);

		// Temporary artifacts root (log archives).
		public static Func<string> GetArtifactsDirectory { get; set; } = () => string.Empty;

		// Directory of the downloader script.
		public static Func<string> GetDownloaderDirectory { get; set; } = () => string.Empty;

		// Directory with the changelog.txt.
		public static Func<string> GetConsoleHelpDirectory { get; set; } = () => string.Empty;
		
		// Downloader script file name; null when not configured.
		public static Func<string?> GetDownloaderScriptName { get; set; } = () => null;

		
		// Prints the host feature list at the start of a run.
		public static Action ShowFeatures { get; set; } = () => { };

		// Host log collector contributed for diagnostics, or null when not registered.
		public static Func<ILogCollector?> BuildHostLogCollector { get; set; } = () => null;

		// Loads the install configuration and resolved site info.
		public static Func<(IInstallConfig InstallConfig, ISiteInfo SiteInfo)> LoadEnvironment { get; set; } = LoadEnvironmentDefault;

		// Loads the install package list from the resolved configuration and site info.
		public static Func<IInstallConfig, ISiteInfo, InstallPackageList> InstallPackageListFactory { get; set; } =
			(installConfig, siteInfo) => new InstallPackageList(installConfig["InstallPackagesPath"]!, siteInfo);

		// Evaluates install package availability (missing or outdated relative to the site version).
		public static Func<IInstallConfig, ISiteInfo, InstallPackagesState> CheckInstallPackagesAvailability { get; set; } =
			(installConfig, siteInfo) => new InstallPackagesChecker(installConfig, siteInfo).CheckAvailability();

		/// <summary>
		/// Site info is built from the install config, so the config has to be loaded first.
		/// </summary>
		private static (IInstallConfig InstallConfig, ISiteInfo SiteInfo) LoadEnvironmentDefault()
		{
			IInstallConfig installConfig = BaseInstallConfig.GetInstallConfig();
			ISiteInfo siteInfo = BaseSiteInfo.CreateSiteInfo(installConfig);
			return (installConfig, siteInfo);
		}
		
		
		/// <summary>
		/// Returns normally when packages are available or the check is skipped or impossible, and
		/// throws when they are still unavailable after one download. Example: Missing leads to
		/// RunDownloader; the recheck then gives Outdated and throws the outdated message. Missing
		/// again throws the still-missing message.
		/// </summary>
		private void EnsureInstallPackagesAvailable(IInstallConfig installConfig, ISiteInfo siteInfo)
		{
			// The feature bypasses the check entirely, including any download.
			if (FeatureProvider.GetFeature("SkipAvailabilityCheck"))
			{
				Logger.WriteLineDebug("Checking required update packages and scenarios: skipped by feature\n");
				return;
			}
			
			InstallPackagesState state = CheckInstallPackagesAvailability(installConfig, siteInfo);

			if (state == InstallPackagesState.Available)
			{
				return;
			}
			
			// Classic install.xml mode has no sellezo.json download settings, so the bundled downloader cannot run.
			if (FeatureProvider.GetFeature("UseClassicConfig"))
			{
				Logger.WriteLineWarning("Some required update packages or scenarios may be missing or outdated. Automatic download is unavailable in classic install.xml config mode; the update will continue and may fail if the required files are not in place.\n");
				return;
			}
			
			// Some required packages are missing or outdated — download the whole set and check once more.
			Logger.WriteLineInfo("Some required update packages or scenarios are missing or outdated. Starting the automatic download...\n");
			// The return value is ignored; a failed download shows up only through the second
			// availability check.
			RunDownloader();
			state = CheckInstallPackagesAvailability(installConfig, siteInfo);

			if (state == InstallPackagesState.Available)
			{
				Logger.WriteLineInfo("Automatic download finished; all required update packages and scenarios are now available.\n");
				return;
			}

			if (state == InstallPackagesState.Outdated)
			{
				// Downloading cannot replace a package older than the site, so this case gets its
				// own advice.
				throw new InstallPackagesNotAvailableException(BuildOutdatedDetails(installConfig));
			}

			throw new InstallPackagesNotAvailableException(BuildMissingAfterDownloadDetails(installConfig));
		}
		
		private static string BuildMissingAfterDownloadDetails(IInstallConfig installConfig)
		{
			string details = $"Required update packages/scenarios are still missing after the automatic download\n{BuildUnavailabilityDetails(installConfig)}";
			// IsNullOrWhiteSpace below also covers a null value from the indexer.
			string targetVersion = installConfig[TargetVersionConfigKey];

			if (!string.IsNullOrWhiteSpace(targetVersion))
			{
				details += $"\n'{TargetVersionConfigKey}' is set to '{targetVersion}' in sellezo.json and caps the download at that version; clear it to download every available version.";
			}

			return details;
		}
		
		private static string BuildOutdatedDetails(IInstallConfig installConfig)
		{
			string? installPackagesPath = installConfig["InstallPackagesPath"];
			
			return $"Some update packages are older than the installed site version and cannot be applied (that would be a downgrade).\n" +
				   $"Remove the outdated package folders from '{installPackagesPath}', or set 'Version' in sellezo.json to the site's current version.";
		}

		/// <summary>
		/// Adds a hint only when both paths are set and resolve to different folders. Example:
		/// WorkDirectory "C:\w" and InstallPackagesPath "C:\W\InstallPackages\" become equal full
		/// paths after trimming the trailing separator and ignoring case, so no hint is added.
		/// </summary>
		private static string BuildUnavailabilityDetails(IInstallConfig installConfig)
		{
			string? installPackagesPath = installConfig["InstallPackagesPath"];
			string details = $"Install packages directory: '{installPackagesPath}'";
			
			string? workDirectory = installConfig["WorkDirectory"];
			
			// Without both values no comparison is possible, so only the directory line is
			// returned.
			if (string.IsNullOrWhiteSpace(workDirectory) || string.IsNullOrWhiteSpace(installPackagesPath))
			{
				return details;
			}
			
			string downloadPackagesPath = Path.Combine(workDirectory, DownloaderOutputFolderName);
			bool sameDirectory = string.Equals(
				Path.TrimEndingDirectorySeparator(Path.GetFullPath(downloadPackagesPath)),
				Path.TrimEndingDirectorySeparator(Path.GetFullPath(installPackagesPath)),
				StringComparison.OrdinalIgnoreCase);

			if (!sameDirectory)
			{
				details += $"\nThe downloader stores packages at '{downloadPackagesPath}'; make sure 'InstallPackagesPath' in sellezo.json points to the same directory.";
			}
			
			return details;
		}
		
		private static void ShowVersion(ISiteInfo siteInfo)
		{
			string updaterVersion = GetUpdaterVersion().ToString();
			string osVersion = Environment.OSVersion.ToString();
			// The null-conditional lets version display work even when site info is null.
			string sellezoVersion = siteInfo?.VersionString ?? "Unavailable version information";

			Logger.RenderSystemInfo(new[]
			{
				("Updater version", updaterVersion),
				("Operating system", osVersion),
				("Sellezo version", sellezoVersion)
			});
		}

		/// <summary>
		/// Checks run before hosting is stopped and before the backup, so a failing check throws
		/// while the site is still running. The package list is built after the availability step
		/// so it sees packages the downloader just fetched.
		/// </summary>
		private InstallPackageList BeforeUpdate(ISiteInfo siteInfo, IInstallConfig installConfig, BaseHosting? hosting)
		{
			UpdaterVersion.CheckVersion();
			ShowVersion(siteInfo);
			ShowFeatures();
			SoftwareCheck.CheckPrerequisites(siteInfo);
			EnsureInstallPackagesAvailable(installConfig, siteInfo);

			InstallPackageList installPackageList = InstallPackageListFactory(installConfig, siteInfo);

			MicroservicesStatesCollector.CollectMicroservicesStates(siteInfo);
			
			// Hosting is stopped before the backup, and hosting may be null here.
			hosting?.Stop();
			BackupManager.BackupApplication(siteInfo, installConfig);

			return installPackageList;
		}
		
		/// <summary>
		/// Called only after the packages have run. Log collection comes last so the archive
		/// includes the logs produced by the earlier steps.
		/// </summary>
		private static void AfterUpdate(ISiteInfo siteInfo, IInstallConfig installConfig, BaseHosting? hosting, InstallPackageList installPackages)
		{
			BackupManager.RemoveRollbackMarker(siteInfo);
			RedisExecutor.ClearRedisCache(siteInfo);
			hosting?.Start();
			BackupManager.RestoreApplication(siteInfo, installConfig);
			CollectLogs(installPackages);
		}

		private static void CollectLogs(InstallPackageList installPackages)
		{
			string artifactsDirectory = GetArtifactsDirectory();
			ExtendedFile.EnsureDirectoryExists(artifactsDirectory);
			// Archive name uses local time in year-month-day T hour-minute-second form, so runs in
			// different seconds get distinct files.
			string zipArchivePath = Path.Combine(artifactsDirectory, $"logs-{DateTime.Now:yyyyMMddTHHmmss}.zip");

			List<ILogCollector> logCollectors = new();

			ILogCollector? hostLogCollector = BuildHostLogCollector();
			
			// A host collector, when registered, is added ahead of the package list's own logs.
			if (null != hostLogCollector)
			{
				logCollectors.Add(hostLogCollector);
			}
			
			logCollectors.Add(installPackages);
			
			LogCollector.CollectLogs(logCollectors, zipArchivePath);

			// The archive is always written; its path is printed only when ExecutionResult reports
			// failure.
			if (ExecutionResult.IsNotSuccess)
			{
				Logger.WriteLineError("Please contact our support team and provide the logs:");
				Logger.WriteLineError(zipArchivePath);
			}
		}

		
		#region IUpdateOrchestrator
		
		/// <summary>
		/// Nothing here catches exceptions: if BeforeUpdate or Execute throws, AfterUpdate does not
		/// run, so hosting is not restarted and no logs are collected.
		/// </summary>
		public int RunUpdate()
		{
			(IInstallConfig installConfig, ISiteInfo siteInfo) = LoadEnvironment();

			BaseHosting hosting = BaseHosting.CreateHosting(siteInfo);
			InstallPackageList installPackages = BeforeUpdate(siteInfo, installConfig, hosting);
			// Execute returning true maps to SuccessExitCode, and false to FailureExitCode.
			Environment.ExitCode = installPackages.Execute() ? ExecutionResult.SuccessExitCode : ExecutionResult.FailureExitCode;

			AfterUpdate(siteInfo, installConfig, hosting, installPackages);
			return Environment.ExitCode;
		}

		/// <summary>
		/// Returns Environment.ExitCode without setting it, so the result reflects whatever earlier
		/// steps or the script left there.
		/// </summary>
		public int RunDownloader()
		{
			if (FeatureProvider.GetFeature("UseClassicConfig"))
			{
				Logger.WriteLineError("Operation was terminated. Download command is unavailable in classic install.xml config mode." +
				                      "Please disable the feature 'UseClassicConfig', set up sellezo.json settings and try again.");
				// Returns without throwing, unlike the missing-script case below.
				return Environment.ExitCode;
			}
			
			string? downloaderScriptName = GetDownloaderScriptName();
			
			// A null or empty name throws here rather than later when the script is run.
			if (string.IsNullOrEmpty(downloaderScriptName))
			{
				throw new FileNotFoundException("Downloader script file is not specified in the configuration.");
			}
			
			string downloaderDirectory = GetDownloaderDirectory();
			string downloaderScriptPath = Path.Combine(downloaderDirectory, downloaderScriptName);
			
			Logger.WriteLineInfo("Starting downloader, procedure may take a while...");
			// bool.ToString passes the feature to the script as "True" or "False".
			string extendProduct = FeatureProvider.GetFeature("ExtendProduct").ToString();
			PowerShellExecutor.ExecuteFile(downloaderScriptPath, new[] { downloaderDirectory, extendProduct }, DownloaderScriptEntryPoint, addOutputToTextWindow: false);

			return Environment.ExitCode;
		}
		
		/// <summary>
		/// Writes the text straight to Console, not through Logger. A missing file or one with only
		/// whitespace gives a warning and leaves the exit code unchanged.
		/// </summary>
		public int ViewChangelog()
		{
			string changelogFilePath = Path.Combine(GetConsoleHelpDirectory(), "changelog.txt");
			
			if (File.Exists(changelogFilePath))
			{
				string changelogContents = File.ReadAllText(changelogFilePath);

				if (!string.IsNullOrWhiteSpace(changelogContents))
				{
					Console.WriteLine(changelogContents);
				}
				else
				{
					Logger.WriteLineWarning("Changelog file is empty.");
				}
			}
			else
			{
				Logger.WriteLineWarning("Changelog file not found.");
			}
			
			return Environment.ExitCode;
		}

		public int RemoveRollbackMarker()
		{
			// Loads the full environment only to obtain SiteInfo for the forced removal.
			BackupManager.ForceRemoveRollbackMarker(LoadEnvironment().SiteInfo);
			Logger.WriteLineInfo("Rollback marker removed successfully, you can now restart update procedure by running updater without --remove-rollback-marker flag. Press any key to exit...");
			return Environment.ExitCode;
		}
		
		#endregion
		
	}
}

namespace Sellezo.Updater.InstallPackages
{
	/// <summary>
	/// Only Available lets an update proceed without a download; after a download, Outdated and
	/// Missing throw with different guidance.
	/// </summary>
	public enum InstallPackagesState
	{
		// All required packages are present and none of the matching versions is outdated.
		Available,

		// At least one required package is missing.
		Missing,

		// All packages are present, but at least one is older than the installed site version (a downgrade).
		Outdated
	}
}
