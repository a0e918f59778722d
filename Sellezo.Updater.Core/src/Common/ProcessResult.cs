/*
 * Holds the exit code and trimmed output of a finished process; Success also requires empty
 * stderr, which is stricter than the exit-code checks the PostgreSQL repository makes.
 */
namespace Sellezo.Updater.Common;

public class ProcessResult
{
	public ProcessResult(int exitCode, string standardOutput, string standardError)
	{
		ExitCode = exitCode;
		StandardOutput = standardOutput;
		StandardError = standardError;
	}

	public int ExitCode { get; }

	public string StandardOutput { get; }

	public string StandardError { get; }

	public bool Success => ExitCode == 0 && string.IsNullOrEmpty(StandardError);
}
