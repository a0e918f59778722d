namespace Sellezo.Updater;

/// <summary>Logging abstraction for the updater core.</summary>
public interface IUpdaterLogger
{
	/// <summary>Write debug-level message (typically verbose diagnostics).</summary>
	void WriteLineDebug(string text);

	/// <summary>Write informational message.</summary>
	void WriteLineInfo(string text);

	/// <summary>Write warning message.</summary>
	void WriteLineWarning(string text);

	/// <summary>Write error message.</summary>
	void WriteLineError(string text);

	/// <summary>Write exception with details.</summary>
	void WriteLineException(Exception ex);

	/// <summary>Show a progress indicator while the action is executing.</summary>
	void WriteLineProgressWithSpinner(Action<IProgressContext> action);

	/// <summary>Write text to a file.</summary>
	void WriteFile(string text, string filePath);

	/// <summary>Render system/configuration info table.</summary>
	void RenderSystemInfo(IEnumerable<(string Label, string Value)> rows);

	/// <summary>Render a generic table with headers and rows.</summary>
	void RenderTable(IReadOnlyList<string> headers, IEnumerable<IReadOnlyList<string>> rows);
}
