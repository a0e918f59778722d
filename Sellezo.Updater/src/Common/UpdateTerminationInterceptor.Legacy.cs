/*
 * Turns process termination into cancellation of a shared token source and, when an update was cut
 * short, a console warning plus a log line. Initialize creates one instance whose constructor
 * subscribes three handlers; Dispose removes them. Ctrl+C cancels, marks the interruption
 * confirmed, warns and exits with code 0, and the later unload and exit handlers return early on
 * that mark. Unload and exit warn only when UpdateStarted is set and the exit code is nonzero.
 */
namespace Sellezo.Updater.Common;

using System.Runtime.Loader;

/// <summary>
/// Singleton interceptor that handles various termination events (SIGINT, SIGTERM, process exit, unloading)
/// </summary>
public sealed class UpdateTerminationInterceptor : IDisposable {
    private const string WarningMessage =
        "Application is shutting down. This action cannot be canceled.\r\nReminder: roll back all changes before restarting the update process.";

    private const string InterruptionLogMessage = "Application is shutting down ({0})";

    private static readonly object Lock = new();
    private static UpdateTerminationInterceptor _instance;
    private readonly CancellationTokenSource _cts;

    /// <summary>
    /// Set only by the Ctrl+C handler; once true, the unload and exit handlers skip their warning.
    /// </summary>
    private volatile bool _interruptionConfirmed;

    /// <summary>
    /// Static, not tied to the instance; while it is false, both exit handlers stay silent whatever
    /// the exit code.
    /// </summary>
    public static bool UpdateStarted { get; set; }

    private UpdateTerminationInterceptor(CancellationTokenSource cts) {
        _cts = cts ?? throw new ArgumentNullException(nameof(cts));

        // Handle Ctrl+C
        System.Console.CancelKeyPress += OnCancelKeyPress;
        // Handle normal process shutdown & unloading
        AssemblyLoadContext.Default.Unloading += OnUnloading;
        AppDomain.CurrentDomain.ProcessExit += OnProcessExit;
    }

    private static void WriteInterruptionMessage(string reason = "") {
        ExtendedConsole.WriteLineWarning(WarningMessage);
        ExtendedConsole.WriteAppendLog(string.Format(InterruptionLogMessage, reason));
    }

    private void OnCancelKeyPress(object sender, ConsoleCancelEventArgs e) {
        e.Cancel = true; // don't kill process until we explain
        _interruptionConfirmed = true;

        if (!_cts.IsCancellationRequested) {
            _cts.Cancel();
        }

        WriteInterruptionMessage("Cancelled by user");

        // Setting Cancel kept the process alive, so it ends here with code 0; the exit handlers
        // raised by this call see the confirmed flag and return.
        Environment.Exit(0);
    }

    private void OnUnloading(AssemblyLoadContext c) {
        if (!_cts.IsCancellationRequested) {
            _cts.Cancel();
        }

        if (_interruptionConfirmed) { return; }

        // Example: update started and exit code 1 gives the warning with reason "Process
        // unloading"; exit code 0, or no update started, gives nothing.
        if (Environment.ExitCode == 0 || !UpdateStarted) { return; }

        WriteInterruptionMessage("Process unloading");
    }

    private void OnProcessExit(object sender, EventArgs e) {
        if (_interruptionConfirmed) { return; }

        _cts.Cancel();

        if (Environment.ExitCode == 0 || !UpdateStarted) { return; }

        WriteInterruptionMessage("Process exit");
    }

    /// <summary>
    /// Gets the singleton instance of the interceptor
    /// </summary>
    /// <param name="cts">CancellationTokenSource to cancel on termination events</param>
    /// <returns>The singleton UpdateTerminationInterceptor instance</returns>
    public static UpdateTerminationInterceptor Initialize(CancellationTokenSource cts) {
        // The unlocked read returns an existing instance quickly, and ??= inside the lock stops a
        // second caller from building another; once an instance exists, a later cts argument is
        // ignored.
        if (_instance != null) return _instance;

        lock (Lock) {
            _instance ??= new UpdateTerminationInterceptor(cts);
        }

        return _instance;
    }

    /// <summary>
    /// Disposes the interceptor, unsubscribing from all events
    /// </summary>
    public void Dispose() {
        System.Console.CancelKeyPress -= OnCancelKeyPress;
        AssemblyLoadContext.Default.Unloading -= OnUnloading;
        AppDomain.CurrentDomain.ProcessExit -= OnProcessExit;
    }
}
