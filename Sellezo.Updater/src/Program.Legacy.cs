/*
 * Separates key=value configuration overrides from the other arguments, loads console and updater
 * configuration from those overrides, and creates the shared updater core before picking a run
 * mode. Classic mode runs the update command directly, while CLI mode passes the remaining
 * arguments to the command-line parser and runs the chosen verb. Any escaping exception sets exit
 * code 1, and the core is disposed at the end.
 */
using CommandLine;
using Sellezo.Updater.Command;
using Sellezo.Updater.Common;
using Sellezo.Updater.Configuration;

namespace Sellezo.Updater
{
	public static class Program
	{
		/// <summary>
		/// Command error types that allow displaying of the updater help.
		/// </summary>
		private static readonly ErrorType[] InfoRequestErrors =
		{
			ErrorType.HelpRequestedError,
			ErrorType.HelpVerbRequestedError,
			ErrorType.VersionRequestedError,
			ErrorType.NoVerbSelectedError
		};

		private static IUpdaterCore _core;

		/// <summary>
		/// Each access creates a new executor, so parsing and execution below use separate
		/// instances.
		/// </summary>
		private static CommandExecutor CommandExecutor => new();

		private static void RunInClassicMode(string[] args) => CommandExecutor.ExecuteCommandWithOption
		(
			new RunUpdateCommandOptions
			{
				SilentMode = args.Contains("-s")
			}
		);

		private static void RunInCliMode(string[] args)
		{
			UpdaterConfig.SetConsoleParser();
			ExecuteCommand(args);
		}

		private static void ExecuteCommand(string[] commandArgs) => Parser
			.Default.ParseArguments(commandArgs, CommandExecutor.CommandOption)
			.MapResult
			(
				(object parsedOption) =>
				{
					CommandExecutor.ExecuteCommandWithOption(parsedOption);
					return true;
				},
				(errors) =>
				{
					// Help or version requests alone, such as --help, leave the exit code at 0;
					// any other parse error sets it to 1.
					if (errors.Any(error => !InfoRequestErrors.Contains(error.Tag)))
					{
						Environment.ExitCode = 1;
					}
					return false;
				}
			);

		private static bool IsConfigOverride(string arg) => arg.Contains('=');

		public static void Main(string[] args)
		{
			// Split args: config overrides (key=value) before CommandLine parsing,
			// since CommandLine treats them as positional values unrelated to any verb.
			string[] overrideArgs = args.Where(IsConfigOverride).ToArray();
			string[] commandArgs = args.Where(arg => !IsConfigOverride(arg)).ToArray();

			ExtendedConsole.Configure(ConsoleConfig.Load(overrideArgs));

			UpdateTerminationInterceptor.Initialize(new CancellationTokenSource());

			UpdaterConfig.SetArgs(overrideArgs);

			_core = UpdaterCoreFactory.Create(UpdaterCoreOptionsBuilder.Build());

			// For the arguments "-s" and "a=b", commandArgs holds only "-s", so the updater runs
			// in classic silent mode.
			bool isClassicMode = commandArgs.Length == 0
				|| (commandArgs.Length == 1 && args.Contains("-s"))
				|| UpdaterConfig.GetFeature("RunUpdaterInClassicMode");

			try
			{
				if (isClassicMode)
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
				Environment.ExitCode = 1;
				ExtendedConsole.WriteLineError(exception.InnerException?.Message ?? exception.Message);
				// Keeps the console open so the error can be read, except in silent mode.
				if (!args.Contains("-s")) Console.ReadLine();
			}
			finally
			{
				_core.Dispose();
			}
		}
	}
}
