/*
 * Runs PowerShell script text in a fresh PowerShell instance on each call and returns the pipeline
 * output. When a function name is given, it can call a function that the script defines. While the
 * pipeline runs, information, warning and error records go to the static Logger as they arrive,
 * and progress records update a spinner's status text. Any failure is rethrown as a single
 * Exception whose message joins the error-stream messages. Logger is static and shared by every
 * call, and the default logger discards everything.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Management.Automation;

namespace Sellezo.Updater.PowerShell;

using PowerShell = System.Management.Automation.PowerShell;

/// <summary>
/// Executes PowerShell scripts and functions.
/// </summary>
public static class PowerShellExecutor
{
	/// <summary>
	/// Converts a PowerShell object to a string value.
	/// </summary>
	private static string GetValueFromPsObject(PSObject psObject) => psObject.BaseObject?.ToString()?.Trim()!;

	/// <summary>
	/// Converts a collection of PowerShell objects to a single string.
	/// </summary>
	private static string GetValueFromPsCollection(Collection<PSObject> psCollection)
	{
		// A null collection yields no values and an empty string; a null BaseObject gives a null
		// entry that Join treats as empty. For example, outputs "a " and 5 become "a\r\n5".
		var enumerable = psCollection?.Select(GetValueFromPsObject) ?? [];

		return string.Join("\r\n", enumerable);
	}

	/// <summary>
	/// Executes a PowerShell script with the given parameters and returns the results.
	/// </summary>
	private static Collection<PSObject> ExecuteScript(string script, string[] parameters, string functionName = "", bool outString = false)
	{
		using PowerShell powerShell = PowerShell.Create();

		// The instance is disposed when this method returns, so nothing defined by one call is
		// visible to the next.
		try
		{
			PrepareScript(powerShell, script, parameters, functionName, outString);

			return InvokeWithProgress(powerShell);
		}
		catch (Exception ex)
		{
			// Every exception, including one from the preliminary Invoke in PrepareScript, is
			// replaced by a plain Exception, so callers cannot catch it by its original type.
			throw CreateAggregatedErrorException(powerShell, ex);
		}
	}

	/// <summary>
	/// Prepares a <see cref="PowerShell"/> instance by setting up the script, parameters and output handling.
	/// </summary>
	private static void PrepareScript(
		PowerShell powerShell,
		string script,
		string[] parameters,
		string functionName,
		bool outString)
	{
		// Without a function name, the script itself is the command, and the parameters bind to
		// it.
		powerShell.AddScript(script);

		if (!string.IsNullOrWhiteSpace(functionName))
		{
			// With a function name, the script is run once to define its functions in this
			// instance's session. Its output is discarded and not logged, because the stream
			// subscriptions are attached later. The commands are then cleared, leaving the
			// function as the only command.
			powerShell.Invoke();
			powerShell.Commands.Clear();
			powerShell.AddCommand(functionName);
		}

		if (parameters != null && parameters.Length > 0)
		{
			// The string array goes to the IList overload, so each value is passed as a positional
			// argument in order.
			powerShell.AddParameters(parameters);
		}

		if (outString)
		{
			// Piping into Out-String turns the output into formatted text instead of raw objects.
			powerShell.AddCommand("Out-String");
		}

		// The subscriptions are attached after the pipeline is fully built, so they see only the
		// main invocation.
		SubscribeToScriptOutput(powerShell);
	}

	/// <summary>
	/// Executes the PowerShell pipeline while displaying progress using a spinner.
	/// </summary>
	private static Collection<PSObject> InvokeWithProgress(PowerShell powerShell)
	{
		var output = new Collection<PSObject>();

		// The output variable starts as an empty collection and is replaced inside the callback,
		// so the result is whatever that Invoke returned.
		Logger.WriteLineProgressWithSpinner(ctx =>
		{
			SubscribeToProgressStream(powerShell, ctx);
			output = powerShell.Invoke();
		});

		return output;
	}

	/// <summary>
	/// Subscribes to the PowerShell progress stream and forwards updates
	/// to the provided progress context.
	/// </summary>
	private static void SubscribeToProgressStream(PowerShell powerShell, IProgressContext ctx)
	{
		powerShell.Streams.Progress.DataAdded += (_, e) =>
		{
			// The event args carry only an index, so the newly added record is fetched back from
			// the collection.
			var record = powerShell.Streams.Progress[e.Index];
			// A progress record without a status description still updates the status, using a
			// generic text.
			ctx.Status(record.StatusDescription ?? "Processing...");
		};
	}

	/// <summary>
	/// Creates an exception that aggregates all PowerShell error stream messages.
	/// </summary>
	private static Exception CreateAggregatedErrorException(PowerShell powerShell, Exception ex)
	{
		var errors = powerShell.Streams.Error
			.Select(error => error.Exception.Message);

		// Two error records "A" and "B" give "A\r\nB"; the caught exception's own message is used
		// only when the error stream is empty.
		string message = errors.Any()
			? errors.Aggregate((stack, err) => $"{stack}\r\n{err}")
			: ex.Message;

		return new Exception(message);
	}

	/// <summary>
	/// Subscribes to PowerShell output and error streams to forward messages to the logger.
	/// </summary>
	private static void SubscribeToScriptOutput(PowerShell powerShell)
	{
		// Error records are also logged live, so the same errors appear both in the log and in the
		// thrown message.
		Subscribe(powerShell.Streams.Information, record => Logger.WriteLineInfo(record.ToString()));
		Subscribe(powerShell.Streams.Warning, record => Logger.WriteLineWarning(record.ToString()));
		Subscribe(powerShell.Streams.Error, record => Logger.WriteLineError(record.ToString()));
	}

	/// <summary>
	/// Subscribes to new entries in a <see cref="PSDataCollection{T}"/> and invokes the specified handler for each new record.
	/// </summary>
	private static void Subscribe<T>(PSDataCollection<T> stream, Action<T> handler)
	{
		stream.DataAdded += (_, e) =>
		{
			T record = stream[e.Index];
			handler(record);
		};
	}

	/// <summary>
	/// Executes a PowerShell script stored in a file, passing the given parameters.
	/// </summary>
	public static Collection<PSObject> ExecuteFile(string filePath, string[] parameters, string functionName = "", bool outString = false)
	{
		// The whole file is read into memory; a failure reading it is thrown as is, because it
		// happens before ExecuteScript wraps exceptions.
		var scriptFile = File.ReadAllText(filePath);
		return ExecuteScript(scriptFile, parameters, functionName, outString);
	}

	/// <summary>
	/// Executes a PowerShell script and returns its output values joined into a single string,
	/// one value per line.
	/// </summary>
	public static string? ExecuteScalarScript(string script, string[] parameters, string functionName = "", bool outString = false)
	{
		// An empty output gives an empty string rather than null.
		Collection<PSObject> results = ExecuteScript(script, parameters, functionName, outString);

		return GetValueFromPsCollection(results);
	}

	/// <summary>
	/// Gets or sets the logger used to capture PowerShell output, warnings, and errors.
	/// Defaults to <see cref="NoOpLogger"/>.
	/// </summary>
	public static IUpdaterLogger Logger { get; set; } = new NoOpLogger();
}
