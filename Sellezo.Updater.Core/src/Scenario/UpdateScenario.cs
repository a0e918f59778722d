/*
 * Loads and runs the update scenario of a package. Loading happens in the constructor. First, a
 * fixed set of macros is built from site and package settings. Next, the scenario file is read
 * with those macros to compute its parameters. Then it is read again with macros plus parameters
 * to build the steps whose type is allowed. ExecuteAllSteps checks and sets a rollback marker and
 * runs the steps according to their error actions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Sellezo.Updater.Common;
using Sellezo.Updater.InstallPackages;
using Sellezo.Updater.WorkspaceConsole;

namespace Sellezo.Updater.Scenario;

public class UpdateScenario
{
	public static IUpdaterLogger Logger { get; set; } = new NoOpLogger();

	#region Factory methods

	/// <summary>
	/// The default allows no step types, so unless this is replaced every scenario ends up with no
	/// steps.
	/// </summary>
	public static Func<string[]> GetAllowedStepTypes { get; set; } = () => Array.Empty<string>();

	#endregion

	private readonly ISiteInfo _siteInfo;
	private readonly IPkgInfo _pkgInfo;
	private Dictionary<string, string> _macros;
	private Dictionary<string, string> _parameters;
	private List<ScenarioStep> _steps;

	public UpdateScenario(ISiteInfo siteInfo, IPkgInfo pkgInfo)
	{
		_siteInfo = siteInfo;
		_pkgInfo = pkgInfo;
		LoadScenario();
	}

	private void LoadScenario()
	{
		Logger.WriteLineProgressWithSpinner(ctx =>
		{
			ctx.Status("Scenario preparation...");
			Logger.WriteLineDebug("Preparing update scenario:");
			_macros = GetMacros();
			// Shared statically through MacrosApplier and set before any parameter or step is
			// built.
			MacrosApplier.CommonMacros = _macros;
			_parameters = GetScenarioParameters();
			_steps = GetScenarioSteps();

			// Parameters start as a copy of the 25 macros, so this counts the scenario's own
			// parameters; for example, 28 entries log 3.
			Logger.WriteLineDebug($"\tNumber of parameters: {_parameters.Count - _macros.Count}");
			Logger.WriteLineDebug($"\tNumber of steps: {_steps.Count}");
		});

		Logger.WriteLineInfo("Preparing update scenario: successful\n");
	}

	#region Scenario parameters

	private Dictionary<string, string> GetMacros()
	{
		// Rendered with bool.ToString below, so with the feature on, ${ExtendProduct} is "True"
		// and ${NotExtendProduct} is "False".
		var extendProduct = ScenarioStep.FeatureProvider.GetFeature("ExtendProduct");
		var workspaceConsole = BaseWorkspaceConsole.GetWorkspaceConsole(_siteInfo, _pkgInfo);
		return new Dictionary<string, string>
		{
			["${UpdateScenarioDirectory}"] = Path.GetDirectoryName(_pkgInfo.ScenarioPath),
			["${PkgPath}"] = _pkgInfo.PkgPath,
			["${WorkspaceConsoleLogDirectory}"] = _pkgInfo.LogDirectory,
			["${WorkspaceConsoleDirectory}"] = workspaceConsole.Directory,
			["${WebRootDirectory}"] = _siteInfo.WebRootDirectory,
			["${WebAppRootDirectory}"] = _siteInfo.WebAppRootDirectory, // old input parameter for .Net Framework
			["${PkgBinariesPath}"] = _pkgInfo.PkgBinariesPath,
			["${ProductPackagesPath}"] = _pkgInfo.ProductPackagesPath,
			["${WebServer}"] = _siteInfo.WebServer,
			["${Site}"] = _siteInfo.SiteName,
			["${SQLServer}"] = _siteInfo.DbServer,
			["${Database}"] = _siteInfo.Database,
			["${UserName}"] = _siteInfo.UserName,
			["${Password}"] = _siteInfo.Password,
			["${PostgreSQLServer}"] = _siteInfo.DbServer,
			["${PostgreSQLDatabase}"] = _siteInfo.Database,
			["${PostgreSQLUser}"] = _siteInfo.UserName,
			["${PostgreSQLPassword}"] = _siteInfo.Password,
			["${RedisServer}"] = _siteInfo.RedisConnection.Host,
			["${RedisPort}"] = _siteInfo.RedisConnection.Port,
			["${RedisDB}"] = _siteInfo.RedisConnection.Database,
			["${RedisPassword}"] = _siteInfo.RedisConnection.Password,
			["${WCConnectionTimeout}"] = _siteInfo.WCConnectionTimeout,
			["${ExtendProduct}"] = extendProduct.ToString(),
			["${NotExtendProduct}"] = (!extendProduct).ToString(),
		};
	}

	private static JsonElement GetScenarioFromFile(string filePath, Dictionary<string, string> macros)
	{
		return GetScenario(File.ReadAllText(filePath), macros);
	}

#pragma warning disable IL2026

	private static JsonElement GetScenario(string text, Dictionary<string, string> macros)
	{
		return ExtendedJson.ToJsonElement(MacrosApplier.Apply(text, macros, true));
	}

#pragma warning restore IL2026

	private Dictionary<string, string> GetScenarioParameters()
	{
		var scenarioParameters = new UpdateScenarioParameters(GetScenarioFromFile(_pkgInfo.ScenarioPath, _macros), _macros, _siteInfo, _pkgInfo);
		return scenarioParameters.Parameters;
	}

	#endregion

	#region Scenario steps

	private IEnumerable<JsonElement> GetJsonSteps()
	{
		// The file is reread here with the full parameter set, so steps can use both macros and
		// scenario parameters. When the Steps element's kind is Undefined, no steps result.
		var jsonElement = ExtendedJson.GetJsonPropertyIgnoreCase(GetScenarioFromFile(_pkgInfo.ScenarioPath, _parameters), "Steps").Value;
		return jsonElement.ValueKind != JsonValueKind.Undefined
			? jsonElement.EnumerateArray()
			: Array.Empty<JsonElement>();
	}

	private List<ScenarioStep> GetScenarioSteps()
	{
		var steps = GetJsonSteps();
		var allowedStepTypes = GetAllowedStepTypes();
		// Steps whose Type is not in the allowed list are dropped before numbering.
		var stepsToExecute = steps.Where(step => allowedStepTypes.Contains(ExtendedJson.GetStringIgnoreCaseOrNull(step, "Type")));

		var total = stepsToExecute.Count();

		return stepsToExecute
			.Select((jsonStep, index) =>
			{
				var step = ScenarioStep.CreateStep(jsonStep, _siteInfo, _pkgInfo);
				// Index and Total count only the kept steps; for example, with 5 steps of which 3
				// are allowed, they get indexes 0, 1, 2 and Total 3.
				step.Index = index;
				step.Total = total;
				return step;
			})
			.ToList();
	}

	#endregion

	public bool ExecuteAllSteps()
	{
		// The rollback check and marker come before the skip feature and the empty-scenario check,
		// so both early returns leave the marker in place.
		BackupManager.CheckIfApplicationWasRolledBack(_siteInfo);
		BackupManager.CreateRollbackMarker(_siteInfo);
		if (ScenarioStep.FeatureProvider.GetFeature("SkipInvokeUpdateScenario"))
		{
			Logger.WriteLineDebug("Invoking update scenario: skipped by feature\n");
			return true;
		}
		if (_steps.Count == 0)
		{
			Logger.WriteLineWarning("Invoking update scenario: skipped; no steps found\n");
			return true;
		}

		Logger.WriteLineInfo("Invoking update scenario:\n");
		var isSuccess = true;
		foreach (var step in _steps)
		{
			var isExecuteSuccess = step.Execute();
			if (!isExecuteSuccess)
			{
				// Ignore hides the failure entirely, Stop marks failure and ends the run, and any
				// other action marks failure and continues. For steps A, B, C with B failing under
				// Stop, C never runs and false is returned.
				if (step.ErrorAction == ErrorAction.Ignore)
				{
					continue;
				}
				isSuccess &= false;

				if (step.ErrorAction == ErrorAction.Stop)
				{
					break;
				}
			}
		}

		if (isSuccess)
		{
			Logger.WriteLineInfo("Invoking update scenario: successful\n");
			// The marker is removed only here, so a failed run leaves it in place.
			BackupManager.RemoveRollbackMarker(_siteInfo);
			return isSuccess;
		}

		PrintFailedSteps();
		Logger.WriteLineError("Invoking update scenario: failed\n");
		return isSuccess;
	}

	private void PrintFailedSteps()
	{
		Logger.WriteLineError("Failed steps:");
		var steps = _steps.Where(step => step.HasError);
		foreach (var step in steps)
		{
			Logger.WriteLineError($"	{step.Position} '{step.OperationName}'");
		}
	}
}
