using System;
using System.Collections.Generic;
using System.Reflection;
using Sellezo.Updater.Common;
using Sellezo.Updater.Configuration;
using Sellezo.Updater.Prerequisites;

namespace Sellezo.Updater;

/// <summary>
/// Options for UpdaterCore. The host is responsible for supplying the required values.
/// </summary>
public sealed class UpdaterCoreOptions
{
	public IUpdaterLogger Logger { get; init; } = new NoOpLogger();

	public IFeatureProvider FeatureProvider { get; init; } = new NoOpFeatureProvider();

	public UpdaterPaths Paths { get; init; } = new UpdaterPaths();

	/// <summary>
	/// Version of the updater itself. Used when registering steps whose Check depends on the updater version (Newer/Older).
	/// </summary>
	public Version CurrentUpdaterVersion { get; init; } = new Version(0, 0);

	/// <summary>
	/// Returns the base URL of the remote version file (update.json), without the version pointer.
	/// </summary>
	public Func<string> GetRemoteVersionUrl { get; init; } = () => string.Empty;

	/// <summary>
	/// Returns the base URL of the Visual C++ redistributable version file, without the version pointer.
	/// </summary>
	public Func<string> GetVcRedistVersionUrl { get; init; } = () => string.Empty;

	/// <summary>
	/// Returns the file name of the downloader script.
	/// </summary>
	public Func<string> GetDownloaderScriptName { get; init; } = () => string.Empty;

	public Func<bool> GetManageHosting { get; init; } = () => false;

	/// <summary>
	/// Returns the number of attempts to stop the application pool before failing. Default is 10.
	/// </summary>
	public Func<int> GetStopAppPoolTries { get; init; } = () => 10;

	/// <summary>
	/// Returns the file name used to verify that the site is Sellezo.
	/// </summary>
	public Func<string> GetProductCheckFileName { get; init; } = () => string.Empty;

	/// <summary>
	/// Returns the configured prerequisite items from the "prerequisites" section of update.json.
	/// </summary>
	public Func<PrerequisiteItem[]> GetConfiguredPrerequisites { get; init; } = () => Array.Empty<PrerequisiteItem>();

	/// <summary>
	/// Returns the allowed scenario step type prefixes from the "scenarioAssemblies" array (empty prefix means all).
	/// </summary>
	public Func<string[]> GetAllowedStepTypes { get; init; } = () => Array.Empty<string>();

	/// <summary>
	/// Additional assemblies whose ScenarioStep types can be used in scenario files (loaded along with Sellezo.Updater.Core).
	/// </summary>
	public IReadOnlyList<Assembly> AdditionalScenarioStepAssemblies { get; init; } = Array.Empty<Assembly>();

	/// <summary>
	/// Invoked by the features command. The updater host is responsible for its implementation.
	/// </summary>
	public Action ShowFeatures { get; init; } = () => { };

	/// <summary>
	/// Returns a hosting-specific log collector for the current user session; may return null if the host does not support it.
	/// </summary>
	public Func<ILogCollector> BuildHostLogCollector { get; init; } = () => null;
}
