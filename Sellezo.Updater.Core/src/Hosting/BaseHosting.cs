/*
 * Holds the shared logger and a replaceable factory that turns site data into a hosting adapter.
 * CreateHosting only forwards to the factory, which throws until the host assigns it. Derived
 * adapters get non-null site data and implement Start and Stop.
 */
namespace Sellezo.Updater.Hosting
{
    public abstract class BaseHosting : IHosting
    {
        /// <summary>
        /// The default logger discards output, so hosting code can log before a real logger is set.
        /// </summary>
        public static IUpdaterLogger Logger { get; set; } = new NoOpLogger();

        /// <summary>
        /// Creates hosting adapter for site by SiteInfo data.
        /// </summary>
        public static Func<ISiteInfo, BaseHosting> Factory { get; set; } = _ =>
            throw new InvalidOperationException("BaseHosting.Factory has not been configured. The host must wire it in CompositionRoot.");

        protected readonly ISiteInfo _siteInfo;
        public abstract void Start();
        public abstract void Stop();

        protected BaseHosting(ISiteInfo siteInfo)
        {
            _siteInfo = siteInfo ?? throw new ArgumentNullException(nameof(siteInfo));
        }

        /// <summary>
        /// Creates hosting object based on siteInfo
        /// </summary>
        /// <param name="siteInfo"></param>
        /// <returns></returns>
        public static BaseHosting CreateHosting(ISiteInfo siteInfo)
        {
            return Factory(siteInfo);
        }
    }
}
