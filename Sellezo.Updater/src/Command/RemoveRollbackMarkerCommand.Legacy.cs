/*
 * Verb that asks the orchestrator to remove the rollback marker and returns its code.
 */
namespace Sellezo.Updater.Command;

using CommandLine;
using Sellezo.Updater.Common;

[Verb("--remove-rollback-marker", aliases: ["rm-marker"], HelpText = "Remove rollback flag from site")]
public class RemoveRollbackMarkerCommandOptions : CommandOptions { }

public class RemoveRollbackMarkerCommand : Command<RemoveRollbackMarkerCommandOptions> {
    private readonly IUpdateOrchestrator _orchestrator;

    /// <summary>
    /// The parameterless constructor wires the concrete UpdateOrchestrator; the other lets a
    /// different IUpdateOrchestrator be passed in.
    /// </summary>
    public RemoveRollbackMarkerCommand() : this(new UpdateOrchestrator()) { }

    public RemoveRollbackMarkerCommand(IUpdateOrchestrator orchestrator) {
        _orchestrator = orchestrator;
    }

    public override int Execute(RemoveRollbackMarkerCommandOptions options) {
        int code = _orchestrator.RemoveRollbackMarker();
        // Outside silent mode, keeps the console open until a line of input is entered.
        if (!options.SilentMode) { System.Console.ReadLine(); }
        return code;
    }
}
