using System;

namespace Sellezo.Updater;

/// <summary>
/// Common paths used by the updater and its scenario steps, detached from any concrete host.
/// </summary>
public sealed class UpdaterPaths
{
	public string UpdaterDirectory { get; init; } = AppContext.BaseDirectory;

	public string ArtifactsDirectory { get; init; } = string.Empty;

	public string DownloaderDirectory { get; init; } = string.Empty;

	public string ConsoleHelpDirectory { get; init; } = string.Empty;

	public string ConfigurationDirectory { get; init; } = string.Empty;
}
