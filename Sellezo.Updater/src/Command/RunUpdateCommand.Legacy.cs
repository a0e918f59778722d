/*
 * Verb that runs the update through the orchestrator and returns its code, first flagging that an
 * update is under way.
 */
namespace Sellezo.Updater.Command;

using Common;
using CommandLine;

[Verb("--update", aliases: ["run-update", "update"], HelpText = "Run update process")]
public class RunUpdateCommandOptions : CommandOptions { }

public class RunUpdateCommand : Command<RunUpdateCommandOptions> {
    private readonly IUpdateOrchestrator _orchestrator;

    public RunUpdateCommand() : this(new UpdateOrchestrator()) { }

    public RunUpdateCommand(IUpdateOrchestrator orchestrator) {
        _orchestrator = orchestrator;
    }

    public override int Execute(RunUpdateCommandOptions options) {
        // update flag, after that app termination should be modified
        UpdateTerminationInterceptor.UpdateStarted = true;

        // If the process then exits or unloads with a nonzero exit code, the interceptor writes
        // its warning; had the flag stayed false, it would stay quiet.
        int code = _orchestrator.RunUpdate();
        if (!options.SilentMode) { System.Console.ReadLine(); }
        return code;
    }
}
