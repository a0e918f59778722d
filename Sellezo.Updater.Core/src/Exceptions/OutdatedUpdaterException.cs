/*
 * Signals that the tool is older than the published version; UpdaterVersion.CheckVersion throws it
 * and rethrows it past its catch-all.
 */
namespace Sellezo.Updater.Exceptions
{
	using System;

	public class OutdatedUpdaterException : Exception
	{

		public OutdatedUpdaterException(string message) : base(message) { }
	}
}
