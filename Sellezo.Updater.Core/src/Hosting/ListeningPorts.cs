/*
 * Lists listening TCP ports and the processes that own them by running an operating system tool
 * and parsing its text output. GetCommands picks an ordered list of candidate commands for the
 * current PlatformID, and RunFirstAvailableCommand tries them in turn. It skips those that can't
 * be started and stops at the first one that exits with a non-zero code. GetAll then hands the
 * combined standard output and error to the parser bound to the command that ran. PlatformID and
 * ProcessUtility are settable static state shared by every call, and ParseNetStatOutput also reads
 * PlatformID to choose its row pattern.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Sellezo.Updater.Common;

namespace Sellezo.Updater.Hosting;

public static partial class ListeningPorts
{
	/// <summary>
	/// Used when an ss row has no pid= entry, so the row still yields one port instead of none.
	/// </summary>
	private const string UnknownProcessId = "-";

	private static readonly ListeningPortsCommand[] WindowsCommands =
	[
		new ListeningPortsCommand("netstat", "-ano -p TCP", "Windows", ParseNetStatOutput)
	];

	/// <summary>
	/// Order matters: netstat is tried only when ss can't be started.
	/// </summary>
	private static readonly ListeningPortsCommand[] UnixCommands =
	[
		new ListeningPortsCommand("ss", "-tlpn", "iproute2", ParseSsOutput),
		new ListeningPortsCommand("netstat", "-tlpn", "net-tools", ParseNetStatOutput)
	];

	/// <summary>
	/// Both command selection and the netstat pattern read this, so any value other than Win32NT or
	/// Unix makes them throw PlatformNotSupportedException.
	/// </summary>
	public static PlatformID PlatformID { get; set; } = Environment.OSVersion.Platform;

	public static IProcessUtility ProcessUtility { get; set; } = new ProcessUtility();

	/// <summary>
	/// ss: https://manpages.ubuntu.com/manpages/noble/en/man8/ss.8.html
	/// </summary>
	[GeneratedRegex(
		@"^[ \t]*(?<State>[A-Z][A-Z-]*)[ \t]+[0-9]+[ \t]+[0-9]+[ \t]+(?<LocalAddress>\S+):(?<LocalPort>[0-9]+)[ \t]+\S+(?<Process>.*)$",
		RegexOptions.CultureInvariant | RegexOptions.Multiline, 1000)]
	private static partial Regex SsRowRegex();

	/// <summary>
	/// Finds every pid=N in the process column; one socket can list several processes, and each
	/// match becomes its own port entry.
	/// </summary>
	[GeneratedRegex(@"pid=(?<ProcessId>[0-9]+)", RegexOptions.CultureInvariant, 1000)]
	private static partial Regex SsProcessIdRegex();

	[GeneratedRegex(@"([0-9:.]+):([0-9]+)", RegexOptions.CultureInvariant, 1000)]
	private static partial Regex NetStatLocalAddressRegex();

	private static ListeningPortsCommand[] GetCommands() => PlatformID switch
	{
		PlatformID.Win32NT => WindowsCommands,
		PlatformID.Unix => UnixCommands,
		_ => throw new PlatformNotSupportedException()
	};

	/// <summary>
	/// Standard error is appended to the output, so the parser sees both streams; lines that don't
	/// fit the row pattern are simply not matched.
	/// </summary>
	private static string GetContent(ProcessResult processResult) =>
		processResult.StandardOutput + processResult.StandardError;

	/// <summary>
	/// Both patterns require leading whitespace and make State optional so rows without a state
	/// word still match; the Unix ProcessId group takes the rest of the line, spaces included.
	/// </summary>
	private static string GetPattern() => PlatformID switch
	{
		PlatformID.Win32NT =>
			@"^\s+(?<Proto>\S+)\s+(?<LocalAddress>[0-9.:]+)\s+(?<ForeignAddress>[0-9.:]+)\s+(?<State>[a-zA-Z]{0,})?\s+(?<ProcessId>[0-9]+)",
		PlatformID.Unix =>
			@"^\s*(?<Proto>\S+)\s+(?<Recv>[0-9]+)\s+(?<Send>[0-9]+)\s+(?<LocalAddress>\S+)\s+(?<ForeignAddress>\S+)\s+(?<State>[a-zA-Z]{0,})?\s+(?<ProcessId>[\S ]+)",
		_ => throw new PlatformNotSupportedException()
	};

	/// <summary>
	/// Produces text such as "'netstat -ano -p TCP' exited with code 1: &lt;stderr&gt;", with
	/// trailing periods removed from the error text.
	/// </summary>
	private static string GetExitCodeError(ListeningPortsCommand command, ProcessResult processResult)
	{
		string errorDetails = string.IsNullOrWhiteSpace(processResult.StandardError)
			? string.Empty
			: $": {processResult.StandardError.TrimEnd('.')}";

		return $"'{command.FileName} {command.Arguments}' exited with code {processResult.ExitCode}{errorDetails}";
	}

	/// <summary>
	/// With no start failures the exit-code message passes through unchanged; otherwise start
	/// failures come first and the exit-code message last, joined by "; ", and on Unix an install
	/// hint is added.
	/// </summary>
	private static string? GetFailureMessage(List<string> startErrors, string? exitCodeError)
	{
		if (startErrors.Count == 0)
		{
			return exitCodeError;
		}

		IEnumerable<string> messages = exitCodeError is null ? startErrors : startErrors.Append(exitCodeError);
		string message = $"Can't list the listening ports: {string.Join("; ", messages)}";

		return PlatformID == PlatformID.Unix
			? $"{message}. Install the iproute2 package ('iproute' on RHEL-based distributions)"
			: message;
	}

	/// <summary>
	/// One ss row becomes one port per distinct pid, because Distinct removes repeats of the same
	/// pid; a row with no pid gives a single "-" entry. Proto is fixed to "tcp" because the ss
	/// arguments request TCP sockets only.
	/// </summary>
	private static IEnumerable<ListeningPort> ParseSsRow(Match row) =>
		SsProcessIdRegex().Matches(row.Groups["Process"].Value)
			.Select(match => match.Groups["ProcessId"].Value)
			.Distinct()
			.DefaultIfEmpty(UnknownProcessId)
			.Select(processId => new ListeningPort
			{
				Proto = "tcp",
				LocalAddress = row.Groups["LocalAddress"].Value,
				LocalPort = row.Groups["LocalPort"].Value,
				State = row.Groups["State"].Value,
				ProcessId = processId
			});

	/// <summary>
	/// Output and error are redirected so they can come back in the ProcessResult that the parsers
	/// read.
	/// </summary>
	private static ProcessResult StartCommand(ListeningPortsCommand command)
	{
		var psi = new System.Diagnostics.ProcessStartInfo
		{
			Arguments = command.Arguments,
			FileName = command.FileName,
			UseShellExecute = false,
			WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden,
			RedirectStandardInput = true,
			RedirectStandardOutput = true,
			RedirectStandardError = true
		};

		return ProcessUtility.StartProcess(psi);
	}

	/// <summary>
	/// A Win32Exception while starting a command, such as a missing executable, is recorded and the
	/// next command is tried. A command that starts but exits non-zero ends the search at once, and
	/// its error includes earlier start failures. Example on Linux without ss: ss fails to start,
	/// then netstat runs and is returned.
	/// </summary>
	private static (ListeningPortsCommand Command, ProcessResult ProcessResult) RunFirstAvailableCommand()
	{
		var startErrors = new List<string>();

		foreach (ListeningPortsCommand command in GetCommands())
		{
			ProcessResult processResult;

			try
			{
				processResult = StartCommand(command);
			}
			catch (Win32Exception ex)
			{
				// The operating system text for the native error code gives the reason the
				// executable could not be started.
				startErrors.Add($"'{command.FileName}' ({command.Package}): {Marshal.GetPInvokeErrorMessage(ex.NativeErrorCode)}");
				continue;
			}

			if (processResult.ExitCode != 0)
			{
				throw new InvalidOperationException(GetFailureMessage(startErrors, GetExitCodeError(command, processResult)));
			}

			return (command, processResult);
		}

		throw new InvalidOperationException(GetFailureMessage(startErrors, null));
	}

	public static IEnumerable<ListeningPort> ParseNetStatOutput(string content)
	{
		string pattern = GetPattern();

		return Regex.Matches(content, pattern, RegexOptions.Multiline)
			.Select(match =>
			{
				string[] addressParts = NetStatLocalAddressRegex().Split(match.Groups["LocalAddress"].Value);

				return new ListeningPort
				{
					Proto = match.Groups["Proto"].Value,
					LocalAddress = addressParts[1].Replace("::", "0.0.0.0"),
					LocalPort = addressParts[2],
					State = match.Groups["State"].Value,
					ProcessId = match.Groups["ProcessId"].Value
				};
			});
	}

	/// <summary>
	/// Each matched row may expand into several ports, one per process.
	/// </summary>
	public static IEnumerable<ListeningPort> ParseSsOutput(string content) =>
		SsRowRegex().Matches(content).SelectMany(ParseSsRow);

	/// <summary>
	/// Runs the chosen command in full only to report its name; it throws the same errors as GetAll
	/// when no command works.
	/// </summary>
	public static string GetAvailableTool() => RunFirstAvailableCommand().Command.FileName;

	public static IEnumerable<ListeningPort> GetAll()
	{
		(ListeningPortsCommand command, ProcessResult processResult) = RunFirstAvailableCommand();
		string content = GetContent(processResult);

		// The process has already run; enumerating the result again re-parses the same text
		// without starting the tool again.
		return command.ParseOutput(content);
	}
}
