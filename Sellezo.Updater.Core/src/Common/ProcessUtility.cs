/*
 * Starts external processes either waiting for their result or not, and kills processes by id or
 * by instance.
 */
namespace Sellezo.Updater.Common;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

public class ProcessUtility : IProcessUtility
{
	public ProcessResult StartProcess(ProcessStartInfo processInfo)
	{
		var process = new Process { StartInfo = processInfo };
		using (process)
		{
			process.Start();
			// Read redirected output before WaitForExit so a full pipe buffer does not block the process;
			// standard error is read alongside standard output, so neither pipe can fill while the other is read.
			var standardErrorTask = processInfo.RedirectStandardError ? process.StandardError.ReadToEndAsync() : null;
			string standardOutput = processInfo.RedirectStandardOutput ? process.StandardOutput.ReadToEnd().Trim() : string.Empty;
			// Streams that are not redirected are reported as empty strings.
			string standardError = standardErrorTask != null ? standardErrorTask.Result.Trim() : string.Empty;
			process.WaitForExit();
			return new ProcessResult(process.ExitCode, standardOutput, standardError);
		}
	}

	public int StartWithoutWaiting(ProcessStartInfo processInfo)
	{
		var process = new Process { StartInfo = processInfo };
		using (process)
		{
			process.Start();
			// Disposing the Process object only releases its handle; the started process keeps
			// running and can later be stopped by this id through KillProcessList.
			return process.Id;
		}
	}

	public void KillProcessList(IEnumerable<int> processIdList)
	{
		// GetProcessById throws ArgumentException for an id with no running process, and the
		// lookup happens lazily while the list is enumerated.
		IEnumerable<Process> processList = processIdList.Select(processId => Process.GetProcessById(processId));
		KillProcessList(processList);
	}

	public void KillProcessList(IEnumerable<Process> processList)
	{
		// Processes that have already exited are skipped.
		foreach (Process process in processList.Where(p => !p.HasExited))
		{
			process.Kill();
		}
	}
}
