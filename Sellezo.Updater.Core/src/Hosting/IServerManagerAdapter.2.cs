namespace Sellezo.Updater.Hosting
{
    using System;
    using System.Collections.Generic;

    public interface IServerManagerAdapter : IDisposable
    {
        ISiteAdapter GetSite(string name);

        IApplicationPoolAdapter GetApplicationPool(string name);

        IReadOnlyCollection<ISiteAdapter> GetSites();
    }
}
