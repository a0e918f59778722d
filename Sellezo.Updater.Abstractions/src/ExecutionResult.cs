using System;

namespace Sellezo.Updater;

/// <summary>
/// Process exit-code contract shared by every command.
/// </summary>
public static class ExecutionResult
{
	/// <summary>
	/// Exit code reported when a command completes successfully.
	/// </summary>
	public static int SuccessExitCode => 0;

	/// <summary>
	/// Exit code reported when a command fails.
	/// </summary>
	public static int FailureExitCode => 1;

	/// <summary>
	/// Whether the current process exit code marks a successful run.
	/// </summary>
	public static bool IsSuccess => Environment.ExitCode == SuccessExitCode;

	/// <summary>
	/// Whether the current process exit code marks a failed run.
	/// </summary>
	public static bool IsNotSuccess => !IsSuccess;
}
