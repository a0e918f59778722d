/*
 * Builds the updater facade. The constructor copies the logger, feature provider, paths and
 * callback delegates from the options into static members of many bundled types, then creates the
 * orchestrator that the run methods forward to. These members are static, so they are shared
 * across the process, and each new instance replaces what earlier instances set. Wiring finishes
 * before the orchestrator is constructed.
 */
using System;
using System.Collections.Generic;
using Sellezo.Updater.Common;
using Sellezo.Updater.DbRepositories;
using Sellezo.Updater.Downloader;
using Sellezo.Updater.Downloader.Naming;
using Sellezo.Updater.Configuration;
using Sellezo.Updater.Hosting;
using Sellezo.Updater.InstallPackages;
using Sellezo.Updater.InstallPackages.Validator;
using Sellezo.Updater.Microservices;
using Sellezo.Updater.Prerequisites;
using Sellezo.Updater.PowerShell;
using Sellezo.Updater.Scenario;
using Sellezo.Updater.SiteEnvironment;
using Sellezo.Updater.WorkspaceConsole;

namespace Sellezo.Updater;

/// <summary>
/// Sellezo native updater facade. Wires the bundled types' static
/// customization slots from <see cref="UpdaterCoreOptions"/> and runs
/// the update orchestrator.
/// </summary>
public sealed class UpdaterCore : IUpdaterCore, IDisposable
{
	private readonly IUpdateOrchestrator _orchestrator;

	/// <summary>
	/// Creates a core facade. The supplied <paramref name="options"/>
	/// are wired into the bundled types' static slots at this point;
	/// every call to this constructor (re)applies them.
	/// </summary>
	public UpdaterCore(UpdaterCoreOptions options)
	{
		// Null options throw before any static member is touched, so the previous wiring stays in
		// place.
		ArgumentNullException.ThrowIfNull(options);
		WireSlots(options);
		_orchestrator = new UpdateOrchestrator();
	}

	/// <inheritdoc />
	public int RunUpdate() => _orchestrator.RunUpdate();

	/// <inheritdoc />
	public int RunDownloader() => _orchestrator.RunDownloader();

	/// <inheritdoc />
	public int ShowConfig() => _orchestrator.ShowConfig();

	/// <inheritdoc />
	public int ViewChangelog() => _orchestrator.ViewChangelog();

	/// <inheritdoc />
	public int RemoveRollbackMarker() => _orchestrator.RemoveRollbackMarker();

	/// <inheritdoc />
	public void Dispose()
	{
	}

	/// <summary>
	/// Captures every slot in <paramref name="options"/> into the corresponding
	/// static customization point.
	/// </summary>
	private static void WireSlots(UpdaterCoreOptions options)
	{
		// Logger and provider are read once, so every type receives the same two instances.
		var logger = options.Logger;
		var feature = options.FeatureProvider;

		RedisClient.Logger = logger;
		RedisProcessClient.Logger = logger;
		RedisExecutor.Logger = logger;
		RedisExecutor.GetFeature = feature.GetFeature;
		ExtendedFile.FeatureProvider = feature;
		ExtendedFile.Logger = logger;
		MicroservicesStatesCollector.FeatureProvider = feature;
		MicroservicesStatesCollector.Logger = logger;
		// Values assigned directly, like this one, are copied now. The lambdas further down, such
		// as GetArtifactsDirectory, read options.Paths on every call and so follow later changes to the
		// options object.
		MicroservicesStatesCollector.ArtifactsDirectory = options.Paths.ArtifactsDirectory;
		MicroservicesStatesCollector.ConfigurationDirectory = options.Paths.ConfigurationDirectory;
		BaseDbRepository.Logger = logger;
		BasePrerequisite.Logger = logger;
		BasePrerequisite.FeatureProvider = feature;
		BasePrerequisite.ConfigurationDirectory = options.Paths.ConfigurationDirectory;
		BasePrerequisite.ArtifactsDirectory = options.Paths.ArtifactsDirectory;
		BaseWorkspaceConsole.Logger = logger;
		BaseWorkspaceConsole.FeatureProvider = feature;
		BaseSiteInfo.Logger = logger;
		CustomConfigValue.Logger = logger;
		CustomConfigValues.Logger = logger;
		CustomConfigValues.ConfigurationDirectory = options.Paths.ConfigurationDirectory;
		BackupManager.Logger = logger;
		BackupManager.GetFeature = feature.GetFeature;
		// Any HostingType other than IIS or Kestrel makes the factory below throw
		// PlatformNotSupportedException when a hosting object is requested.
		BaseHosting.Logger = logger;
		// BaseHosting.Factory dispatches by ISiteInfo.HostingType (IisHosting for
		// IIS, KestrelHosting for Kestrel).
		BaseHosting.Factory = static siteInfo => siteInfo.HostingType switch
		{
			HostingType.IIS => new IisHosting(siteInfo),
			HostingType.Kestrel => new KestrelHosting(siteInfo),
			_ => throw new PlatformNotSupportedException($"Not supported hostingType: '{siteInfo.HostingType}'")
		};
		// Both hosting types receive the same GetManageHosting from the options.
		KestrelHosting.ManageHosting = options.GetManageHosting;
		IisHosting.ManageHostingProvider = options.GetManageHosting;
		IisHosting.GetStopAppPoolTries = options.GetStopAppPoolTries;
		IisValidator.Logger = logger;
		ArchiveValidator.Logger = logger;
		VersionValidator.Logger = logger;
		TemplateValidator.Logger = logger;
		TemplateValidator.FeatureProvider = feature;
		WorkspaceConsoleValidator.Logger = logger;
		ProductValidator.Logger = logger;
		ProductValidator.FeatureProvider = feature;
		ProductValidator.ConfigurationDirectory = options.Paths.ConfigurationDirectory;
		ProductValidator.GetProductCheckFileName = options.GetProductCheckFileName;
		InstallPackage.Logger = logger;
		InstallPackage.FeatureProvider = feature;
		// Each call builds a new list in a fixed order and appends IisValidator last, only for IIS
		// sites. Kestrel sites get just the five common validators.
		InstallPackage.ValidatorFactory = siteInfo =>
		{
			var validators = new List<IInstallPackageValidator>
			{
				new VersionValidator(),
				new ArchiveValidator(),
				new ProductValidator(),
				new WorkspaceConsoleValidator(),
				new TemplateValidator(),
			};

			if (siteInfo.HostingType == HostingType.IIS)
			{
				validators.Add(new IisValidator());
			}

			return validators;
		};
		InstallPackageList.Logger = logger;
		InstallPackagesChecker.Logger = logger;
		LogCollector.Logger = logger;
		UpdaterVersion.Logger = logger;
		UpdaterVersion.FeatureProvider = feature;
		UpdaterVersion.GetLocalVersion = () => options.CurrentUpdaterVersion;
		UpdaterVersion.GetRemoteVersionUrl = options.GetRemoteVersionUrl;
		SoftwareCheck.Logger = logger;
		SoftwareCheck.FeatureProvider = feature;
		SoftwareCheck.GetConfiguredPrerequisites = options.GetConfiguredPrerequisites;
		VisualCpp.GetRemoteVersionUrl = options.GetVcRedistVersionUrl;
		PowerShellExecutor.Logger = logger;
		ScenarioStep.Logger = logger;
		ScenarioStep.FeatureProvider = feature;
		// Clearing first stops assemblies from piling up when the constructor runs again. Null
		// entries in the options are skipped.
		ScenarioStep.AdditionalSearchAssemblies.Clear();
		foreach (var asm in options.AdditionalScenarioStepAssemblies)
		{
			if (asm is not null)
			{
				ScenarioStep.AdditionalSearchAssemblies.Add(asm);
			}
		}
		UpdateScenario.Logger = logger;
		UpdateScenario.GetAllowedStepTypes = options.GetAllowedStepTypes;
		UpdateOrchestrator.Logger = logger;
		UpdateOrchestrator.FeatureProvider = feature;
		UpdateOrchestrator.GetUpdaterVersion = () => options.CurrentUpdaterVersion;
		UpdateOrchestrator.GetArtifactsDirectory = () => options.Paths.ArtifactsDirectory;
		UpdateOrchestrator.GetConsoleHelpDirectory = () => options.Paths.ConsoleHelpDirectory;
		UpdateOrchestrator.ShowFeatures = options.ShowFeatures;
		UpdateOrchestrator.BuildHostLogCollector = options.BuildHostLogCollector;
		UpdatePackageDownloader.Logger = logger;
		UpdatePackageDownloader.GetSettings = options.GetDownloaderSettings;
		KnownProducts.ConfigurationDirectory = options.Paths.ConfigurationDirectory;
		SiteEnvironmentResolver.GetManageHosting = options.GetManageHosting;
	}
}
