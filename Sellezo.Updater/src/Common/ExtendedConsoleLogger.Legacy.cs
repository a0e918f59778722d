/*
 * Adapts the static console helpers to IUpdaterLogger: each member forwards to ExtendedConsole,
 * except system info rendering.
 */
namespace Sellezo.Updater.Common;

public sealed class ExtendedConsoleLogger : IUpdaterLogger {
    public void WriteLineDebug(string text) => ExtendedConsole.WriteLineDebug(text);
    public void WriteLineInfo(string text) => ExtendedConsole.WriteLineInfo(text);
    public void WriteLineWarning(string text) => ExtendedConsole.WriteLineWarning(text);
    public void WriteLineError(string text) => ExtendedConsole.WriteLineError(text);
    public void WriteLineException(Exception ex) => ExtendedConsole.WriteLineException(ex);
    public void WriteLineProgressWithSpinner(Action<IProgressContext> action) => ExtendedConsole.WriteLineProgressWithSpinner(action);
    public void WriteFile(string text, string filePath) => ExtendedConsole.WriteFile(text, filePath);
    /// <summary>
    /// System info rows go to SystemInfoTable rather than ExtendedConsole.
    /// </summary>
    public void RenderSystemInfo(IEnumerable<(string, string)> rows) => SystemInfoTable.Render(rows);
}
