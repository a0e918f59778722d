/*
 * Defines the download verb and its handler. The handler runs the orchestrator's downloader and
 * marks the command finished. Unless silent mode is on, it prints a closing message and waits for
 * Enter, then returns the downloader's code.
 */
using CommandLine;
using Sellezo.Updater.Common;
using static System.Console;

namespace Sellezo.Updater.Command;

[Verb("--download", aliases: ["run-download", "download"], HelpText = "Run downloader")]
public class RunDownloaderCommandOptions : CommandOptions;

public class RunDownloaderCommand : ICommand<RunDownloaderCommandOptions>
{
    private readonly IUpdateOrchestrator _orchestrator;

    public RunDownloaderCommand(IUpdateOrchestrator orchestrator)
    {
        _orchestrator = orchestrator;
    }

    public int Execute(RunDownloaderCommandOptions options)
    {
        var code = _orchestrator.RunDownloader();

        UpdateTerminationInterceptor.CommandFinished = true;

        if (!options.SilentMode)
        {
            // The "Downloading finished" text appears only when the code equals SuccessExitCode;
            // any other code gets only the exit prompt.
            ExtendedConsole.WriteLineInfo(
                code == ExecutionResult.SuccessExitCode
                    ? "Downloading finished. Press any key to exit."
                    : "Press any key to exit.");

            ReadLine();
        }

        return code;
    }
}
