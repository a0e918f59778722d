/*
 * Wraps one install package for a site. The constructor picks the package type from the site's
 * application type. Validate runs the configured validators, ExecuteScenario runs the update
 * scenario, and PrintResult and CollectLogs report afterwards. Logger, FeatureProvider and
 * ValidatorFactory are static and shared by every instance, and the scenario is loaded only on the
 * first ExecuteScenario call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Sellezo.Updater.Common;
using Sellezo.Updater.Configuration;
using Sellezo.Updater.InstallPackages.Validator;
using Sellezo.Updater.Scenario;

namespace Sellezo.Updater.InstallPackages;

public class InstallPackage : IInstallPackage, ILogCollector
{
	#region Properties: Public

	public static IUpdaterLogger Logger { get; set; } = new NoOpLogger();
	public static IFeatureProvider FeatureProvider { get; set; } = new NoOpFeatureProvider();

	/// <summary>
	/// Creates validators to application runtime
	/// </summary>
	public static Func<ISiteInfo, IList<IInstallPackageValidator>> ValidatorFactory { get; set; } = _ =>
	[
		new VersionValidator(),
		new ArchiveValidator(),
		new WorkspaceConsoleValidator(),
		new TemplateValidator()
	];
	public ISiteInfo SiteInfo { get; set; }
	public IPkgInfo PkgInfo { get; set; }

	private UpdateScenario _updateScenario;
	/// <summary>
	/// Constructing UpdateScenario reads and prepares the scenario file, so this lazy field delays
	/// that work until the first ExecuteScenario call.
	/// </summary>
	private UpdateScenario UpdateScenario => _updateScenario ??= new UpdateScenario(SiteInfo, PkgInfo);

	#endregion

	#region Constructors: Public

	public InstallPackage(ISiteInfo siteInfo, string path)
	{
		SiteInfo = siteInfo;
		PkgInfo = BasePkgInfo.CreatePackageInfo(path, siteInfo.ApplicationType);
	}

	#endregion

	#region Methods: Private

	private IList<IInstallPackageValidator> GetValidators()
	{
		return ValidatorFactory(SiteInfo);
	}

	#endregion

	#region Methods: Public

	public void PrintInfo()
	{
		Logger.WriteLineDebug($"Updating to the version '{PkgInfo.Version}'");
		Logger.WriteLineDebug($"	at directory '{PkgInfo.PkgPath}'\n");
	}

	public void Validate()
	{
		// With this feature on, no validator runs and no exception can be thrown.
		if (FeatureProvider.GetFeature("SkipCheckInstallPackage"))
		{
			Logger.WriteLineDebug("Preparing install package: skipped by feature\n");
			return;
		}

		Logger.WriteLineDebug("Preparing install package:");
		var result = true;
		foreach (var validator in GetValidators())
		{
			// The non-short-circuit &= still runs every validator after one fails, so all failures
			// are logged before the single exception below.
			result &= validator.Execute(this);
		}

		if (!result)
		{
			throw new Exception("Preparing install package: failed");
		}
		Logger.WriteLineInfo("Preparing install package: successful\n");
	}

	public bool ExecuteScenario()
	{
		return UpdateScenario.ExecuteAllSteps();
	}
	#endregion

	public void PrintResult(bool result)
	{
		if (result)
		{
			Logger.WriteLineInfo($"The upgrade process to the '{PkgInfo.Version}' completed successfully.\n");
			return;
		}
		Logger.WriteLineError($"The upgrade to '{PkgInfo.Version}' encountered errors.");
		Logger.WriteLineError("PLEASE NOTE:");
		Logger.WriteLineError("	If you can login to the site but still have errors in log, upgrade process is not finished yet!");
	}

	public void CollectLogs(string destinationPath)
	{
		if (!Directory.Exists(PkgInfo.LogDirectory))
		{
			Logger.WriteLineWarning($"'{PkgInfo.LogDirectory}' not found; skipped");
			return;
		}
		var logFiles = Directory.GetFiles(PkgInfo.LogDirectory);
		// Logs go into a folder named after the version; for example, version 8.1.0 gives
		// <destinationPath>/8.1.0.
		var destination = Path.Combine(destinationPath, PkgInfo.Version.ToString());

		Logger.WriteLineInfo(PkgInfo.LogDirectory);
		ExtendedFile.EnsureDirectoryExists(destination);

		// Only files directly in the log folder are copied, and existing files of the same name
		// are overwritten.
		foreach (var logFile in logFiles)
		{
			var fileName = Path.GetFileName(logFile);
			var destFile = Path.Combine(destination, fileName);
			Logger.WriteLineDebug($"	{fileName}");
			File.Copy(logFile, destFile, true);
		}
	}
}
