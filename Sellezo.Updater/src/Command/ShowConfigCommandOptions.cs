/*
 * Defines the verb that shows the site's resolved configuration and its handler. The handler has
 * the orchestrator print the configuration, marks the command finished, and unless silent mode is
 * on, prompts and waits for Enter before returning the code.
 */
using CommandLine;
using Sellezo.Updater.Common;
using static System.Console;

namespace Sellezo.Updater.Command;

[Verb("--show-config", aliases: ["show-config"], HelpText = "Show the resolved configuration of the site")]
public class ShowConfigCommandOptions : CommandOptions;

public class ShowConfigCommand : ICommand<ShowConfigCommandOptions>
{
    private readonly IUpdateOrchestrator _orchestrator;

    public ShowConfigCommand(IUpdateOrchestrator orchestrator)
    {
        _orchestrator = orchestrator;
    }

    public int Execute(ShowConfigCommandOptions options)
    {
        var code = _orchestrator.ShowConfig();

        // Set before the prompt, so Ctrl+C while waiting there keeps Environment.ExitCode.
        UpdateTerminationInterceptor.CommandFinished = true;

        if (!options.SilentMode)
        {
            ExtendedConsole.WriteLineInfo("Press any key to exit.");
            ReadLine();
        }

        return code;
    }
}
