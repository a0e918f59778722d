/*
 * Wraps one IIS application pool for ServerManagerWrapper. It passes the pool's name, state,
 * bitness and managed runtime through unchanged, and starts or stops the pool on request.
 */
using System;

namespace Sellezo.Updater.Hosting
{
	internal sealed class ApplicationPoolAdapter : IApplicationPoolAdapter
	{
		private readonly Microsoft.Web.Administration.ApplicationPool _pool;

		public ApplicationPoolAdapter(Microsoft.Web.Administration.ApplicationPool pool)
		{
			_pool = pool ?? throw new ArgumentNullException(nameof(pool));
		}

		public string Name => _pool.Name;

		public Microsoft.Web.Administration.ObjectState State => _pool.State;

		public bool Enable32BitAppOnWin64 => _pool.Enable32BitAppOnWin64;

		public string ManagedRuntimeVersion => _pool.ManagedRuntimeVersion;

		/// <summary>
		/// Returns the state IIS reports after the request, which the caller returns as the result
		/// of its own start or stop.
		/// </summary>
		public Microsoft.Web.Administration.ObjectState Start()
		{
			return _pool.Start();
		}

		public Microsoft.Web.Administration.ObjectState Stop()
		{
			return _pool.Stop();
		}
	}
}
