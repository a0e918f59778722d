using System.Collections.Generic;

namespace Sellezo.Updater;

/// <summary>
/// Logger that discards everything. Used where a logger is structurally
/// required but output is undesirable (for example tests).
/// </summary>
public sealed class NoOpLogger : IUpdaterLogger
{
	public void WriteLineDebug(string text)
	{
	}

	public void WriteLineInfo(string text)
	{
	}

	public void WriteLineWarning(string text)
	{
	}

	public void WriteLineError(string text)
	{
	}

	public void WriteLineException(System.Exception ex)
	{
	}

	public void WriteLineProgressWithSpinner(System.Action<IProgressContext> action)
	{
		action?.Invoke(new NoOpProgressContext());
	}

	public void WriteFile(string text, string filePath)
	{
	}

	public void RenderSystemInfo(IEnumerable<(string Label, string Value)> rows)
	{
	}

	public void RenderTable(IReadOnlyList<string> headers, IEnumerable<IReadOnlyList<string>> rows)
	{
	}

	/// <summary>
	/// Progress context that discards updates.
	/// </summary>
	private sealed class NoOpProgressContext : IProgressContext
	{
		public void Status(string status)
		{
		}
	}
}
