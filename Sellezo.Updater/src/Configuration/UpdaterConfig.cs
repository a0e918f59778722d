/*
 * Central static access to the host configuration, the directory layout under the application base
 * directory, and the feature flags. The host builder is created on first access to Builder or
 * Configuration and shared for the process, and SetArgs adds command-line arguments to it. Feature
 * flags are read from the "features" section on first access to Features and cached, so later
 * configuration changes are not seen unless Features is reassigned.
 */
using CommandLine;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;

namespace Sellezo.Updater.Configuration;

/// <summary>
/// Application configuration backed by the host's layered .NET configuration system,
/// with command-line arguments taking the highest precedence.
/// </summary>
public static class UpdaterConfig
{
    public static string ConsoleHelpDirectory => Path.Combine(BaseDirectory, "help");

    private static HostApplicationBuilder? _builder;
    /// <summary>
    /// Created without arguments, so command-line values reach the configuration only through
    /// SetArgs.
    /// </summary>
    public static HostApplicationBuilder Builder => _builder ??= Host.CreateApplicationBuilder();
    public static ConfigurationManager Configuration => Builder.Configuration;

    private static Dictionary<string, string>? _features;

    public static Dictionary<string, string> Features
    {
        get => _features ??= GetFeatures();
        set => _features = value;
    }

    public static string BaseDirectory => AppDomain.CurrentDomain.BaseDirectory;

    public static string ArtifactsDirectory => Path.Combine(BaseDirectory, "artifacts");

    public static string ConfigurationDirectory => Path.Combine(BaseDirectory, "config");

    public static Version? CurrentUpdaterVersion => ExtendedReflection.GetAssemblyVersion(ExtendedReflection.CurrentAssembly);

    /// <summary>
    /// Parsing ignores case, so "True" and "true" enable a flag, while a missing key, "yes" or "1"
    /// leaves it disabled.
    /// </summary>
    public static bool GetFeature(string featureName) =>
        bool.TryParse(Features.GetValueOrDefault(featureName), out var enabled)
        && enabled;

    public static bool ManageHosting() => GetFeature("ManageHosting");

    /// <summary>
    /// The result uses the default case-sensitive comparer, so a lookup must match the key's casing
    /// as configured, even though configuration keys themselves ignore case.
    /// </summary>
    public static Dictionary<string, string> GetFeatures() =>
        Configuration.GetSection("features").GetChildren()
            .ToDictionary(f => f.Key, f => f.Value!);

    public static void ShowFeatures()
    {
        // With no features configured, nothing is printed, not even the heading.
        if (Features.Count == 0)
        {
            return;
        }

        ExtendedConsole.WriteLineInfo("Updater features:");
        foreach (var feature in Features)
        {
            // Uses the same parse as GetFeature, so every value flagged here is one that
            // GetFeature treats as off.
            if (bool.TryParse(feature.Value, out _))
            {
                ExtendedConsole.WriteLineInfo($"\t{feature.Key} = '{feature.Value}'");
            }
            else
            {
                ExtendedConsole.WriteLineWarning(
                    $"\t{feature.Key} = '{feature.Value}' is not a valid value " +
                    $"(expected 'true' or 'false'); the feature is treated as disabled");
            }
        }

        ExtendedConsole.WriteLineInfo("");
    }

    /// <summary>
    /// Applies command line arguments on top of the configured sources, so they take
    /// the highest precedence.
    /// </summary>
    public static void SetArgs(string[] args) => Configuration.AddCommandLine(args);

    /// <summary>
    /// Builds the verb parser; it writes no help itself, so the caller prints it without a header.
    /// </summary>
    public static Parser CreateConsoleParser() => new(settings => settings.HelpWriter = null);
}
