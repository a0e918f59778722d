namespace Sellezo.Updater;

/// <summary>
/// Factory for <see cref="UpdaterCore"/>.
/// </summary>
public static class UpdaterCoreFactory
{
	/// <summary>
	/// Builds an updater core from the supplied options.
	/// </summary>
	public static IUpdaterCore Create(UpdaterCoreOptions options) => new UpdaterCore(options);
}
