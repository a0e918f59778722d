/*
 * Copies the extended update log files from a log directory into a destination folder, printing
 * each file name.
 */
namespace Sellezo.Updater.Common;

using Configuration;

public class ExtendedLogCollector : ILogCollector {
    public string LogDirectory { get; set; } = UpdaterConfig.BaseDirectory;

    public void CollectLogs(string destinationPath) {
        ExtendedConsole.WriteLineInfo("Extended logs:");
        ExtendedFile.EnsureDirectoryExists(destinationPath);

        // Only files directly in LogDirectory matching the pattern are found; with no match, just
        // the header and a blank line are printed.
        var logFiles = Directory.GetFiles(LogDirectory, "UpdateExtendedLog*.txt");

        foreach (var logFile in logFiles) {
            var fileName = Path.GetFileName(logFile);
            var destFile = Path.Combine(destinationPath, fileName);

            ExtendedConsole.WriteLineDebug("\t" + fileName);
            // Overwrites a file of the same name already in the destination.
            File.Copy(logFile, destFile, true);
        }

        System.Console.WriteLine();
    }
}
