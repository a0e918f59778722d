/*
 * Signals a bad connection string, appending any detail after a colon to a fixed prompt.
 */
namespace Sellezo.Updater.Exceptions
{
	using System;

	public class ConnectionStringException : Exception
	{
		private const string baseMessage = "Check connection string";

		public ConnectionStringException() : base(baseMessage) { }

		public ConnectionStringException(string message) : base(baseMessage + ": " + message) { }
	}
}
