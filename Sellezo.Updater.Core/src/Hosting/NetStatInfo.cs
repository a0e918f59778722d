using Sellezo.Updater.Common;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;

namespace Sellezo.Updater.Hosting;

public static class NetStatInfo
{
	public static PlatformID PlatformID { get; set; } = Environment.OSVersion.Platform;
	public static IProcessUtility ProcessUtility {get;set;} = new ProcessUtility();

	/// <summary>
	/// Return arguments for netstat
	/// </summary>
	/// <returns></returns>
	/// <exception cref="PlatformNotSupportedException"></exception>
	static string GetArguments()
	{
		return PlatformID switch {
			PlatformID.Win32NT => "-ano -p TCP",
			PlatformID.Unix => "-tlpn",
			_ => throw new PlatformNotSupportedException()
		};
	}

	/// <summary>
	/// Get stdout + stderr content from ProcessResult
	/// </summary>
	/// <param name="processResult"></param>
	/// <returns></returns>
	static string GetContent(ProcessResult processResult)
	{
		return processResult.StandardOutput + processResult.StandardError;
	}

	/// <summary>
	/// Get pattern for regex
	/// </summary>
	/// <returns></returns>
	/// <exception cref="PlatformNotSupportedException"></exception>
	static string GetPattern()
	{
		return PlatformID switch {
			PlatformID.Win32NT => @"^\s+(?<Proto>\S+)\s+(?<LocalAddress>[0-9.:]+)\s+(?<ForeignAddress>[0-9.:]+)\s+(?<State>[a-zA-Z]{0,})?\s+(?<ProcessId>[0-9]+)",
			PlatformID.Unix => @"^\s*(?<Proto>\S+)\s+(?<Recv>[0-9]+)\s+(?<Send>[0-9]+)\s+(?<LocalAddress>\S+)\s+(?<ForeignAddress>\S+)\s+(?<State>[a-zA-Z]{0,})?\s+(?<ProcessId>[\S ]+)",
			_ => throw new PlatformNotSupportedException()
		};
	}

	static void CheckExitCode(int exitCode)
	{
		if (exitCode != 0)
		{
			throw new Exception($"exitCode == {exitCode}");
		}
	}

	/// <summary>
	/// Return list of net stat info records from netstat output
	/// </summary>
	/// <param name="content"> Content of netstat stdout + stderr</param>
	/// <returns></returns>
	public static IEnumerable<NetStatInfoRecord> GetRecordList(string content)
	{

		string pattern = GetPattern();
		return Regex.Matches(content, pattern, RegexOptions.Multiline).Select(match => {
			var localAddressGroups = Regex.Split(
				match.Groups["LocalAddress"].Value, @"([0-9:.]+):([0-9]+)"
			);
			return new NetStatInfoRecord {
				Proto = match.Groups["Proto"].Value,
				LocalAddress = localAddressGroups[1] == "::" ? "0.0.0.0" : localAddressGroups[1],
				LocalPort = localAddressGroups[2],
				State = match.Groups["State"].Value,
				ProcessId = match.Groups["ProcessId"].Value,
			};
		});
	}

	/// <summary>
	/// Return list of net stat info records
	/// </summary>
	/// <returns></returns>
	public static IEnumerable<NetStatInfoRecord> GetNetStatInfo()
	{
		var fileName = "netstat";
		var arguments = GetArguments();
		var processInfo = new ProcessStartInfo {
			Arguments = arguments,
			FileName = fileName,
			UseShellExecute = false,
			WindowStyle = ProcessWindowStyle.Hidden,
			RedirectStandardInput = true,
			RedirectStandardOutput = true,
			RedirectStandardError = true,
		};
		var processResult = ProcessUtility.StartProcess(processInfo);

		CheckExitCode(processResult.ExitCode);
		var content = GetContent(processResult);
		return GetRecordList(content);
	}
}
