/*
 * Defines the abstract base for hosting types with Start and Stop, plus a static factory hook:
 * CreateHosting only forwards to Factory, which must be assigned before the first call or it
 * throws InvalidOperationException.
 */
using System;
using Sellezo.Updater;

namespace Sellezo.Updater.Hosting
{
	#region Class: BaseHosting

	public abstract class BaseHosting : IHosting
	{
		/// <summary>
		/// Hosting start implementation.
		/// </summary>
		public abstract void Start();

		/// <summary>
		/// Hosting stop implementation.
		/// </summary>
		public abstract void Stop();

		public static IUpdaterLogger Logger { get; set; } = new NoOpLogger();
		public static Func<ISiteInfo, BaseHosting> Factory { get; set; } = _ =>
			throw new InvalidOperationException("BaseHosting.Factory has not been configured. The host must wire it in CompositionRoot.");
		protected readonly ISiteInfo _siteInfo;

		protected BaseHosting(ISiteInfo siteInfo)
		{
			// A null siteInfo fails here, so subclasses always hold a site.
			_siteInfo = siteInfo ?? throw new ArgumentNullException("siteInfo");
		}


		public static BaseHosting CreateHosting(ISiteInfo siteInfo)
		{
			return Factory(siteInfo);
		}
	}

	#endregion
}
