/*
 * Appends each line plus the platform newline to a file through File.AppendAllText, which creates
 * the file when it is absent.
 */
using System;
using System.IO;

namespace Sellezo.Updater;

/// <summary>
/// Default text file writer that uses <see cref="File"/>
/// </summary>
public class SystemFileWriter : IFileWriter
{
    /// <summary>
    /// Appends text to a file
    /// </summary>
    public void AppendLine(string path, string text)
    {
        File.AppendAllText(path, $"{text}{Environment.NewLine}");
    }
}
