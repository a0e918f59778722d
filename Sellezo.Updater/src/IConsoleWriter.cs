/*
 * Declares interfaces for console output with a named color, for progress display, and for
 * appending lines to files.
 */
namespace Sellezo.Updater;

public interface IConsoleWriter
{
    void WriteLine(string text, string color);

    void WriteProgress(Action<IProgressContext> action);
}

public interface IFileWriter
{
    void AppendLine(string path, string text);
}
