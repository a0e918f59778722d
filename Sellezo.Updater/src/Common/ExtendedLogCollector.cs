/*
 * Copies the extended log files into a chosen folder and lists each name on the console; the core
 * gets a new instance from BuildHostLogCollector.
 */
using System.IO;
using Sellezo.Updater.Configuration;
using static System.Console;

namespace Sellezo.Updater.Common;

public class ExtendedLogCollector : ILogCollector
{
    public string LogDirectory { get; set; } = Directory.GetCurrentDirectory();
    public void CollectLogs(string destinationPath)
    {
        ExtendedConsole.WriteLineInfo("Extended logs:");

        // Creates any missing parent folders and does nothing if the folder already exists.
        Directory.CreateDirectory(destinationPath);

        // Searches only the top level of LogDirectory.
        foreach (var logFile in Directory.GetFiles(LogDirectory, "UpdateExtendedLog*.txt"))
        {
            var fileName = Path.GetFileName(logFile);

            var fullFilePath = Path.Combine(destinationPath, fileName);

            ExtendedConsole.WriteLineDebug($"\t{fileName}");
            // Overwriting means that collecting twice into the same folder replaces earlier copies
            // instead of throwing.
            File.Copy(logFile, fullFilePath, true);
        }

        WriteLine();
    }
}
