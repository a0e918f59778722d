namespace Sellezo.Updater.Scenario;

public enum ErrorAction
{
	/// <summary>
	/// Continue to the next step.
	/// </summary>
	Continue,
	/// <summary>
	/// Ignore error.
	/// </summary>
	Ignore,
	/// <summary>
	/// Stop the update.
	/// </summary>
	Stop
}
