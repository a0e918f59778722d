/*
 * Adapts the static console helpers to IUpdaterLogger so the core can be given a logger through
 * UpdaterCoreOptions.Logger. Each method passes its arguments unchanged to ExtendedConsole, except
 * the two table methods, which go to SystemInfoTable.
 */
namespace Sellezo.Updater.Common;

public sealed class ExtendedConsoleLogger : IUpdaterLogger
{
    public void WriteLineDebug(string text)
    {
        ExtendedConsole.WriteLineDebug(text);
    }

    public void WriteLineInfo(string text)
    {
        ExtendedConsole.WriteLineInfo(text);
    }

    public void WriteLineWarning(string text)
    {
        ExtendedConsole.WriteLineWarning(text);
    }

    public void WriteLineError(string text)
    {
        ExtendedConsole.WriteLineError(text);
    }

    public void WriteLineException(Exception ex)
    {
        ExtendedConsole.WriteLineException(ex);
    }

    public void WriteLineProgressWithSpinner(Action<IProgressContext> action)
    {
        ExtendedConsole.WriteLineProgressWithSpinner(action);
    }

    /// <summary>
    /// The text comes first and the target path second, the same order ExtendedConsole.WriteFile
    /// takes.
    /// </summary>
    public void WriteFile(string text, string filePath)
    {
        ExtendedConsole.WriteFile(text, filePath);
    }

    public void RenderSystemInfo(IEnumerable<(string Label, string Value)> rows)
    {
        SystemInfoTable.Render(rows);
    }

    public void RenderTable(IReadOnlyList<string> headers, IEnumerable<IReadOnlyList<string>> rows)
    {
        SystemInfoTable.RenderTable(headers, rows);
    }
}
