/*
 * Base options for the verbs, adding a silent-mode flag.
 */
namespace Sellezo.Updater.Command;

using CommandLine;

public abstract class CommandOptions {
    [Option('s', "-s", Required = false, HelpText = "Run command in silent mode")]
    public bool SilentMode { get; init; }
}
