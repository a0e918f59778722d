/*
 * Holds one parsed netstat row as strings. Two records are equal when protocol, local address,
 * port, state and process id all match ignoring case; a null field matches only null.
 */
using System;

namespace Sellezo.Updater.Hosting;

public class NetStatInfoRecord
{
	public string Proto { get; set; }
	public string LocalAddress { get; set; }
	public string LocalPort { get; set; }
	public string State { get; set; }
	public string ProcessId { get; set; }

	bool AreAddressesEqual(NetStatInfoRecord record)
	{
		return String.Equals(Proto, record.Proto, StringComparison.InvariantCultureIgnoreCase)
			&& String.Equals(LocalAddress, record.LocalAddress, StringComparison.InvariantCultureIgnoreCase)
			&& String.Equals(LocalPort, record.LocalPort, StringComparison.InvariantCultureIgnoreCase);
	}

	bool AreStatesEqual(NetStatInfoRecord record)
	{
		return String.Equals(State, record.State, StringComparison.InvariantCultureIgnoreCase)
			&& String.Equals(ProcessId, record.ProcessId, StringComparison.InvariantCultureIgnoreCase);
	}

	public override bool Equals(object obj)
	{
		if (obj is NetStatInfoRecord record)
		{
			return AreAddressesEqual(record) && AreStatesEqual(record);
		}
		return false;
	}

	public override int GetHashCode()
	{
		// Fields are upper-cased in the invariant culture so records that Equals treats as equal,
		// such as "tcp" and "TCP", produce the same hash.
		return HashCode.Combine(Proto?.ToUpperInvariant(), LocalAddress?.ToUpperInvariant(),
			LocalPort?.ToUpperInvariant(), State?.ToUpperInvariant(), ProcessId?.ToUpperInvariant());
	}
}
