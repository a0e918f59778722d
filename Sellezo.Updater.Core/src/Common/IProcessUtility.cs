using System.Collections.Generic;
using System.Diagnostics;

namespace Sellezo.Updater.Common
{
	/// <summary>
	/// Abstraction over process execution and management to allow mocking in tests
	/// </summary>
	public interface IProcessUtility
	{
		/// <summary>
		/// Starts a process and waits for it to complete
		/// </summary>
		/// <param name="processInfo">Process start information</param>
		/// <returns>Process execution result containing exit code and output</returns>
		ProcessResult StartProcess(ProcessStartInfo processInfo);

		/// <summary>
		/// Starts a process with output redirection and keeps it running without waiting for it to exit
		/// </summary>
		/// <param name="processInfo">Process start information</param>
		/// <returns>Process identifier of the started process</returns>
		int StartWithoutWaiting(ProcessStartInfo processInfo);

		/// <summary>
		/// Kills a list of processes by their IDs
		/// </summary>
		/// <param name="processIdList">Process IDs to kill</param>
		void KillProcessList(IEnumerable<int> processIdList);

		/// <summary>
		/// Kills a list of processes using Process objects
		/// </summary>
		/// <param name="processList">Processes to kill</param>
		void KillProcessList(IEnumerable<Process> processList);
	}
}
