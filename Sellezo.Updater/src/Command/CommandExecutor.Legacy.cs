/*
 * Maps a parsed options object to its command and runs it. CommandOption lists the four verb
 * option types, each marked with a CommandLine Verb attribute. ExecuteCommandWithOption builds a
 * new command for the matched options type.
 */
namespace Sellezo.Updater.Command;

public class CommandExecutor {
    public Type[] CommandOption { get; } = [
        typeof(RunUpdateCommandOptions),
        typeof(RunDownloaderCommandOptions),
        typeof(ViewChangelogCommandOptions),
        typeof(RemoveRollbackMarkerCommandOptions)
    ];

    public static void ExecuteCommandWithOption(object instance) {
        // Each case is a separate sibling subclass, so the order of cases does not change the
        // match; an object of any other type falls through and nothing runs.
        switch (instance) {
            case RemoveRollbackMarkerCommandOptions removeOptions:
                new RemoveRollbackMarkerCommand().Execute(removeOptions);
                break;
            case ViewChangelogCommandOptions changelogOptions:
                new ViewChangelogCommand().Execute(changelogOptions);
                break;
            case RunDownloaderCommandOptions downloaderOptions:
                new RunDownloaderCommand().Execute(downloaderOptions);
                break;
            case RunUpdateCommandOptions updateOptions:
                new RunUpdateCommand().Execute(updateOptions);
                break;
        }
    }
}
