/*
 * Defines the changelog verb and its handler. The handler has the orchestrator show the changelog,
 * marks the command finished, waits for Enter unless silent mode is on, and returns the
 * orchestrator's code.
 */
using CommandLine;
using Sellezo.Updater.Common;
using static System.Console;

namespace Sellezo.Updater.Command;

[Verb("--changelog", aliases: ["run-changelog", "changelog"], HelpText = "View changelog")]
public class ViewChangelogCommandOptions : CommandOptions;

public class ViewChangelogCommand : ICommand<ViewChangelogCommandOptions>
{
    private readonly IUpdateOrchestrator _orchestrator;

    public ViewChangelogCommand(IUpdateOrchestrator orchestrator)
    {
        _orchestrator = orchestrator;
    }

    public int Execute(ViewChangelogCommandOptions options)
    {
        var code = _orchestrator.ViewChangelog();

        UpdateTerminationInterceptor.CommandFinished = true;

        if (!options.SilentMode)
        {
            ReadLine();
        }

        return code;
    }
}
