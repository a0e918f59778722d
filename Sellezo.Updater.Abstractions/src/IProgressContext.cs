namespace Sellezo.Updater;

/// <summary>Generic progress context for reporting status during long-running operations.</summary>
public interface IProgressContext
{
	/// <summary>Report a status message.</summary>
	void Status(string status);
}
