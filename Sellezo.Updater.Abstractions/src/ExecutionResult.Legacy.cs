using System;

namespace Sellezo.Updater;

/// <summary>
/// Exit codes of an updater run and success checks based on the current Environment.ExitCode.
/// </summary>
public static class ExecutionResult
{
    public static int SuccessExitCode => 0;

    public static int FailureExitCode => 1;

    public static bool IsSuccess => Environment.ExitCode == SuccessExitCode;

    public static bool IsNotSuccess => !IsSuccess;
}
