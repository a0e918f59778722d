/*
 * Holds one listening-socket entry as text fields. Two entries are equal when all five fields
 * match, ignoring case.
 */
using System;

namespace Sellezo.Updater.Hosting
{
	public class ListeningPort
	{
		public string Proto { get; set; } = null!;
		public string LocalAddress { get; set; } = null!;
		/// <summary>
		/// Compared as exact text against each configured Kestrel port.
		/// </summary>
		public string LocalPort { get; set; } = null!;
		public string State { get; set; } = null!;
		/// <summary>
		/// Holds the process ID, which may be followed by '/' and more text. KestrelHosting parses
		/// only the part before the slash.
		/// </summary>
		public string ProcessId { get; set; } = null!;

		private bool AreAddressesEqual(ListeningPort record)
		{
			return
				string.Equals(Proto, record.Proto, StringComparison.InvariantCultureIgnoreCase) &&
				string.Equals(LocalAddress, record.LocalAddress, StringComparison.InvariantCultureIgnoreCase) &&
				string.Equals(LocalPort, record.LocalPort, StringComparison.InvariantCultureIgnoreCase);
		}

		private bool AreStatesEqual(ListeningPort record)
		{
			return
				string.Equals(State, record.State, StringComparison.InvariantCultureIgnoreCase) &&
				string.Equals(ProcessId, record.ProcessId, StringComparison.InvariantCultureIgnoreCase);
		}

		public override bool Equals(object? obj)
		{
			return (obj is ListeningPort record)
				&& AreAddressesEqual(record)
				&& AreStatesEqual(record);
		}

		public override int GetHashCode()
		{
			// Upper-cased, so entries that Equals takes as equal hash alike.
			return HashCode.Combine(Proto?.ToUpperInvariant(), LocalAddress?.ToUpperInvariant(),
				LocalPort?.ToUpperInvariant(), State?.ToUpperInvariant(), ProcessId?.ToUpperInvariant());
		}
	}
}
