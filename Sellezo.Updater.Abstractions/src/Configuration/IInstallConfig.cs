/*
 * Gives installation settings by key, a multi-value lookup, and separate parameter and
 * backup-parameter dictionaries.
 */
namespace Sellezo.Updater.Configuration
{
    public interface IInstallConfig
    {
        string this[string key] { get; }
        Dictionary<string, string> Params { get; set; }
        Dictionary<string, string> BackupParams { get; set; }
        IReadOnlyList<string> GetValues(string key);
    }
}
