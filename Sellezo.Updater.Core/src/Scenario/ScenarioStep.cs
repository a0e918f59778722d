/*
 * Base class for scenario steps. CreateStep picks a subclass by prefixing the JSON "Type" with
 * "ScenarioStep", and the constructor reads Params, Environment, Condition and ErrorAction
 * case-insensitively from the step JSON. Execute calls Skip, then BeforeExecute and
 * ExecuteInternal, and always AfterExecute in a finally; the outcome is kept in Result, so
 * exceptions from a step body become a failed Result instead of propagating. HasError combines
 * Result, ErrorAction and Skip so that a runner can decide whether to stop. Logger,
 * FeatureProvider and AdditionalSearchAssemblies are static and shared by every step.
 */
using Sellezo.Updater.Configuration;
using Sellezo.Updater.InstallPackages;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;

using static Sellezo.Updater.ExtendedJson;

namespace Sellezo.Updater.Scenario;

/// <summary>
/// Represents a base class for all scenario steps.
/// </summary>
public abstract class ScenarioStep
{
	/// <summary>
	/// For example, "Type": "BackupPostgreSql" resolves to ScenarioStepBackupPostgreSql.
	/// </summary>
	private const string ScenarioStepPrefix = "ScenarioStep";
	/// <summary>
	/// A step that lists environments runs only when the list holds exactly this value; the
	/// comparison is ordinal and case-sensitive.
	/// </summary>
	private const string ScenarioEnvironment = "onsite";
	/// <summary>
	/// An absent Environment or Condition means the step runs.
	/// </summary>
	private const bool ConditionDefaultValue = true;
	private const ErrorAction DefaultErrorAction = ErrorAction.Stop;
	protected BaseSiteInfo SiteInfo;
	protected BasePkgInfo PkgInfo;
	/// <summary>
	/// This initializer is always replaced by the dictionary built in the constructor.
	/// </summary>
	protected Dictionary<string, string> Parameters = new(StringComparer.OrdinalIgnoreCase);

	/// <summary>
	/// Gets or sets the result of the scenario step execution.
	/// </summary>
	public ScenarioStepResult Result { get; set; } = new(true);

	/// <summary>
	/// Gets or sets the logger used to write scenario step messages.
	/// Defaults to <see cref="NoOpLogger"/>.
	/// </summary>
	public static IUpdaterLogger Logger { get; set; } = new NoOpLogger();

	/// <summary>
	/// Gets or sets the provider used to read feature values.
	/// Defaults to <see cref="NoOpFeatureProvider"/>.
	/// </summary>
	public static IFeatureProvider FeatureProvider { get; set; } = new NoOpFeatureProvider();

	/// <summary>
	/// Extra assemblies searched for scenario step types after the ones in this assembly.
	/// </summary>
	/// <remarks>
	/// Scenario step types resolve by name; a type found in this assembly takes precedence over a type
	/// of the same name in an assembly listed here.
	/// </remarks>
	public static IList<Assembly> AdditionalSearchAssemblies { get; } = [];

	/// <summary>
	/// Gets the name of the operation executed in this scenario step.
	/// </summary>
	public virtual string OperationName => string.Empty;

	/// <summary>
	/// Gets or sets the error action to be taken if the scenario step execution fails.
	/// </summary>
	public virtual ErrorAction ErrorAction { get; set; }

	/// <summary>
	/// Gets or sets the environment in which the scenario step should be executed.
	/// </summary>
	public JsonElement Environment { get; set; }

	/// <summary>
	/// Gets or sets the condition that must be met for the scenario step to be executed.
	/// </summary>
	public JsonElement Condition { get; set; }

	/// <summary>
	/// Gets or sets the index of the current scenario step in the list of steps.
	/// </summary>
	public int Index { get; set; }

	/// <summary>
	/// Gets or sets the total number of scenario steps in the list.
	/// </summary>
	public int Total { get; set; }

	/// <summary>
	/// Gets the position of the current scenario step in the format (Index + 1/Total).
	/// </summary>
	public string Position => $"({Index + 1}/{Total})";

	/// <summary>
	/// Indicates whether the scenario step has encountered an error.
	/// </summary>
	public bool HasError =>
		Result.IsSuccess is false
		&& ErrorAction.Equals(ErrorAction.Ignore) is false && Skip() is false;

	/// <summary>
	/// Initializes a new instance of the <see cref="ScenarioStep"/> class.
	/// </summary>
	protected ScenarioStep(JsonElement step, BaseSiteInfo siteInfo, BasePkgInfo pkgInfo)
	{
		SiteInfo = siteInfo;
		PkgInfo = pkgInfo;
		JsonElement paramsObject = step.GetJsonPropertyIgnoreCase("Params").Value;
		Parameters = ParseParameters(paramsObject);
		LoadEnvironment(step);
		LoadCondition(step);
		// Condition is only stored here and is not parsed until Skip runs, so a bad value does not
		// fail construction.
		LoadErrorAction(step);
	}

	private void LoadEnvironment(JsonElement step)
	{
		Environment = step.GetJsonPropertyIgnoreCase(nameof(Environment)).Value;
	}

	private bool GetEnvironmentCondition()
	{
		if (Environment.ValueKind is JsonValueKind.Undefined)
			return ConditionDefaultValue;

		// Environment must be a JSON array of strings, because EnumerateArray throws for other
		// value kinds. ["onsite","cloud"] runs the step, while ["OnSite"] skips it.
		return Environment.EnumerateArray().Any(env => ScenarioEnvironment.Equals(env.GetString()));
	}

	private void LoadCondition(JsonElement step)
	{
		Condition = step.GetJsonPropertyIgnoreCase(nameof(Condition)).Value;
	}

	private bool GetCondition()
	{
		if (Condition.ValueKind is JsonValueKind.Undefined)
			return ConditionDefaultValue;

		// Condition must be a JSON string; GetString throws for a JSON boolean or number before
		// the try below.
		string condition = Condition.GetString()!;
		try
		{
			// bool.Parse ignores case and surrounding whitespace, so "TRUE" and " false " both
			// parse.
			return bool.Parse(condition);
		}
		catch
		{
			Logger.WriteLineError($"Can't parse {nameof(Condition)} value [{condition}]");
			// The rethrow escapes Skip, and therefore escapes Execute and HasError as well,
			// because both call Skip outside any catch.
			throw;
		}
	}

	private void LoadErrorAction(JsonElement step)
	{
		string? errorAction = step.GetStringIgnoreCaseOrNull(nameof(ErrorAction));
		// Stop is the fallback handed to the extension when the step sets no ErrorAction.
		ErrorAction = errorAction.TryGetValue(DefaultErrorAction);
	}

	private static Type GetStepType(JsonElement step)
	{
		string stepTypeNameShort = step.GetStringIgnoreCase(nameof(Type));
		string stepTypeName = ScenarioStepPrefix + stepTypeNameShort;

		// This assembly is searched first, then the extra assemblies in list order, and Distinct
		// drops a repeated assembly. Only the simple type name is compared, ignoring case and
		// namespace, and the first match wins.
		return new[] { typeof(ScenarioStep).Assembly }.Concat(AdditionalSearchAssemblies).Distinct()
			.Select(assembly => SafeGetTypes(assembly).FirstOrDefault(t =>
				string.Equals(t.Name, stepTypeName, StringComparison.OrdinalIgnoreCase)))
			.FirstOrDefault(t => t != null)
			?? throw new NotSupportedException("Unsupported scenario step: " + stepTypeNameShort);
	}

	private static Type[] SafeGetTypes(Assembly assembly)
	{
		try
		{
			// GetTypes throws when any type cannot load; such an assembly is then treated as
			// holding no types, not as a partial list.
			return assembly.GetTypes();
		}
		catch
		{
			return [];
		}
	}

	/// <summary>
	/// Parses a JSON element containing parameters and converts it into a dictionary with case-insensitive keys.
	/// </summary>
	protected static Dictionary<string, string> ParseParameters(JsonElement paramsObject)
	{
		if (paramsObject.ValueKind is JsonValueKind.Undefined)
		{
			return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
		}

		// String values are stored unquoted, while arrays and objects are stored as their JSON
		// text, which GetParameterAsArray parses later. Two names that differ only in case make
		// ToDictionary throw.
		return paramsObject.EnumerateObject()
			.ToDictionary(p => p.Name, p => p.Value.ToString(), StringComparer.OrdinalIgnoreCase);
	}

	/// <summary>
	/// Retrieves the value of a parameter by its name.
	/// </summary>
	protected string GetParameter(string name)
	{
		// This is a linear scan; an absent name yields a default pair, so the result is null.
		var pair = Parameters
			.FirstOrDefault(param => param.Key.Equals(name, StringComparison.OrdinalIgnoreCase));

		return pair.Value;
	}

	/// <summary>
	/// Gets an array of string parameters based on the specified argument name.
	/// </summary>
	protected string[] GetParameterAsArray(string argumentName)
	{
		string argumentValue = GetParameter(argumentName);

		// An absent or blank parameter gives an empty array, not null.
		if (string.IsNullOrWhiteSpace(argumentValue))
		{
			return [];
		}

		try
		{
			// '["a","b"]' gives ["a","b"]; a plain path, or JSON that is not a string array such
			// as 5, fails to deserialize and falls back to a one-element array holding the raw
			// text.
			JsonElement json = JsonSerializer.Deserialize<JsonElement>(argumentValue);

			return JsonSerializer.Deserialize<string[]>(json)!;
		}
		catch
		{
			return [argumentValue];
		}
	}

	/// <summary>
	/// Logs an error message along with its stack trace and additional error information.
	/// </summary>
	protected virtual void LogError(Exception ex)
	{
		Logger.WriteLineError(ex.Message ?? "");
		// The message goes both to the logger and to a timestamped file in the package log
		// directory.
		Logger.WriteFile(ex.Message + "\n" + ex.StackTrace, GetLogPath());
	}

	/// <summary>
	/// Logs an error message.
	/// </summary>
	protected virtual void LogError(string message)
	{
		// A blank message is dropped entirely, so a failure with an empty description writes
		// nothing.
		if (string.IsNullOrWhiteSpace(message))
			return;

		Logger.WriteLineError(message);
		Logger.WriteFile(message, GetLogPath());
	}

	/// <summary>
	/// Logs a warning message.
	/// </summary>
	protected virtual void LogWarning(string message)
	{
		if (string.IsNullOrWhiteSpace(message))
			return;

		Logger.WriteLineWarning(message);
		Logger.WriteFile(message, GetLogPath());
	}

	/// <summary>
	/// Gets the log file path for the current scenario step.
	/// </summary>
	protected virtual string GetLogPath()
	{
		string logDirectory = PkgInfo.LogDirectory;
		// The name has the form log_<yyyyMMdd_HHmmss>_<OperationName>.txt, so calls in the same
		// second for the same operation share one file name.
		string logFileName = $"log_{DateTime.Now:yyyyMMdd_HHmmss}_{OperationName}.txt";

		return Path.Combine(logDirectory, logFileName);
	}

	/// <summary>
	/// Executes the scenario step based on the provided options.
	/// </summary>
	public bool Execute()
	{
		// Skip is outside the try, so a Condition or Environment error propagates instead of
		// becoming a failed Result.
		if (Skip())
		{
			Logger.WriteLineWarning($"{Position} Skipping step '{OperationName}'\n");

			// A skipped step returns success and leaves Result as it was.
			return true;
		}

		try
		{
			BeforeExecute();

			// BeforeExecute can set a failed Result to stop ExecuteInternal from running;
			// AfterExecute still runs through the finally.
			if (Result.IsSuccess is false)
			{
				return false;
			}

			bool isSuccess = ExecuteInternal();
			// The Result is replaced rather than merged, so it reflects only this run.
			Result = new ScenarioStepResult(isSuccess);

			return isSuccess;
		}
		catch (Exception ex)
		{
			// Exceptions from BeforeExecute or ExecuteInternal become a failure Result and a false
			// return value.
			Result = ScenarioStepResult.Failure(ex);

			return false;
		}
		finally
		{
			// This runs on every path that was not skipped, including the early return after
			// BeforeExecute.
			AfterExecute();
		}
	}

	protected abstract bool ExecuteInternal();

	/// <summary>
	/// Performs any actions needed before the step executes.
	/// </summary>
	public virtual void BeforeExecute()
	{
		string message = $"{Position} Processing step '{OperationName}'";

		Logger.WriteLineDebug(message);
	}

	/// <summary>
	/// Performs actions after the step has been executed.
	/// </summary>
	public virtual void AfterExecute()
	{
		if (Result.IsSuccess is false)
		{
			// The failure is written both to the console log and to the step's log file.
			LogError(Result.ErrorDescription);
		}

		string message = $"{Position} Step '{OperationName}' result: '{Result.Status}'\n";

		Logger.WriteLineDebug(message);
	}

	/// <summary>
	/// Creates a step instance to execute from the provided step configuration and package details.
	/// </summary>
	public static ScenarioStep CreateStep(JsonElement step, ISiteInfo siteInfo, IPkgInfo pkgInfo)
	{
		Type scenarioStepType = GetStepType(step);

		try
		{
			// The subclass needs a public constructor whose parameters accept (JsonElement, site
			// info, package info). Activator matches the constructor by the runtime types of the
			// arguments passed.
			return (ScenarioStep)Activator.CreateInstance(scenarioStepType, step, siteInfo, pkgInfo)!;
		}
		catch (Exception ex)
		{
			// Activator wraps constructor exceptions in TargetInvocationException; unwrapping it
			// gives callers the step's own exception.
			throw ex.InnerException ?? ex;
		}
	}

	/// <summary>
	/// Determines whether a step should be skipped based on configuration values.
	/// </summary>
	public virtual bool Skip()
	{
		// Both checks always run, so an unparsable Condition throws even when the Environment
		// already excludes the step.
		bool isEnvironment = GetEnvironmentCondition() is false;

		return GetCondition() is false || isEnvironment;
	}
}
