/*
 * Wraps a Redis version for printing and ordering, and prints the not-available text when the
 * version is null.
 */
namespace Sellezo.Updater.Prerequisites
{
    public class RedisVersion : IComparable
    {
        private string _versionString;
        private Version Version { get; set; }

        public RedisVersion(Version version)
        {
            _versionString = version?.ToString() ?? BasePrerequisite.notAvailableVersion;
            Version = version;
        }

        public RedisVersion(string version) : this(Version.TryParse(version, out Version parsed) ? parsed : null) { }

        public override string ToString() => _versionString;

        /// <summary>
        /// A null own version sorts below everything, while a null or non-RedisVersion argument
        /// gives Version.CompareTo(null), which is positive.
        /// </summary>
        public int CompareTo(object? obj) => Version?.CompareTo((obj as RedisVersion)?.Version) ?? -1;

        public static RedisVersion GetActualVersion(ISiteInfo siteInfo) => new RedisVersion(RedisExecutor.GetVersionString(siteInfo));
    }
}
