/*
 * Verb that runs the downloader through the orchestrator and returns the orchestrator's code.
 */
namespace Sellezo.Updater.Command;

using CommandLine;
using Sellezo.Updater.Common;

[Verb("--download", aliases: ["run-download", "download"], HelpText = "Run downloader")]
public class RunDownloaderCommandOptions : CommandOptions { }

public class RunDownloaderCommand : Command<RunDownloaderCommandOptions> {
    private readonly IUpdateOrchestrator _orchestrator;

    /// <summary>
    /// Uses the concrete UpdateOrchestrator unless another IUpdateOrchestrator is supplied.
    /// </summary>
    public RunDownloaderCommand() : this(new UpdateOrchestrator()) { }

    public RunDownloaderCommand(IUpdateOrchestrator orchestrator) {
        _orchestrator = orchestrator;
    }

    public override int Execute(RunDownloaderCommandOptions options) {
        int code = _orchestrator.RunDownloader();
        // In silent mode the command returns right after the download, with no message and no wait
        // for input.
        if (!options.SilentMode) {
            ExtendedConsole.WriteLineInfo("Downloading finished. Press any key to exit.");
            System.Console.ReadLine();
        }
        return code;
    }
}
