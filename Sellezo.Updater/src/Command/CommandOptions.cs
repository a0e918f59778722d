/*
 * Base verb options with the silent-mode flag, and the command interface, whose Execute returns an
 * exit code.
 */
using CommandLine;

namespace Sellezo.Updater.Command;

public abstract class CommandOptions
{
    [Option('s', Required = false, HelpText = "Run command in silent mode")]
    public bool SilentMode { get; init; }
}

public interface ICommand<in TEnvironmentOptions>
{
    int Execute(TEnvironmentOptions options);
}
