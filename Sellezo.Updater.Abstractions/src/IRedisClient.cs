/*
 * A disposable cache client that clears the cache and reports its version.
 */
namespace Sellezo.Updater
{
    public interface IRedisClient : IDisposable
    {
        bool ClearRedisCache();
        string GetVersionString();
    }
}
