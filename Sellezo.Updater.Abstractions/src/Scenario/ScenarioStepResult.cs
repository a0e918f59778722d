/*
 * Carries one scenario step's outcome: a success flag, an error text, and a status word derived
 * from the flag.
 */
namespace Sellezo.Updater.Scenario;

public class ScenarioStepResult
{
    public bool IsSuccess { get; set; }

    public string Status => IsSuccess ? "successful" : "failed";

    public string ErrorDescription { get; set; } = string.Empty;

    public ScenarioStepResult(bool isSuccess, string errorDescription = "")
    {
        IsSuccess = isSuccess;
        ErrorDescription = errorDescription;
    }

    /// <summary>
    /// Builds a new instance on every read, so changing IsSuccess on one result never affects
    /// another.
    /// </summary>
    public static ScenarioStepResult Success => new ScenarioStepResult(true, "");

    public static ScenarioStepResult Failure(string errorDescription) =>
        new ScenarioStepResult(false, errorDescription);

    /// <summary>
    /// Keeps only the exception's Message; the stack trace and inner exceptions are dropped.
    /// </summary>
    public static ScenarioStepResult Failure(Exception exception)
    {
        return Failure(exception.Message);
    }
}
