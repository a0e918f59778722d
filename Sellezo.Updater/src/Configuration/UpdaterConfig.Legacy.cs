namespace Sellezo.Updater.Configuration;

using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;

public static class UpdaterConfig {
    private static HostApplicationBuilder _builder;

    private static Dictionary<string, string> _features;

    /// <summary>
    /// Gets the directory path for console help files.
    /// </summary>
    public static string ConsoleHelpDirectory => Path.Combine(BaseDirectory, "help");

    /// <summary>
    /// Gets the host application builder, creating it if it doesn't exist.
    /// </summary>
    public static HostApplicationBuilder Builder => _builder ?? (_builder = Host.CreateApplicationBuilder());

    /// <summary>
    /// Gets the configuration manager from the builder.
    /// </summary>
    public static ConfigurationManager Configuration => Builder.Configuration;

    /// <summary>
    /// Gets or sets the features dictionary. Lazy loads from configuration if not set.
    /// </summary>
    public static Dictionary<string, string> Features {
        get => _features ?? (_features = GetFeatures());
        set => _features = value;
    }

    /// <summary>
    /// Gets the application's base directory.
    /// </summary>
    public static string BaseDirectory => AppDomain.CurrentDomain.BaseDirectory;

    /// <summary>
    /// Gets the directory path for artifacts.
    /// </summary>
    public static string ArtifactsDirectory => Path.Combine(BaseDirectory, "artifacts");

    /// <summary>
    /// Gets the directory path for configuration files.
    /// </summary>
    public static string ConfigurationDirectory => Path.Combine(BaseDirectory, "config");

    /// <summary>
    /// Gets the directory path for the downloader.
    /// </summary>
    public static string DownloaderDirectory => Path.Combine(BaseDirectory, "ClientsOnSiteDownloader");

    public static Version CurrentUpdaterVersion =>
        ExtendedReflection.GetAssemblyVersion(ExtendedReflection.CurrentAssembly);

    public static bool GetFeature(string featureName) {
        return bool.TryParse(Features.GetValueOrDefault(featureName), out var value) && value;
    }

    /// <summary>
    /// Gets whether to manage "app hosting feature".
    /// </summary>
    public static bool ManageHosting() => GetFeature("ManageHosting");
    
    #region configuration helpers
    

    /// <summary>
    /// Gets the features as a dictionary from configuration.
    /// </summary>
    public static Dictionary<string, string> GetFeatures() {
        return Configuration.GetSection("features").GetChildren()
            .ToDictionary(f => f.Key, f => f.Value);
    }

    /// <summary>
    /// Shows the enabled features.
    /// </summary>
    public static void ShowFeatures() {
        if (Features.Count == 0) return;

        ExtendedConsole.WriteLineInfo("Updater features:");
        foreach (var feature in Features) {
            ExtendedConsole.WriteLineInfo($"\t{feature.Key} = '{feature.Value}'");
        }

        ExtendedConsole.WriteLineInfo("");
    }

    /// <summary>
    /// Sets the command line arguments in the configuration.
    /// </summary>
    public static void SetArgs(string[] args) {
        Configuration.AddCommandLine(args);
    }

    /// <summary>
    /// Sets the console parser configuration.
    /// </summary>
    public static void SetConsoleParser() {
        CommandLine.Parser.Default.Settings.HelpDirectory = ConsoleHelpDirectory;
        CommandLine.Parser.Default.Settings.ShowHeader = false; // нативный header у либы 
    }

    #endregion
}

public sealed class UpdaterConfigFeatureProvider : IFeatureProvider {
    public bool GetFeature(string featureName) {
        return UpdaterConfig.GetFeature(featureName);
    }
}
