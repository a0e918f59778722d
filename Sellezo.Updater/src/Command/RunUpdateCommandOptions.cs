/*
 * Defines the update verb and its handler, which flags the update as started, runs it through the
 * orchestrator, marks it finished and waits for Enter unless silent mode is on.
 */
using CommandLine;
using Sellezo.Updater.Common;
using static System.Console;

namespace Sellezo.Updater.Command;

[Verb("--update", aliases: ["run-update", "update"], HelpText = "Run update process")]
public class RunUpdateCommandOptions : CommandOptions;

public class RunUpdateCommand : ICommand<RunUpdateCommandOptions>
{
    private readonly IUpdateOrchestrator _orchestrator;

    public RunUpdateCommand(IUpdateOrchestrator orchestrator)
    {
        _orchestrator = orchestrator;
    }

    public int Execute(RunUpdateCommandOptions options)
    {
        // Set before RunUpdate so a nonzero exit during the update prints the rollback warning;
        // nothing here resets it.
        UpdateTerminationInterceptor.UpdateStarted = true;

        var code = _orchestrator.RunUpdate();

        UpdateTerminationInterceptor.CommandFinished = true;

        if (!options.SilentMode)
        {
            ReadLine();
        }

        return code;
    }
}
