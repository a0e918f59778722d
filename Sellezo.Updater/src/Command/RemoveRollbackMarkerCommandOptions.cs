/*
 * Defines the verb that removes the site's rollback marker and its handler. The handler asks the
 * orchestrator to remove the marker, marks the command finished, waits for Enter unless silent
 * mode is on, and returns the orchestrator's code.
 */
using CommandLine;
using Sellezo.Updater.Common;
using static System.Console;

namespace Sellezo.Updater.Command;

[Verb("--remove-rollback-marker", aliases: ["rm-marker"], HelpText = "Remove rollback flag from site")]
public class RemoveRollbackMarkerCommandOptions : CommandOptions;

public class RemoveRollbackMarkerCommand : ICommand<RemoveRollbackMarkerCommandOptions>
{
    private readonly IUpdateOrchestrator _orchestrator;

    public RemoveRollbackMarkerCommand(IUpdateOrchestrator orchestrator)
    {
        _orchestrator = orchestrator;
    }

    public int Execute(RemoveRollbackMarkerCommandOptions options)
    {
        var code = _orchestrator.RemoveRollbackMarker();

        // Set before the prompt, so Ctrl+C while waiting there exits with Environment.ExitCode
        // rather than the failure code.
        UpdateTerminationInterceptor.CommandFinished = true;

        if (!options.SilentMode)
        {
            ReadLine();
        }

        return code;
    }
}
