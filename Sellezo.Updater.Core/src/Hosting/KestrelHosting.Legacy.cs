/*
 * Starts and stops the site's web host process; both do nothing unless the ManageHosting delegate
 * returns true. Start launches "dotnet" with the host dll in the site's web root. Stop reads
 * netstat records, keeps those whose local port is one of the site's comma-separated Kestrel
 * ports, and kills the owning processes. The static delegate, process utility and platform
 * properties are shared by every instance and can be replaced. Any failure inside Start or Stop is
 * rethrown as a plain Exception holding only the original message.
 */
using Sellezo.Updater.Common;

using System;
using System.Linq;
using System.Collections.Generic;
using System.Diagnostics;

using ISiteInfo = Sellezo.Updater.ISiteInfo;

namespace Sellezo.Updater.Hosting;

public class KestrelHosting : BaseHosting
{
	public static Func<bool> ManageHosting { get; set; } = () => false;
	public static Func<IEnumerable<NetStatInfoRecord>> GetNetStatInfo { get; set; } = NetStatInfo.GetNetStatInfo;
	public static IProcessUtility ProcessUtility { get; set; } = new ProcessUtility();
	public static PlatformID PlatformID { get; set; } = Environment.OSVersion.Platform;

	string SiteName => _siteInfo.SiteName;
	string WebRootDirectory => _siteInfo.WebRootDirectory;
	string KestrelPorts => _siteInfo.KestrelPorts;

	public KestrelHosting(ISiteInfo siteInfo) : base(siteInfo)
	{
	}

	static string GetCmdName()
	{
		// Only Windows NT and Unix are handled; any other platform throws before a command name is
		// returned.
		if (PlatformID != PlatformID.Win32NT && PlatformID != PlatformID.Unix)
		{
			throw new PlatformNotSupportedException();
		}
		return "dotnet";
	}

	static string GetArguments()
	{
		if (PlatformID != PlatformID.Win32NT && PlatformID != PlatformID.Unix)
		{
			throw new PlatformNotSupportedException();
		}
		return "Norlelia.WebHost.dll";
	}

	IEnumerable<int> GetProcessListFromKestrelPorts(IEnumerable<NetStatInfoRecord> netStatInfo)
	{
		// Entries are split on commas without trimming, so "5000, 5001" looks for " 5001".
		// Distinct drops a process id found on several ports, so each is killed once.
		return KestrelPorts.Split(',').SelectMany(port =>
			GetProcessListFromKestrelPort(netStatInfo, port)
		).Distinct();
	}

	static IEnumerable<int> GetProcessListFromKestrelPort(IEnumerable<NetStatInfoRecord> netStatInfo, string port)
	{
		// Text before the first '/' is parsed as the id, e.g. "1234/dotnet" gives 1234;
		// non-numeric text makes Convert.ToInt32 throw when the sequence is enumerated.
		return netStatInfo.Where(nsi => nsi.LocalPort.Equals(port)).Select(
			nsi => Convert.ToInt32(nsi.ProcessId.Split("/")[0])
		);
	}

	static void KillProcessList(IEnumerable<int> processIdList)
	{

		if (!processIdList.Any())
		{
			Logger.WriteLineDebug($"\tProcesses on these ports not found");
			return;
		}
		Logger.WriteLineDebug($"\tKilling processes '{String.Join(",",processIdList)}'");
		ProcessUtility.KillProcessList(processIdList);
		Logger.WriteLineInfo($"\tKilling processes successful");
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
			var fileName = GetCmdName();
			var arguments = GetArguments();
			var pro = new ProcessStartInfo {
				Arguments = arguments,
				FileName = fileName,
				WorkingDirectory = WebRootDirectory
			};
			ProcessUtility.StartProcess(pro);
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
			// The port query is lazy, so parsing errors surface inside KillProcessList and are
			// still caught by this try block.
			var netStatInfo = GetNetStatInfo();
			Logger.WriteLineDebug($"\tKestrel ports: '{KestrelPorts}'");
			KillProcessList(
				GetProcessListFromKestrelPorts(netStatInfo)
			);
			Logger.WriteLineInfo($"Stopping web site '{SiteName}': successful");
		}
		catch (Exception ex)
		{
			throw new Exception($"Can't stop web site '{SiteName}'. Exception: {ex.Message}");
		}
	}
}
