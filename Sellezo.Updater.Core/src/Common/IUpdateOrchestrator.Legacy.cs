namespace Sellezo.Updater.Common
{
	/// <summary>
	/// Entry point for all updater operations. The console host parses command-line arguments and
	/// delegates every behavior to an implementation of this interface.
	/// </summary>
	public interface IUpdateOrchestrator
	{
		/// <summary>
		/// Runs the update procedure.
		/// </summary>
		/// <returns>Console exit code (0 on success).</returns>
		int RunUpdate();

		/// <summary>
		/// Downloads the required install packages without updating.
		/// </summary>
		/// <returns>Console exit code (0 on success).</returns>
		int RunDownloader();

		/// <summary>
		/// Prints the effective configuration.
		/// </summary>
		/// <returns>Console exit code (0 on success).</returns>
		int ShowConfig();

		/// <summary>
		/// Prints the bundled changelog.
		/// </summary>
		/// <returns>Console exit code (0 on success).</returns>
		int ViewChangelog();

		/// <summary>
		/// Forcibly removes the rollback marker.
		/// </summary>
		/// <returns>Console exit code (0 on success).</returns>
		int RemoveRollbackMarker();
	}
}
