/*
 * Builds the parameter dictionary for a scenario. It starts as a copy of the given macros, then
 * each entry of the scenario's Parameters array is added under "${Name}". A plain value is taken
 * as a string. An object value is run as a database or PowerShell step, and its scalar result
 * becomes the value.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Sellezo.Updater.InstallPackages;

namespace Sellezo.Updater.Scenario;

public class UpdateScenarioParameters
{
	#region Properties

	public Dictionary<string, string> Parameters { get; }

	#endregion

	#region Fields

	private readonly JsonElement _jsonScenario;
	private readonly ISiteInfo _siteInfo;
	private readonly IPkgInfo _pkgInfo;

	#endregion

	#region Constructors: Public

	public UpdateScenarioParameters(JsonElement jsonScenario, Dictionary<string, string> initialMacros,
		ISiteInfo siteInfo, IPkgInfo pkgInfo)
	{
		_jsonScenario = jsonScenario;
		_siteInfo = siteInfo;
		_pkgInfo = pkgInfo;
		// Copied, so the caller's macro dictionary is not changed.
		Parameters = new Dictionary<string, string>(initialMacros);
		InitializeParameters();
		ShowParameters();
	}

	#endregion

	#region Methods: Private

	private void InitializeParameters()
	{
		var parameters = GetParameters(_jsonScenario);
		foreach (var param in parameters)
		{
			var paramName = "${" + param.Key + "}";
			var paramValue = GetParameterValue(param);
			Parameters[paramName] = paramValue;
		}
	}

	private static Dictionary<string, JsonElement> GetParameters(JsonElement jsonScenario)
	{
		var jsonElement = ExtendedJson.GetJsonPropertyIgnoreCase(jsonScenario, "Parameters").Value;
		return jsonElement.ValueKind != JsonValueKind.Undefined
			? jsonElement.EnumerateArray().ToDictionary(p => p.GetProperty("Name").GetString(), p => p.GetProperty("Value"))
			: new Dictionary<string, JsonElement>();
	}

	private string GetParameterValue(KeyValuePair<string, JsonElement> param)
	{
		// A JSON null gives a null value, while numbers or booleans make GetString throw.
		return param.Value.ValueKind != JsonValueKind.Object
			? param.Value.GetString()
			: InvokeParameter(param.Value);
	}

	private string InvokeParameter(JsonElement paramStep)
	{
		// The step's file receives the parameters known so far: the macros and every parameter
		// added earlier in the loop.
		ApplyMacros(paramStep);

		string result;
		var step = ScenarioStep.CreateStep(paramStep, _siteInfo, _pkgInfo);
		switch (step)
		{
			case ScenarioStepInvokeDb invokeSql:
				invokeSql.WriteOutput = false;
				result = invokeSql.ExecuteScalarSql();
				break;
			case ScenarioStepPowerShell invokePowerShell:
				invokePowerShell.WriteOutput = false;
				result = invokePowerShell.ExecuteScalarPowerShell();
				break;
			// Any other step type throws, naming the type.
			default:
				throw new System.NotImplementedException(step?.GetType().Name);
		}

		return result;
	}

	private void ApplyMacros(JsonElement paramStep)
	{
		var pars = ExtendedJson.GetJsonPropertyIgnoreCase(paramStep, "Params").Value;
		MacrosApplier.ApplyToFile(pars.GetProperty("FileName").GetString(), Parameters, false, false);
	}

	private void ShowParameters()
	{
		// Nothing is printed unless OutputScenarioParameters is on; the header is logged at Info
		// level and each pair at Debug.
		if (Parameters.Count == 0 || !ScenarioStep.FeatureProvider.GetFeature("OutputScenarioParameters"))
		{
			return;
		}

		ScenarioStep.Logger.WriteLineInfo("Scenario parameters:");
		foreach (var param in Parameters)
		{
			ScenarioStep.Logger.WriteLineDebug($"	{param.Key} = '{param.Value}'");
		}
		ScenarioStep.Logger.WriteLineDebug("\n");
	}

	#endregion
}
