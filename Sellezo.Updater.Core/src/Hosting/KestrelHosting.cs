/*
 * Starts a self-hosted site by launching the site host assembly with dotnet from the web root.
 * Stops it by killing every process that listens on one of the site's configured ports. Both
 * actions only log unless ManageHosting returns true, and by default it returns false. The static
 * hooks for port listing, process control, platform and search directories are settable and are
 * read on every Start and Stop. Any failure is rethrown as an Exception that names the site and
 * carries the original message.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using Sellezo.Updater.Common;

namespace Sellezo.Updater.Hosting
{
	public class KestrelHosting : BaseHosting
	{
		private const string SiteHostFileName = "Norlelia.WebHost.dll";
		private const string UnixDetachScript = "exec \"$@\" </dev/null >/dev/null 2>&1";

		[ExcludeFromCodeCoverage]
		public static Func<bool> ManageHosting { get; set; } = () => false;

		[ExcludeFromCodeCoverage]
		public static Func<IEnumerable<ListeningPort>> GetListeningPorts { get; set; } =
			ListeningPorts.GetAll;

		[ExcludeFromCodeCoverage]
		public static IProcessUtility ProcessUtility { get; set; } = new ProcessUtility();

		[ExcludeFromCodeCoverage]
		public static PlatformID PlatformID { get; set; } = Environment.OSVersion.Platform;

		/// <summary>
		/// Lists the directory of the running executable first, then each PATH entry in order.
		/// FindExecutable skips empty entries.
		/// </summary>
		[ExcludeFromCodeCoverage]
		public static Func<IEnumerable<string>> GetSearchDirectories { get; set; } = () =>
			new[] { Path.GetDirectoryName(Environment.ProcessPath) }
				.Concat((Environment.GetEnvironmentVariable("PATH") ?? string.Empty)
					.Split(Path.PathSeparator));

		private string SiteName => _siteInfo.SiteName;

		private string WebRootDirectory => _siteInfo.WebRootDirectory;

		private string KestrelPorts => _siteInfo.KestrelPorts;

		public KestrelHosting(ISiteInfo siteInfo) : base(siteInfo)
		{
		}

		/// <summary>
		/// On Unix, the shell runs setsid with dotnet so the host gets its own session, and both
		/// tools are resolved to full paths first. On Windows, dotnet is left for the shell to
		/// locate. Other platforms throw PlatformNotSupportedException.
		/// </summary>
		private ProcessStartInfo GetStartInfo()
		{
			if (PlatformID == PlatformID.Unix)
				return CreateUnixDetachedStartInfo(
					WebRootDirectory,
					FindTool("setsid"), FindTool("dotnet"), SiteHostFileName);

			if (PlatformID == PlatformID.Win32NT)
				return CreateWindowsDetachedStartInfo(WebRootDirectory, "dotnet", SiteHostFileName);

			throw new PlatformNotSupportedException();
		}

		private static string FindTool(string fileName)
		{
			return FindExecutable(fileName, GetSearchDirectories())
				?? throw new FileNotFoundException(
					$"'{fileName}' was found neither in PATH nor next to the dotnet " +
					"that runs the updater", fileName);
		}

		/// <summary>
		/// KestrelPorts is a comma-separated list such as "5000,5001". Distinct makes a process
		/// appear once even when it listens on several of these ports or on one port over two
		/// addresses.
		/// </summary>
		private IEnumerable<int> GetProcessListFromKestrelPorts(IEnumerable<ListeningPort> listeningPorts)
		{
			return KestrelPorts
				.Split(',')
				.SelectMany(port => GetProcessListFromKestrelPort(listeningPorts, port))
				.Distinct();
		}

		private static IEnumerable<int> GetProcessListFromKestrelPort(IEnumerable<ListeningPort> listeningPorts, string port)
		{
			// Ports are compared as exact strings, so each configured entry must match the
			// listener's LocalPort text.
			return listeningPorts
				.Where(listeningPort => listeningPort.LocalPort.Equals(port))
				.Select(listeningPort => GetProcessId(listeningPort.ProcessId, port));
		}

		private static int GetProcessId(string processId, string port)
		{
			// Parses the text before the first '/', so "1234/dotnet" gives 1234. Text that is not
			// a number means the process is hidden from the updater.
			if (!int.TryParse(processId.Split("/")[0], out int id))
				throw new InvalidOperationException(
					$"The process on port {port} is not visible to the updater. " +
					"Run the updater as root or as the user that runs the site");

			return id;
		}

		private static void KillProcessList(IEnumerable<int> processIdList)
		{
			// The list is lazy, so this check, the log line and the kill each re-run the port
			// filtering. A hidden process ID therefore throws at the first of them.
			if (!processIdList.Any())
			{
				Logger.WriteLineDebug("\tProcesses on these ports not found");
				return;
			}

			Logger.WriteLineDebug($"\t{"Killing processes"} '{string.Join(",", processIdList)}'");
			ProcessUtility.KillProcessList(processIdList);
			Logger.WriteLineInfo("\tKilling processes successful");
		}

		/// <summary>Resolves an executable next to the given directories, in order.</summary>
		internal static string? FindExecutable(string fileName, IEnumerable<string> directories)
		{
			return directories
				.Where(directory => !string.IsNullOrEmpty(directory))
				.Select(directory => Path.Combine(directory, fileName))
				.FirstOrDefault(File.Exists);
		}

		/// <summary>
		/// Builds a /bin/sh -c call with the detach script. "sh" fills $0, so the command elements
		/// become "$@", and exec runs them in place of the shell with all standard streams sent to
		/// /dev/null. ArgumentList passes each element as one argument without quoting.
		/// </summary>
		internal static ProcessStartInfo CreateUnixDetachedStartInfo(string workingDirectory, params string[] command)
		{
			var start = new ProcessStartInfo
			{
				FileName = "/bin/sh",
				WorkingDirectory = workingDirectory,
			};

			start.ArgumentList.Add("-c");
			start.ArgumentList.Add(UnixDetachScript);
			start.ArgumentList.Add("sh");

			foreach (string argument in command)
				start.ArgumentList.Add(argument);

			return start;
		}

		/// <summary>
		/// Shell execution lets the system locate the file and applies the hidden window style.
		/// </summary>
		internal static ProcessStartInfo CreateWindowsDetachedStartInfo(string workingDirectory, string fileName, string arguments)
		{
			return new ProcessStartInfo
			{
				FileName = fileName,
				Arguments = arguments,
				WorkingDirectory = workingDirectory,
				UseShellExecute = true,
				WindowStyle = ProcessWindowStyle.Hidden,
			};
		}

		public override void Start()
		{
			if (!ManageHosting())
			{
				Logger.WriteLineDebug($"Starting web site '{SiteName}' skipped");
				return;
			}

			try
			{
				Logger.WriteLineDebug($"Starting web site '{SiteName}'");
				int processId = ProcessUtility.StartWithoutWaiting(GetStartInfo());
				Logger.WriteLineDebug($"\tProcess ID: {processId}");
				Logger.WriteLineInfo($"Starting web site '{SiteName}': successful");
			}
			catch (Exception ex)
			{
				throw new Exception($"Can't start web site '{SiteName}'. Exception: {ex.Message}");
			}
		}

		public override void Stop()
		{
			if (!ManageHosting())
			{
				Logger.WriteLineDebug($"Stopping web site '{SiteName}' skipped");
				return;
			}

			try
			{
				Logger.WriteLineDebug($"Stopping web site '{SiteName}'");
				IEnumerable<ListeningPort> listeningPorts = GetListeningPorts();
				Logger.WriteLineDebug($"\tKestrel ports: '{KestrelPorts}'");
				KillProcessList(GetProcessListFromKestrelPorts(listeningPorts));
				Logger.WriteLineInfo($"Stopping web site '{SiteName}': successful");
			}
			catch (Exception ex)
			{
				throw new Exception($"Can't stop web site '{SiteName}'. Exception: {ex.Message}");
			}
		}
	}
}
