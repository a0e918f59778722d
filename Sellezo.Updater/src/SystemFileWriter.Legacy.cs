namespace Sellezo.Updater;

/// <summary>
/// IFileWriter &#x2014; System.IO.File.
/// </summary>
public class SystemFileWriter : IFileWriter
{
    public void AppendLine(string path, string text)
        => File.AppendAllText(path, text + Environment.NewLine);
}
