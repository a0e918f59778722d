/*
 * Verb that shows the changelog through the orchestrator and returns its code.
 */
namespace Sellezo.Updater.Command;

using CommandLine;
using Common;

[Verb("--changelog", aliases: ["run-changelog", "changelog"], HelpText = "View changelog")]
public class ViewChangelogCommandOptions : CommandOptions { }

public class ViewChangelogCommand : Command<ViewChangelogCommandOptions> {
    private readonly IUpdateOrchestrator _orchestrator;

    public ViewChangelogCommand() : this(new UpdateOrchestrator()) { }

    public ViewChangelogCommand(IUpdateOrchestrator orchestrator) {
        _orchestrator = orchestrator;
    }

    public override int Execute(ViewChangelogCommandOptions options) {
        int code = _orchestrator.ViewChangelog();
        // Waits for a line of input unless silent mode is on.
        if (!options.SilentMode) { System.Console.ReadLine(); }
        return code;
    }
}
