/*
 * Produces downloader settings by layering the application configuration over defaults read from
 * an embedded JSON resource. The resource is parsed on first use and cached for the rest of the
 * process. GetDownloaderSettings binds the defaults into a new object, then binds the caller's
 * "downloader" section onto that same object, so only keys that are actually present replace a
 * default.
 */
using Sellezo.Updater.Downloader;
using Microsoft.Extensions.Configuration;

namespace Sellezo.Updater.Configuration;

/// <summary>
/// Built-in default settings that ship with the binaries, read from the embedded
/// builtInSettings.json resource. Values from the application configuration override them.
///
/// Concrete section types such as <see cref="DownloaderSettings" /> are bound directly in their
/// own accessors (see <see cref="GetDownloaderSettings" />), which is what preserves their defaults.
/// </summary>
public static class BuiltInSettings
{
    private const string ResourceName = "Sellezo.Updater.Configuration.builtInSettings.json";
    private const string DownloaderSectionName = "downloader";

    /// <summary>
    /// The built-in defaults, parsed once from the embedded builtInSettings.json file.
    /// </summary>
    private static readonly Lazy<IConfiguration> Defaults = new(Load);

    private static IConfiguration Load()
    {
        // If the resource is missing, this throws on first access, and Lazy caches that exception,
        // so every later call throws it again.
        using var stream = typeof(BuiltInSettings).Assembly.GetManifestResourceStream(ResourceName)
            ?? throw new InvalidOperationException($"The built-in settings resource '{ResourceName}' is missing.");

        // Build reads the whole stream, so disposing it when Load returns leaves the parsed
        // configuration intact.
        return new ConfigurationBuilder().AddJsonStream(stream).Build();
    }

    public static DownloaderSettings GetDownloaderSettings(IConfiguration configuration)
    {
        // Start from the built-in defaults, then let the given configuration override them.
        var settings = Defaults.Value.GetSection(DownloaderSectionName).Get<DownloaderSettings>()
                       ?? new DownloaderSettings();

        // Bind overwrites only properties whose keys exist in the section; with no "downloader"
        // section at all, the defaults are returned unchanged.
        configuration.GetSection(DownloaderSectionName).Bind(settings);

        return settings;
    }
}
