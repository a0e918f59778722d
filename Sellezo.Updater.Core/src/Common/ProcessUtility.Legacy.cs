/*
 * Runs external processes to completion and captures their output, and kills processes given by id
 * or instance, behind IProcessUtility.
 */
namespace Sellezo.Updater.Common
{
	using System;
	using System.Collections.Generic;
	using System.Diagnostics;
	using System.Linq;

	/// <summary>
	/// Default implementation of process utility operations using System.Diagnostics.Process APIs.
	/// </summary>
	public class ProcessUtility : IProcessUtility
	{
		/// <inheritdoc />
		public ProcessResult StartProcess(ProcessStartInfo processInfo)
		{
			using var process = new Process { StartInfo = processInfo };
			process.Start();

			// Each redirected stream is read fully before WaitForExit, stdout first. A stream that
			// was not redirected yields an empty string.
			var standardOutput = processInfo.RedirectStandardOutput
				? process.StandardOutput.ReadToEnd().Trim()
				: string.Empty;

			var standardError = processInfo.RedirectStandardError
				? process.StandardError.ReadToEnd().Trim()
				: string.Empty;

			process.WaitForExit();

			return new ProcessResult(process.ExitCode, standardOutput, standardError);
		}


		/// <inheritdoc />
		public void KillProcessList(IEnumerable<int> processIdList)
		{
			IEnumerable<Process> processList = processIdList.Select(processId => Process.GetProcessById(processId));
			KillProcessList(processList);
		}

		/// <inheritdoc />
		public void KillProcessList(IEnumerable<Process> processList)
		{
			// Ids from the other overload are resolved lazily here, during enumeration, and
			// processes that have already exited are skipped.
			foreach (var process in processList.Where(p => !p.HasExited))
			{
				process.Kill();
			}
		}
	}
}
