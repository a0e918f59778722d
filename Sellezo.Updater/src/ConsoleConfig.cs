/*
 * Defines the console output settings (log time format, message format, level colors and table
 * styles), with every value defaulting when it is not configured. Load delegates to the
 * replaceable GetConfigFunc. By default that builds a configuration from an optional JSON file in
 * the updater configuration directory, adds any command-line key=value arguments on top, and binds
 * the result onto a ConsoleConfig. Replacing GetConfigFunc lets a caller supply settings without
 * reading any file.
 */
using System;
using System.IO;
using Microsoft.Extensions.Configuration;
using Sellezo.Updater.Configuration;

namespace Sellezo.Updater;

/// <summary>
/// Represents the color
/// </summary>
public sealed record ConsoleColor(
    string Debug = "white",
    string Info = "green",
    string Warn = "yellow",
    string Error = "red"
);

/// <summary>
/// Represents the table styling
/// </summary>
public sealed record TableStyle(
    string Header = "bold yellow",
    string Key = "white",
    string Value = "aqua"
);

/// <summary>
/// Represents the console configuration settings.
/// </summary>
public sealed record ConsoleConfig
{
    private const string ConfigFileName = "consoleConfig.json";

    /// <summary>
    /// Gets or sets the time formatting pattern used for logging
    /// </summary>
    public string LogTimeFormat { get; init; } = "HH:mm:ss:ffff";

    /// <summary>
    /// Format's the log message
    /// </summary>
    /// <remarks>
    /// Sample: {time} - Current time {text}
    /// </remarks>
    public string LogMessageFormat { get; init; } = "{time} {text}";

    /// <summary>
    /// Gets or sets the color
    /// </summary>
    public ConsoleColor Color { get; init; } = new ConsoleColor();

    /// <summary>
    /// Gets or sets the table styling
    /// </summary>
    public TableStyle TableStyle { get; init; } = new TableStyle();

    /// <summary>
    /// Creates an instance of the <see cref="ConsoleConfig"/> from available configuration sources.
    /// </summary>
    /// <remarks>Configuration is loaded from the JSON file and optional command line arguments.</remarks>
    public static Func<string[], ConsoleConfig> GetConfigFunc { get; set; } = LoadFromJson;

    /// <summary>
    /// Load from json file
    /// </summary>
    /// <param name="args">Command line arguments</param>
    private static ConsoleConfig LoadFromJson(string[] args)
    {
        var configPath = Path.Combine(UpdaterConfig.ConfigurationDirectory, ConfigFileName);

        // With optional set to true, a missing file is not an error and every setting keeps its
        // default.
        var builder = new ConfigurationBuilder()
            .AddJsonFile(configPath, optional: true, reloadOnChange: false);

        if (args != null && args.Length > 0)
        {
            // This source is added after the JSON file, so its values win for the same key; for
            // example, Color:Error=magenta replaces the file's "red".
            builder.AddCommandLine(args);
        }

        var config = builder.Build();
        // Get binds the values present when this line runs. If nothing binds, a fresh default
        // record is used, so Load never returns null.
        return config.Get<ConsoleConfig>() ?? new ConsoleConfig();
    }

    /// <summary>
    /// Load the configuration correct method
    /// </summary>
    public static ConsoleConfig Load(string[]? args = null) => GetConfigFunc(args);
}
