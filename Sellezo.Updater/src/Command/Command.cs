/*
 * Base for commands that act on a given options object and return an exit code.
 */
namespace Sellezo.Updater.Command;

public abstract class Command<TEnvironmentOptions> {
    public abstract int Execute(TEnvironmentOptions options);
}
