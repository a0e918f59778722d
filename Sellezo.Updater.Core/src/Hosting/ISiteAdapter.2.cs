namespace Sellezo.Updater.Hosting
{
    using System.Collections.Generic;

    using Microsoft.Web.Administration;

    public interface ISiteAdapter
    {
        string Name { get; }
        ObjectState State { get; }
        ObjectState Start();
        ObjectState Stop();

        string GetApplicationPoolName(string physicalPath);

        IReadOnlyCollection<string> GetApplicationPoolNames();
    }
}
