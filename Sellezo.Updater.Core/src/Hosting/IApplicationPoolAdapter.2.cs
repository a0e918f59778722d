namespace Sellezo.Updater.Hosting
{
    using Microsoft.Web.Administration;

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
