/*
 * Holds an exited process's exit code and trimmed output. Success needs exit code 0 and empty
 * stderr, so any stderr text counts as failure.
 */
namespace Sellezo.Updater.Common
{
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
}
