namespace Sellezo.Updater.Common;

public interface ILogCollector
{
	/// <summary>
	/// Collects current user logs into the specified destination directory.
	/// Used for bundling logs in the rollback view.
	/// </summary>
	/// <param name="destinationPath">Destination directory path.</param>
	void CollectLogs(string destinationPath);
}
