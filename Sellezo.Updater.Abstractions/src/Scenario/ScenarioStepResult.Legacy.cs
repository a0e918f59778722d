using System;

namespace Sellezo.Updater.Scenario;

public class ScenarioStepResult
{
	public bool IsSuccess { get; set; }

	public string ErrorDescription { get; set; } = string.Empty;

	public string Status
	{
		get
		{
			if (!IsSuccess)
			{
				return "failed";
			}
			return "successful";
		}
	}

	/// <summary>
	/// Initializes a new instance of the <see cref="T:Sellezo.Updater.Scenario.ScenarioStepResult" /> class.
	/// </summary>
	/// <param name="isSuccess">Step result status.</param>
	/// <param name="errorDescription">Error description.</param>
	public ScenarioStepResult(bool isSuccess, string errorDescription = "")
	{
		IsSuccess = isSuccess;
		ErrorDescription = errorDescription;
	}

	/// <summary>
	/// Success step result.
	/// </summary>
	public static ScenarioStepResult Success => new ScenarioStepResult(isSuccess: true);

	/// <summary>
	/// Failure step result.
	/// </summary>
	/// <param name="errorDescription">Error description.</param>
	/// <returns>Failure result.</returns>
	public static ScenarioStepResult Failure(string errorDescription)
	{
		return new ScenarioStepResult(isSuccess: false, errorDescription);
	}

	/// <summary>
	/// Failure step result.
	/// </summary>
	/// <param name="exception">Exception.</param>
	/// <returns>Failure result.</returns>
	public static ScenarioStepResult Failure(Exception exception)
	{
		return Failure(exception.Message);
	}
}
