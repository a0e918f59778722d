/*
 * Sends a parsed verb-options object to the command that handles it, creating a new command with
 * the core each time. CommandOptionTypes lists the same five option types that ExecuteCommandWithOption
 * checks, and the runtime type of the parsed object picks the command.
 */
namespace Sellezo.Updater.Command;

public class CommandExecutor
{
    private readonly IUpdaterCore _core;

    public Type[] CommandOptionTypes { get; } =
    [
        typeof(RunUpdateCommandOptions),
        typeof(RunDownloaderCommandOptions),
        typeof(ShowConfigCommandOptions),
        typeof(ViewChangelogCommandOptions),
        typeof(RemoveRollbackMarkerCommandOptions)
    ];

    public CommandExecutor(IUpdaterCore core)
    {
        ArgumentNullException.ThrowIfNull(core, nameof(core));
        _core = core;
    }

    /// <summary>
    /// An object of any other type matches no case and nothing runs; the int each Execute returns
    /// is not returned from this method.
    /// </summary>
    public void ExecuteCommandWithOption(object instance)
    {
        switch (instance)
        {
            case RemoveRollbackMarkerCommandOptions remove:
                new RemoveRollbackMarkerCommand(_core).Execute(remove);
                break;
            case ViewChangelogCommandOptions cl:
                new ViewChangelogCommand(_core).Execute(cl);
                break;
            case RunDownloaderCommandOptions dl:
                new RunDownloaderCommand(_core).Execute(dl);
                break;
            case ShowConfigCommandOptions sc:
                new ShowConfigCommand(_core).Execute(sc);
                break;
            case RunUpdateCommandOptions ru:
                new RunUpdateCommand(_core).Execute(ru);
                break;
        }
    }
}
