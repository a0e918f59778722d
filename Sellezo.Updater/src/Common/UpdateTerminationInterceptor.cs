/*
 * Turns Ctrl+C, assembly unloading and process exit into cancellation of one shared
 * CancellationTokenSource, and prints a rollback reminder when an update is under way. Only one
 * instance exists per process: the first Initialize call creates it, and later calls return it and
 * ignore their argument. The commands set the static UpdateStarted before an update runs and
 * CommandFinished after any command returns; the handlers read both to decide whether to warn and
 * which exit code to use.
 */
using System.Runtime.Loader;

namespace Sellezo.Updater.Common;

/// <summary>
/// Catches process termination attempts and cancels the supplied CancellationTokenSource
/// so the update code can honour it. Cancellation is best-effort: an update aborted
/// mid-run can leave the site partially updated.
/// </summary>
public sealed class UpdateTerminationInterceptor : IDisposable
{
    private static readonly object Lock = new();
    private static UpdateTerminationInterceptor? _instance;
    private readonly CancellationTokenSource _cts;
    public static bool UpdateStarted { get; set; } = false;
    public static bool CommandFinished { get; set; } = false;


    /// <summary>
    /// Set by the Ctrl+C handler or the first exit handler that warns, so the handlers that run
    /// next, possibly on other threads, skip repeating the warning; volatile makes that write visible to them.
    /// </summary>
    private volatile bool _interruptionConfirmed;

    /// <summary>
    /// Ctrl+C during a running command exits with FailureExitCode; Ctrl+C at the closing prompt,
    /// after CommandFinished is set, keeps the current Environment.ExitCode.
    /// </summary>
    public static int CancelExitCode => CommandFinished ? Environment.ExitCode : ExecutionResult.FailureExitCode;

    private const string WarningMessage =
        "Application is shutting down. This action cannot be canceled.\r\n" +
        "Reminder: roll back all changes before restarting the update process.";

    private const string InterruptionLogMessage =
        "Application is shutting down ({0})";

    private UpdateTerminationInterceptor(CancellationTokenSource cts)
    {
        _cts = cts ?? throw new ArgumentNullException(nameof(cts));
        Console.CancelKeyPress += OnCancelKeyPress;
        AssemblyLoadContext.Default.Unloading += OnUnloading;
        AppDomain.CurrentDomain.ProcessExit += OnProcessExit;
    }

    private static void WriteInterruptionMessage(string reason = "")
    {
        ExtendedConsole.WriteLineWarning(WarningMessage);
        ExtendedConsole.WriteAppendLog(string.Format(InterruptionLogMessage, reason));
    }

    private void OnCancelKeyPress(object? sender, ConsoleCancelEventArgs e)
    {
        // Cancelling the event stops the runtime's default termination, so the handler can cancel
        // the token and log before it ends the process itself.
        e.Cancel = true;
        _interruptionConfirmed = true;
        if (!_cts.IsCancellationRequested)
        {
            _cts.Cancel();
        }

        WriteInterruptionMessage("Cancelled by user");

        // Environment.Exit raises ProcessExit, and that handler returns at once because
        // _interruptionConfirmed is already set.
        Environment.Exit(CancelExitCode);
    }

    private void OnUnloading(AssemblyLoadContext c)
    {
        if (!_cts.IsCancellationRequested)
        {
            _cts.Cancel();
        }

        if (_interruptionConfirmed)
        {
            return;
        }

        // A zero exit code or an update that never started means nothing needs rolling back, so no
        // warning is shown.
        if (Environment.ExitCode == ExecutionResult.SuccessExitCode || !UpdateStarted)
        {
            return;
        }

        _interruptionConfirmed = true;
        WriteInterruptionMessage("Process unloading");
    }

    private void OnProcessExit(object? sender, EventArgs e)
    {
        if (_interruptionConfirmed)
        {
            return;
        }

        // Calling Cancel on a source that is already cancelled has no further effect.
        _cts.Cancel();

        if (Environment.ExitCode == ExecutionResult.SuccessExitCode || !UpdateStarted)
        {
            return;
        }

        _interruptionConfirmed = true;
        WriteInterruptionMessage("Process exit");
    }

    // Subscribes to the process close/shutdown signals at most once
    // (double-checked locking).
    public static UpdateTerminationInterceptor Initialize(CancellationTokenSource cts)
    {
        // Fast path: once the instance exists, no lock is taken.
        if (_instance is not null)
        {
            return _instance;
        }

        lock (Lock)
        {
            // Only the first source passed in is used; a second call with a different source still
            // gets the instance bound to the first.
            _instance ??= new UpdateTerminationInterceptor(cts);
        }

        return _instance;
    }

    public void Dispose()
    {
        // Unsubscribes, but _instance stays set, so a later Initialize returns this instance
        // without subscribing again.
        Console.CancelKeyPress -= OnCancelKeyPress;
        AssemblyLoadContext.Default.Unloading -= OnUnloading;
        AppDomain.CurrentDomain.ProcessExit -= OnProcessExit;
    }
}
