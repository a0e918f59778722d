/*
 * Main splits the arguments: those containing '=' are configuration overrides for ConsoleConfig
 * and UpdaterConfig, and the rest are commands. After setting up the console, termination handling
 * and the updater core, it runs either classic mode, which performs one update, or CLI mode, which
 * parses verbs with CommandLineParser and executes the parsed options. Any exception sets the
 * failure exit code, prints the innermost-first message and waits for Enter unless "-s" was given.
 * The core is disposed in every case.
 */
using CommandLine;
using CommandLine.Text;
using Sellezo.Updater.Command;
using Sellezo.Updater.Common;
using Sellezo.Updater.Configuration;
using Sellezo.Updater.StageHandlers;
using System;
using System.IO;
using System.Linq;
using System.Threading;


namespace Sellezo.Updater;

/// <summary>
/// The class Program uses <seealso cref="ExtendedConsole"/> and <seealso cref="UpdaterConfig"/> to configure and perform updates of Sellezo applications
/// </summary>
/// <example>
/// Note console template can be found in the file
/// <para>*consoleConfig.json</para>
/// Sample Template
/// <code>
/// {
///   "LogTimeFormat": "HH:mm:ss:ffff",
///   "LogMessageFormat": "{time} {text}",
///   "Color": {
///     "Debug": "white",
///     "Info": "green",
///     "Warn": "yellow",
///     "Error": "red"
///   },
///   "TableStyle": {
///     "Header": "bold yellow",
///     "Key": "white",
///     "Value": "aqua"
///   }
/// }
///</code>
/// </example>
public static class Program
{
    /// <summary>
    /// These parse results are help or version requests, not real errors, so they leave the exit
    /// code at 0.
    /// </summary>
    private static readonly ErrorType[] InfoRequestErrors =
    {
        ErrorType.HelpRequestedError,
        ErrorType.HelpVerbRequestedError,
        ErrorType.VersionRequestedError
    };

    private static IUpdaterCore? _core;

    /// <summary>
    /// Each access builds a new executor around _core, so the two uses in ExecuteCommand get
    /// separate instances. Main must set _core first.
    /// </summary>
    private static CommandExecutor CommandExecutor => new(_core!);

    /// <summary>
    /// Run legacy application update.
    /// </summary>
    private static void RunInClassicMode(string[] args)
    {
        // Silent mode is on only when an argument is exactly "-s".
        CommandExecutor.ExecuteCommandWithOption(new RunUpdateCommandOptions
        {
            SilentMode = args.Contains("-s")
        });
    }

    /// <summary>
    /// Run tool as CLI.
    /// </summary>
    private static void RunInCliMode(string[] args)
    {
        ExecuteCommand(UpdaterConfig.CreateConsoleParser(), args);
    }

    /// <summary>
    /// Execute main logic.
    /// </summary>
    private static void ExecuteCommand(Parser parser, string[] commandArgs)
    {
        var result = parser.ParseArguments(commandArgs, CommandExecutor.CommandOptionTypes);

        switch (result)
        {
            case Parsed<object> parsed:
                CommandExecutor.ExecuteCommandWithOption(parsed.Value);
                break;
            case NotParsed<object> notParsed:
                // The help is printed without the parser's heading and copyright; a version
                // request keeps its heading, which is the version line.
                var help = HelpText.AutoBuild(notParsed);
                help.Copyright = string.Empty;
                if (!notParsed.Errors.IsVersion()) help.Heading = string.Empty;
                Console.WriteLine(help);
                // For example, "--help" alone yields only HelpRequestedError and keeps exit code
                // 0, while an unknown verb sets it to 1.
                if (notParsed.Errors.Any(error => !InfoRequestErrors.Contains(error.Tag)))
                {
                    Environment.ExitCode = ExecutionResult.FailureExitCode;
                }
                break;
        }
    }
    
    /// <summary>
    /// Checks if the argument is a configuration override (contains '=').
    /// </summary>
    private static bool IsConfigOverride(string arg) => arg.Contains('=');

    /// <summary>
    /// Enter.
    /// </summary>
    public static void Main(string[] args)
    {
        // Config overrides (key=value) are passed to ConsoleConfig
        var configOverrides = args.Where(IsConfigOverride).ToArray();
        
        // CLI commands are passed to the updater
        var commandArgs = args.Where(arg => !IsConfigOverride(arg)).ToArray();

        // The console is configured first, so all later output uses the configured format and
        // colors.
        ExtendedConsole.Configure(ConsoleConfig.Load(configOverrides));
        UpdateTerminationInterceptor.Initialize(new CancellationTokenSource());
        UpdaterConfig.SetArgs(configOverrides);

        _core = UpdaterCoreFactory.Create(UpdaterCoreOptionsBuilder.Build());

        // For example, no arguments, ["-s"], or ["-s", "Color:Info=blue"] select classic mode,
        // because override arguments are not counted as commands. ["run"] selects CLI mode unless
        // the feature flag is on.
        bool classicMode = commandArgs.Length == 0
            || (commandArgs.Length == 1 && args.Contains("-s"))
            || UpdaterConfig.GetFeature(nameof(UpdaterFeature.RunUpdaterInClassicMode));
        try
        {
            if (classicMode)
            {
                RunInClassicMode(args);
            }
            else
            {
                RunInCliMode(commandArgs);
            }
        }
        catch (Exception exception)
        {
            Environment.ExitCode = ExecutionResult.FailureExitCode;
            // The inner exception's message is preferred when there is one, so a wrapping
            // exception shows its underlying cause.
            ExtendedConsole.WriteLineError(exception.InnerException?.Message ?? exception.Message);
            if (!args.Contains("-s"))
            {
                // Outside silent mode, this waits for Enter so the error stays visible.
                Console.ReadLine();
            }
        }
        finally
        {
            // This runs after either mode, whether it succeeded or threw.
            _core?.Dispose();
        }
    }
}
