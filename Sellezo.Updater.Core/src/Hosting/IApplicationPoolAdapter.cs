/*
 * Exposes an IIS application pool's name, state, bitness setting and runtime version; Start and
 * Stop return the resulting ObjectState.
 */
using Microsoft.Web.Administration;

namespace Sellezo.Updater.Hosting
{
	// Thin, mockable adapter over a Microsoft.Web.Administration.ApplicationPool.
	public interface IApplicationPoolAdapter
	{
		string Name { get; }
		ObjectState State { get; }

		bool Enable32BitAppOnWin64 { get; }
		string ManagedRuntimeVersion { get; }

		ObjectState Start();
		ObjectState Stop();
	}
}
