/*
 * Drives every updater command through a fixed order of calls. RunUpdate loads the configuration
 * and resolved environment, builds site information only when no Update setting is unresolved,
 * reports the environment, checks prerequisites and makes sure the packages are on disk. Only then
 * does BeforeUpdate stop hosting and back up. After the package list executes, AfterUpdate removes
 * the rollback marker, clears the Redis cache, restores, restarts hosting and collects logs. The
 * other commands reuse the same load-and-report step with their own EnvironmentUsage. State is
 * shared through Environment.ExitCode and the static delegates below, which are read at call time,
 * so replacements must be set before a command is called.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Sellezo.Updater.Configuration;
using Sellezo.Updater.Downloader;
using Sellezo.Updater.Exceptions;
using Sellezo.Updater.Hosting;
using Sellezo.Updater.InstallPackages;
using Sellezo.Updater.Microservices;
using Sellezo.Updater.Prerequisites;
using Sellezo.Updater.SiteEnvironment;

namespace Sellezo.Updater.Common
{
	/// <inheritdoc />
	public sealed class UpdateOrchestrator : IUpdateOrchestrator
	{
		private const string StartingDownloaderMessage = "Starting downloader, procedure may take a while...";

		/// <summary>
		/// RunUpdate logs this when EnsureInstallPackagesAvailable returns false, and returns the
		/// exit code without changing it.
		/// </summary>
		private const string UpToDateMessage = "The site is already up to date; nothing was changed.";

		// sellezo.json keys.
		private const string TargetVersionConfigKey = "TargetVersion";
		/// <summary>
		/// Key of the resolved value whose origin DownloadStartsFromTheSiteVersion inspects, and of
		/// the setting the outdated-package message tells the user to set.
		/// </summary>
		private const string VersionConfigKey = "Version";

		/// <summary>
		/// Default for LoadEnvironment. The configuration is read first because the resolver takes
		/// it, and any exception from either call reaches the caller; ShowConfig catches the IO,
		/// data and format cases.
		/// </summary>
		static ValueTuple<IInstallConfig, ResolvedEnvironment> LoadEnvironmentDefault()
		{
			IInstallConfig installConfig = BaseInstallConfig.GetInstallConfig();
			return new ValueTuple<IInstallConfig, ResolvedEnvironment>(
				installConfig, new SiteEnvironmentResolver().Resolve(installConfig));
		}

		/// <summary>
		/// Reports which configuration file is loaded, any deprecated-settings warning and the
		/// resolved paths. Returns <c>false</c> (after setting the failure exit code) when a
		/// setting the requested operation needs cannot be resolved.
		/// </summary>
		static bool ReportEnvironment(
			IInstallConfig installConfig, ResolvedEnvironment environment, IReadOnlyList<EnvironmentValue> problems)
		{
			// The property pattern logs the path only for a BaseInstallConfig whose FilePath is
			// non-null, so other IInstallConfig implementations skip this line.
			if (installConfig is BaseInstallConfig { FilePath: string filePath })
			{
				Logger.WriteLineInfo($"Using configuration file '{filePath}'");
			}

			var obsoleteSettingsWarning = ObsoleteSettings.GetWarning(installConfig);
			if (obsoleteSettingsWarning != null)
			{
				Logger.WriteLineWarning(obsoleteSettingsWarning);
			}

			// The full environment is shown before problems are looked at, so a failing run still
			// prints every resolved value.
			EnvironmentReport.Show(environment, Logger);

			if (problems.Count == 0)
			{
				return true;
			}

			EnvironmentReport.ShowProblems(problems, Logger);
			// Setting the exit code here lets every caller simply return Environment.ExitCode when
			// this returns false.
			Environment.ExitCode = ExecutionResult.FailureExitCode;
			return false;
		}

		/// <summary>
		/// A download whose required settings are unresolved fails before anything else happens.
		/// The complete environment has already been reported.
		/// </summary>
		static void EnsureDownloadCanRun(ResolvedEnvironment environment)
		{
			// Only the Download usage is checked here, and its list is separate from the Update
			// problems RunUpdate reported earlier.
			IReadOnlyList<EnvironmentValue> problems = environment.GetProblems(EnvironmentUsage.Download);
			if (problems.Count == 0)
			{
				return;
			}

			EnvironmentReport.ShowProblems(problems, Logger);
			Environment.ExitCode = ExecutionResult.FailureExitCode;
			// The failure exit code is set before throwing, so the process reports failure even
			// though hosting was never stopped.
			throw new InstallPackagesNotAvailableException(
				"Required update packages/scenarios are missing and cannot be downloaded until the settings above are resolved\n" +
				BuildUnavailabilityDetails(environment));
		}

		/// <summary>
		/// Ensures the install packages the procedure needs are on disk, downloading whatever is
		/// missing. Returns <c>false</c> when the site already has everything.
		/// </summary>
		static bool EnsureInstallPackagesAvailable(IInstallConfig installConfig, ResolvedEnvironment environment, ISiteInfo siteInfo)
		{
			// The feature skips both the check and the download and returns true, so the update
			// goes on with whatever is already on disk.
			if (FeatureProvider.GetFeature("SkipAvailabilityCheck"))
			{
				Logger.WriteLineDebug("Checking required update packages and scenarios: skipped by feature\n");
				return true;
			}

			InstallPackagesState availability = CheckInstallPackagesAvailability(installConfig, environment, siteInfo);
			// Both Missing and Outdated fall through to the download.
			if (availability == InstallPackagesState.Available)
			{
				return true;
			}

			EnsureDownloadCanRun(environment);
			Logger.WriteLineInfo("Some required update packages or scenarios are missing or outdated. Starting the automatic download...\n");
			// Example: when Version was set in sellezo.json, DownloadStartsFromTheSiteVersion
			// is false, so an empty download does not prove the site current and availability is
			// checked again below.
			if (DownloadInstallPackages(installConfig, environment).NothingToDownload && DownloadStartsFromTheSiteVersion(environment))
			{
				// Nothing was downloaded and the download range starts at the site's current
				// version: there is no newer update to apply.
				return false;
			}

			// Availability is rechecked with the same delegate after the download.
			availability = CheckInstallPackagesAvailability(installConfig, environment, siteInfo);
			if (availability == InstallPackagesState.Available)
			{
				Logger.WriteLineInfo("Automatic download finished; all required update packages and scenarios are now available.\n");
				return true;
			}

			// Outdated gets its own message, which points at the package folder and the Version
			// key; any other state reaching this point is Missing.
			if (availability == InstallPackagesState.Outdated)
			{
				throw new InstallPackagesNotAvailableException(BuildOutdatedDetails(environment));
			}

			throw new InstallPackagesNotAvailableException(BuildMissingAfterDownloadDetails(installConfig, environment));
		}

		static bool DownloadStartsFromTheSiteVersion(ResolvedEnvironment environment)
		{
			// True unless a Version value with Config origin exists; a missing Version entry also
			// yields true.
			return !environment.Values.Any(value =>
				value.Key == VersionConfigKey && value.Origin == ValueOrigin.Config);
		}

		static string BuildMissingAfterDownloadDetails(IInstallConfig installConfig, ResolvedEnvironment environment)
		{
			var details = "Required update packages/scenarios are still missing after the automatic download\n" +
						  BuildUnavailabilityDetails(environment);
			// The value is read through the configuration indexer. Null, empty or whitespace all
			// count as unset, and the hint is added only when a value is present.
			var targetVersion = installConfig[TargetVersionConfigKey];
			if (!string.IsNullOrWhiteSpace(targetVersion))
			{
				details += $"\n'{TargetVersionConfigKey}' is set to '{targetVersion}' in sellezo.json and caps the download at that version; clear it to download every available version.";
			}

			return details;
		}

		static string BuildOutdatedDetails(ResolvedEnvironment environment)
		{
			return "Some update packages are older than the installed site version and cannot be applied (that would be a downgrade).\n" +
				   $"Remove the outdated package folders from '{environment.InstallPackagesPath}', or set '{VersionConfigKey}' in sellezo.json to the site's current version.";
		}

		static string BuildUnavailabilityDetails(ResolvedEnvironment environment)
		{
			return $"Install packages directory: '{environment.InstallPackagesPath}'";
		}

		static DownloadResult DownloadInstallPackages(IInstallConfig installConfig, ResolvedEnvironment environment)
		{
			Logger.WriteLineInfo(StartingDownloaderMessage);
			// The ExtendProduct flag is read on each call and passed into the request together
			// with the configuration and environment.
			DownloadRequest request = DownloadRequestBuilder.Build(
				installConfig, environment, FeatureProvider.GetFeature("ExtendProduct"));
			var downloader = DownloaderFactory();
			DownloadResult downloadResult = null;
			// The closure captures the result, and the result is read only after the spinner call
			// returns, so the returned value comes solely from the action run inside it.
			Logger.WriteLineProgressWithSpinner(_ => { downloadResult = downloader.Download(request); });
			return downloadResult;
		}

		static void ShowVersion(ISiteInfo siteInfo)
		{
			var updaterVersionString = GetUpdaterVersion().ToString();
			var osVersion = Environment.OSVersion.ToString();
			// siteInfo is null when RunUpdate found unresolved settings, and the version row then
			// shows a placeholder.
			Logger.RenderSystemInfo(new[]
			{
				("Updater version", updaterVersionString),
				("Operating system", osVersion),
				("Sellezo version", siteInfo?.VersionString ?? "Unavailable version information")
			});
		}

		static void ShowSystemInfo(ISiteInfo siteInfo)
		{
			// UpdaterVersion.CheckVersion runs before any version or feature output is rendered.
			UpdaterVersion.CheckVersion();
			ShowVersion(siteInfo);
			ShowFeatures();
		}

		/// <summary>
		/// The site is stopped only now, once every check has passed. The read-only phases
		/// (probing, downloading, collecting site state) keep the site available; what happens
		/// past this point is the point of no return.
		/// </summary>
		static InstallPackageList BeforeUpdate(ISiteInfo siteInfo, IInstallConfig installConfig,
			ResolvedEnvironment environment, BaseHosting hosting)
		{
			// The package list is built and microservice states are collected while the site still
			// runs, so a failure in either leaves the site untouched; the backup is taken only
			// after hosting has stopped.
			InstallPackageList installPackages = InstallPackageListFactory(environment, siteInfo);
			MicroservicesStatesCollector.CollectMicroservicesStates(siteInfo);
			// hosting may be null, and StopHosting then does nothing.
			StopHosting(hosting);
			BackupManager.BackupApplication(siteInfo, installConfig);
			return installPackages;
		}

		static void StopHosting(BaseHosting hosting)
		{
			try
			{
				hosting?.Stop();
			}
			catch
			{
				// The failure code is set before the bare throw, which rethrows the original
				// exception with its stack trace.
				Environment.ExitCode = ExecutionResult.FailureExitCode;
				throw;
			}
		}

		static void AfterUpdate(ISiteInfo siteInfo, IInstallConfig installConfig, BaseHosting hosting,
			InstallPackageList installPackages)
		{
			// The marker is removed and the cache cleared before restoring. Both steps run
			// whatever Execute returned, because RunUpdate calls AfterUpdate on success and on
			// failure.
			BackupManager.RemoveRollbackMarker(siteInfo);
			RedisExecutor.ClearRedisCache(siteInfo);
			try
			{
				// The finally restarts hosting and collects logs even when RestoreApplication
				// throws, and the exception still propagates after them.
				BackupManager.RestoreApplication(siteInfo, installConfig);
			}
			finally
			{
				hosting?.Start();
				CollectLogs(installPackages);
			}
		}

		static void CollectLogs(InstallPackageList installPackages)
		{
			String artifactsDirectory = GetArtifactsDirectory();
			ExtendedFile.EnsureDirectoryExists(artifactsDirectory);
			// The timestamp has one-second resolution, so two collections within the same second
			// get the same file name.
			var logCollectorPath = Path.Combine(artifactsDirectory, $"logs-{DateTime.Now:yyyyMMddTHHmmss}.zip");

			var logCollectors = new List<ILogCollector>();
			// The host collector is optional, while the package list itself is always collected.
			ILogCollector hostCollector = BuildHostLogCollector();
			if (hostCollector != null)
			{
				logCollectors.Add(hostCollector);
			}

			logCollectors.Add(installPackages);
			LogCollector.CollectLogs(logCollectors, logCollectorPath);

			// The archive path is printed only when ExecutionResult reports a failed run, and only
			// after collection has finished.
			if (ExecutionResult.IsNotSuccess)
			{
				Logger.WriteLineError("Please contact our support team and provide the logs:");
				Logger.WriteLineError(logCollectorPath);
			}
		}

		/// <inheritdoc />
		public int RunUpdate()
		{
			ValueTuple<IInstallConfig, ResolvedEnvironment> loadedEnvironment = LoadEnvironment();
			IInstallConfig installConfig = loadedEnvironment.Item1;
			ResolvedEnvironment environment = loadedEnvironment.Item2;

			IReadOnlyList<EnvironmentValue> problems = environment.GetProblems(EnvironmentUsage.Update);
			// siteInfo stays null when Update settings are unresolved. ShowSystemInfo copes with
			// that, and ReportEnvironment then returns false, so code past that check works with a
			// siteInfo from SiteInfoFactory.
			ISiteInfo siteInfo = problems.Count == 0 ? SiteInfoFactory(environment) : null;
			// Hosting.Stop() runs later, in BeforeUpdate: the read-only phases keep the site up.
			ShowSystemInfo(siteInfo);
			if (!ReportEnvironment(installConfig, environment, problems))
			{
				return Environment.ExitCode;
			}

			// An exception from the prerequisites or the package check propagates from here while
			// the site is still running.
			BaseHosting hosting = BaseHosting.CreateHosting(siteInfo);
			SoftwareCheck.CheckPrerequisites(siteInfo);
			if (!EnsureInstallPackagesAvailable(installConfig, environment, siteInfo))
			{
				// Nothing to apply: the installed site version is already the latest one.
				Logger.WriteLineInfo(UpToDateMessage);
				return Environment.ExitCode;
			}

			InstallPackageList installPackages = BeforeUpdate(siteInfo, installConfig, environment, hosting);
			// Execute's boolean becomes the exit code before AfterUpdate, which runs in either
			// case.
			Environment.ExitCode = installPackages.Execute()
				? ExecutionResult.SuccessExitCode
				: ExecutionResult.FailureExitCode;
			AfterUpdate(siteInfo, installConfig, hosting, installPackages);
			return Environment.ExitCode;
		}

		/// <inheritdoc />
		public int RunDownloader()
		{
			ValueTuple<IInstallConfig, ResolvedEnvironment> loadedEnvironment = LoadEnvironment();
			IInstallConfig installConfig = loadedEnvironment.Item1;
			ResolvedEnvironment environment = loadedEnvironment.Item2;

			// A download is checked only against Download settings, so it can run when some Update
			// settings are unresolved.
			IReadOnlyList<EnvironmentValue> problems = environment.GetProblems(EnvironmentUsage.Download);
			if (!ReportEnvironment(installConfig, environment, problems))
			{
				return Environment.ExitCode;
			}

			// The DownloadResult is discarded, and the returned exit code is whatever was set
			// during the run.
			DownloadInstallPackages(installConfig, environment);
			return Environment.ExitCode;
		}

		/// <inheritdoc />
		public int ShowConfig()
		{
			IInstallConfig installConfig;
			ResolvedEnvironment environment;
			// Only IOException, InvalidDataException or FormatException raised while loading
			// become a logged message and a failure code; other exceptions propagate.
			try
			{
				ValueTuple<IInstallConfig, ResolvedEnvironment> loadedEnvironment = LoadEnvironment();
				installConfig = loadedEnvironment.Item1;
				environment = loadedEnvironment.Item2;
			}
			catch (Exception exception) when (exception is IOException or InvalidDataException or FormatException)
			{
				Logger.WriteLineError(exception.Message);
				Environment.ExitCode = ExecutionResult.FailureExitCode;
				return Environment.ExitCode;
			}

			// Any unresolved setting that some command needs makes this command fail.
			IReadOnlyList<EnvironmentValue> problems = environment.GetProblems(EnvironmentUsage.Update | EnvironmentUsage.Download | EnvironmentUsage.Database);
			if (!ReportEnvironment(installConfig, environment, problems))
			{
				return Environment.ExitCode;
			}

			Logger.WriteLineInfo("Every setting is resolved; nothing was changed.");
			return Environment.ExitCode;
		}

		/// <inheritdoc />
		public int ViewChangelog()
		{
			String helpDirectory = GetConsoleHelpDirectory();
			String changelogFile = Path.Combine(helpDirectory, "changelog.txt");
			// A missing or whitespace-only changelog only logs a warning and leaves the exit code
			// unchanged.
			if (File.Exists(changelogFile))
			{
				var changelogContent = File.ReadAllText(changelogFile);
				if (!string.IsNullOrWhiteSpace(changelogContent))
				{
					// The text is written straight to the console, not through Logger.
					Console.WriteLine(changelogContent);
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

		/// <inheritdoc />
		public int RemoveRollbackMarker()
		{
			ValueTuple<IInstallConfig, ResolvedEnvironment> loadedEnvironment = LoadEnvironment();
			IInstallConfig installConfig = loadedEnvironment.Item1;
			ResolvedEnvironment environment = loadedEnvironment.Item2;

			IReadOnlyList<EnvironmentValue> problems = environment.GetProblems(EnvironmentUsage.Database);
			if (!ReportEnvironment(installConfig, environment, problems))
			{
				return Environment.ExitCode;
			}

			// Site information is built only after the Database settings check has passed.
			ISiteInfo siteInfo = SiteInfoFactory(environment);
			// The forced removal is used here, while a normal update calls RemoveRollbackMarker in
			// AfterUpdate.
			BackupManager.ForceRemoveRollbackMarker(siteInfo);
			Logger.WriteLineInfo("Rollback marker removed successfully, you can now restart update procedure by running updater without --remove-rollback-marker flag. Press any key to exit...");
			return Environment.ExitCode;
		}

		/// <summary>
		/// Logger. Host assemblies replace this with their own implementation.
		/// </summary>
		public static IUpdaterLogger Logger { get; set; } = new NoOpLogger();

		/// <summary>
		/// Feature flags. Host assemblies replace this with one reading their configuration.
		/// </summary>
		public static IFeatureProvider FeatureProvider { get; set; } = new NoOpFeatureProvider();

		/// <summary>
		/// Sellezo.Updater's own version.
		/// </summary>
		public static Func<Version> GetUpdaterVersion { get; set; } = () => new Version(0, 0);

		/// <summary>
		/// Directory where logs and updater artifacts are collected.
		/// </summary>
		public static Func<string> GetArtifactsDirectory { get; set; } = () => string.Empty;

		/// <summary>
		/// Directory containing changelog.txt.
		/// </summary>
		public static Func<string> GetConsoleHelpDirectory { get; set; } = () => string.Empty;

		/// <summary>
		/// Prints the enabled feature flags.
		/// </summary>
		public static Action ShowFeatures { get; set; } = () => { };

		/// <summary>
		/// Service-host log collector, or <see langword="null"/> when there is none.
		/// </summary>
		public static Func<ILogCollector> BuildHostLogCollector { get; set; } = () => null;

		/// <summary>
		/// Loads the configuration and resolves the environment. Host assemblies may swap it out.
		/// </summary>
		public static Func<ValueTuple<IInstallConfig, ResolvedEnvironment>> LoadEnvironment { get; set; } = LoadEnvironmentDefault;

		/// <summary>
		/// Builds the site information from the resolved environment.
		/// </summary>
		public static Func<ResolvedEnvironment, ISiteInfo> SiteInfoFactory { get; set; } = BaseSiteInfo.CreateSiteInfo;

		/// <summary>
		/// Builds the downloader.
		/// </summary>
		public static Func<IDownloader> DownloaderFactory { get; set; } = () => new UpdatePackageDownloader();

		/// <summary>
		/// Builds the install package list the update phase applies.
		/// </summary>
		public static Func<ResolvedEnvironment, ISiteInfo, InstallPackageList> InstallPackageListFactory { get; set; } =
			(environment, siteInfo) => new InstallPackageList(environment.InstallPackagesPath, siteInfo);

		/// <summary>
		/// Checks whether the install packages the procedure needs are on disk and up to date.
		/// </summary>
		public static Func<IInstallConfig, ResolvedEnvironment, ISiteInfo, InstallPackagesState> CheckInstallPackagesAvailability { get; set; } =
			(installConfig, environment, siteInfo) =>
				new InstallPackagesChecker(installConfig, environment.InstallPackagesPath, siteInfo).CheckAvailability();
	}
}
