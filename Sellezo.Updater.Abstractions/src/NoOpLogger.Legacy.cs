/*
 * Logger that discards every message and file write; UpdaterCoreOptions uses it as the default
 * Logger.
 */
using System;
using System.Collections.Generic;

namespace Sellezo.Updater;

public sealed class NoOpLogger : IUpdaterLogger
{
	private sealed class NoOpProgressContext : IProgressContext
	{
		public void Status(string status)
		{
		}
	}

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

	public void WriteLineException(Exception ex)
	{
	}

	public void WriteLineProgressWithSpinner(Action<IProgressContext> action)
	{
		// The action is still invoked with a context that ignores status text, so work wrapped in
		// a spinner runs with logging off; a null action is skipped.
		if (action != null)
		{
			action(new NoOpProgressContext());
		}
	}

	public void WriteFile(string text, string filePath)
	{
	}

	public void RenderSystemInfo(IEnumerable<(string Property, string Value)> rows)
	{
	}
}
