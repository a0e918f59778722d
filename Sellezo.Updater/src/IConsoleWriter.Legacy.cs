/*
 * Writes colored text lines and runs work that reports progress.
 */
namespace Sellezo.Updater;

public interface IConsoleWriter {
    void WriteLine(string text, string color);
    void WriteProgress(Action<IProgressContext> action);
}
