/*
 * Builds the options object the updater core runs with, wiring a console logger, a feature
 * provider and the directory layout from UpdaterConfig. Most settings are passed as delegates
 * rather than values, so each one reads UpdaterConfig.Configuration only when the core calls it,
 * and any sources added before that call, such as command-line arguments, are seen.
 */
using Sellezo.Updater.Common;
using Sellezo.Updater.Configuration;
using Sellezo.Updater.Prerequisites;
using Microsoft.Extensions.Configuration;

namespace Sellezo.Updater;

public static class UpdaterCoreOptionsBuilder
{
    /// <summary>
    /// Absent keys fall back: the URLs become empty strings, the prerequisites and step types
    /// become empty arrays, and stopAppPoolTries becomes 10 unless it parses, so "3" gives 3 while
    /// "abc" or a missing key gives 10. ProductCheck has no fallback and can be null.
    /// </summary>
    public static UpdaterCoreOptions Build() =>
        new()
        {
            Logger = new ExtendedConsoleLogger(),

            FeatureProvider = new UpdaterConfigFeatureProvider(),

            Paths = new UpdaterPaths
            {
                UpdaterDirectory = UpdaterConfig.BaseDirectory,
                ArtifactsDirectory = UpdaterConfig.ArtifactsDirectory,
                ConsoleHelpDirectory = UpdaterConfig.ConsoleHelpDirectory,
                ConfigurationDirectory = UpdaterConfig.ConfigurationDirectory
            },

            CurrentUpdaterVersion = UpdaterConfig.CurrentUpdaterVersion,

            GetRemoteVersionUrl = () => UpdaterConfig.Configuration["updaterVersion"] ?? string.Empty,
            GetVcRedistVersionUrl = () => UpdaterConfig.Configuration["vcRedistVersion"] ?? string.Empty,

            GetDownloaderSettings = () => BuiltInSettings.GetDownloaderSettings(UpdaterConfig.Configuration),

            GetManageHosting = UpdaterConfig.ManageHosting,
            GetStopAppPoolTries = () =>
                int.TryParse(UpdaterConfig.Configuration.GetSection("stopAppPoolTries").Value, out var tries) ? tries : 10,
            GetProductCheckFileName = () => UpdaterConfig.Configuration.GetSection("ProductCheck").Value,
            GetConfiguredPrerequisites = () =>
                UpdaterConfig.Configuration.GetSection("prerequisites").Get<PrerequisiteItem[]>()
                ?? [],

            GetAllowedStepTypes = () =>
                UpdaterConfig.Configuration.GetSection("AllowedStepTypes").Get<string[]>()
                ?? [],

            ShowFeatures = UpdaterConfig.ShowFeatures,

            BuildHostLogCollector = () => new ExtendedLogCollector()
        };
}
