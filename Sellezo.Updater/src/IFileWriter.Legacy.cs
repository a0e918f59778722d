/*
 * Appends a line of text to a file at a path.
 */
namespace Sellezo.Updater;

public interface IFileWriter {
    void AppendLine(string path, string text);
}
