/*
 * Bundles what a host hands to the updater core: a logger, a feature provider, directory paths,
 * the running version, and callbacks the core calls to read settings when needed. Nearly every
 * member defaults to a no-op, an empty value or false, so a host sets only what it uses.
 * BuildHostLogCollector returns null by default, so callers must handle a missing collector.
 */
namespace Sellezo.Updater
{
    public sealed class UpdaterCoreOptions
    {
        // Logging and diagnostics
        public IUpdaterLogger Logger { get; init; } = new NoOpLogger();

        // Feature toggles from host
        public Configuration.IFeatureProvider FeatureProvider { get; init; } = new Configuration.NoOpFeatureProvider();

        // Directory paths
        public UpdaterPaths Paths { get; init; } = new();

        // Runtime configuration getters
        public Version CurrentUpdaterVersion { get; init; } = new Version(0, 0);
        /// <summary>
        /// Settings are delegates rather than stored values, so each call reads the host's current
        /// setting.
        /// </summary>
        public Func<string> GetRemoteVersionUrl { get; init; } = () => string.Empty;
        public Func<string> GetVcRedistVersionUrl { get; init; } = () => string.Empty;
        /// <summary>
        /// Returns a new DownloaderSettings on every call by default, so changes to one result
        /// never reach the next.
        /// </summary>
        public Func<Downloader.DownloaderSettings> GetDownloaderSettings { get; init; } = () => new();
        public Func<bool> GetManageHosting { get; init; } = () => false;
        /// <summary>
        /// Defaults to 10 tries, the only numeric default here.
        /// </summary>
        public Func<int> GetStopAppPoolTries { get; init; } = () => 10;
        public Func<string> GetProductCheckFileName { get; init; } = () => string.Empty;
        public Func<Prerequisites.PrerequisiteItem[]> GetConfiguredPrerequisites { get; init; } = () => [];
        public Func<string[]> GetAllowedStepTypes { get; init; } = () => [];
        public IReadOnlyList<System.Reflection.Assembly> AdditionalScenarioStepAssemblies { get; init; } = [];

        // Host callbacks for host-specific actions
        public Action ShowFeatures { get; init; } = () => { };

        // Host log collector factory
        public Func<Common.ILogCollector> BuildHostLogCollector { get; init; } = () => null;
    }

    public sealed class UpdaterPaths
    {
        /// <summary>
        /// Defaults to the running app's base directory; the other paths default to empty strings,
        /// not null.
        /// </summary>
        public string UpdaterDirectory { get; init; } = AppContext.BaseDirectory;
        public string ArtifactsDirectory { get; init; } = string.Empty;
        public string ConsoleHelpDirectory { get; init; } = string.Empty;
        public string ConfigurationDirectory { get; init; } = string.Empty;
    }
}
