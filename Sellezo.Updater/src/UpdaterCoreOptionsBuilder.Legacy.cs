using Sellezo.Updater.Common;
using Sellezo.Updater.Configuration;
using Sellezo.Updater.Prerequisites;
using Microsoft.Extensions.Configuration;

namespace Sellezo.Updater;

/// <summary>
/// Builds an <see cref="UpdaterCoreOptions"/> instance from console updater configuration.
/// </summary>
public static class UpdaterCoreOptionsBuilder
{
	/// <summary>
	/// Constructs options bound to the current program configuration.
	/// </summary>
	public static UpdaterCoreOptions Build() => new()
	{
		Logger = new ExtendedConsoleLogger(),
		FeatureProvider = new UpdaterConfigFeatureProvider(),
		Paths = new UpdaterPaths
		{
			UpdaterDirectory       = UpdaterConfig.BaseDirectory,
			ArtifactsDirectory     = UpdaterConfig.ArtifactsDirectory,
			DownloaderDirectory    = UpdaterConfig.DownloaderDirectory,
			ConsoleHelpDirectory   = UpdaterConfig.ConsoleHelpDirectory,
			ConfigurationDirectory = UpdaterConfig.ConfigurationDirectory
		},
		CurrentUpdaterVersion  = UpdaterConfig.CurrentUpdaterVersion,
		GetRemoteVersionUrl    = () => UpdaterConfig.Configuration["updaterVersion"]  ?? string.Empty,
		GetVcRedistVersionUrl  = () => UpdaterConfig.Configuration["vcRedistVersion"] ?? string.Empty,
		GetDownloaderScriptName = () => UpdaterConfig.Configuration.GetSection("DownloaderScript").Value,
		GetManageHosting       = UpdaterConfig.ManageHosting,
		GetStopAppPoolTries    = () => int.TryParse(UpdaterConfig.Configuration.GetSection("stopAppPoolTries").Value, out int n) ? n : 10,
		GetProductCheckFileName = () => UpdaterConfig.Configuration.GetSection("ProductCheck").Value,
		GetConfiguredPrerequisites = () =>
			UpdaterConfig.Configuration.GetSection("prerequisites")
				.Get<PrerequisiteItem[]>() ?? [],
		GetAllowedStepTypes = () =>
			UpdaterConfig.Configuration.GetSection("AllowedStepTypes")
				.Get<string[]>() ?? [],
		ShowFeatures           = UpdaterConfig.ShowFeatures,
		BuildHostLogCollector  = () => new ExtendedLogCollector()
	};
}
