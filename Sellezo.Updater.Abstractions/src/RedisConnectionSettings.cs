/*
 * Parses a cache server connection string made of semicolon-separated key=value pairs into typed
 * settings. Parse first splits the pairs and reads the password, TLS, certificate and db values.
 * ApplyTopology then picks the topology in a fixed order: sentinel hosts first, then cluster
 * hosts, then a single host and port. Every property has a private setter, so an instance only
 * changes inside Parse, and Host, Port and the database index are derived from the parsed state.
 */
namespace Sellezo.Updater
{
    /// <summary>
    /// None is the zero value, so it stays the topology whenever ApplyTopology sets nothing.
    /// </summary>
    public enum RedisTopology
    {
        None,
        Standalone,
        Cluster,
        Sentinel
    }

    public class RedisConnectionSettings
    {
        /// <summary>
        /// Keys match regardless of case, because SplitPairs builds an OrdinalIgnoreCase
        /// dictionary; for example, HOST=a is read as host.
        /// </summary>
        private const string ClusterHostsKey = "clusterHosts";
        private const string SentinelHostsKey = "sentinelHosts";
        private const string HostKey = "host";
        private const string PortKey = "port";
        private const string DatabaseKey = "db";
        private const string PasswordKey = "password";
        private const string MasterNameKey = "masterName";
        private const string UseTlsKey = "useTls";
        private const string CertificatePathKey = "certificatePath";
        private const string CertificatePasswordKey = "certificatePassword";

        /// <summary>
        /// Kept exactly as passed to Parse, including null or blank input.
        /// </summary>
        public string ConnectionString { get; private set; }

        public RedisTopology Topology { get; private set; }

        public IReadOnlyList<RedisEndPoint> EndPoints { get; private set; } = [];

        /// <summary>First endpoint's host; empty when EndPoints contains no entry.</summary>
        public string Host => EndPoints.Count > 0 ? EndPoints[0].Host : string.Empty;

        /// <summary>First endpoint's port in invariant culture form; empty when EndPoints contains no entry.</summary>
        public string Port => EndPoints.Count > 0
            ? EndPoints[0].Port.ToString(System.Globalization.CultureInfo.InvariantCulture)
            : string.Empty;

        /// <summary>
        /// Empty rather than null when no password is given, while the certificate and master-name
        /// fields stay null.
        /// </summary>
        public string Password { get; private set; } = string.Empty;

        public bool UseTls { get; private set; }

        public string CertificatePath { get; private set; }

        public string CertificatePassword { get; private set; }

        public string MasterName { get; private set; }

        /// <summary>
        /// Null when db is missing, empty or not an integer; a cluster keeps it so
        /// HasIgnoredDatabase can report it.
        /// </summary>
        public int? DeclaredDatabase { get; private set; }

        /// <summary>Logical database index; always 0 for a cluster.</summary>
        public int DatabaseIndex => Topology == RedisTopology.Cluster ? 0 : DeclaredDatabase ?? 0;

        /// <summary>
        /// Example: a standalone string with db=3 gives "3", with no db it gives "0", and a cluster
        /// with db=3 gives "0".
        /// </summary>
        public string Database => DatabaseIndex.ToString(System.Globalization.CultureInfo.InvariantCulture);
        /// <summary>
        /// UnsupportedReason supplies text for the two unsupported topologies, None and Sentinel,
        /// and null for supported ones.
        /// </summary>
        public bool IsSupported => Topology is RedisTopology.Standalone or RedisTopology.Cluster;
        public string UnsupportedReason => Topology switch
        {
            RedisTopology.None => "the site has no usable 'redis' connection string",
            RedisTopology.Sentinel => "Redis Sentinel is not supported by the updater",
            _ => null
        };

        /// <summary>
        /// True only for a cluster whose db is above zero, for example clusterHosts=a:7000;db=2;
        /// db=0 or a negative db is not flagged.
        /// </summary>
        public bool HasIgnoredDatabase => Topology == RedisTopology.Cluster
            && DeclaredDatabase is > 0;

        /// <summary>
        /// Blank or null input returns an instance with Topology None, no endpoints and an empty
        /// password. Unreadable numbers or flags become null or false instead of failing.
        /// </summary>
        public static RedisConnectionSettings Parse(string connectionString)
        {
            RedisConnectionSettings settings = new() { ConnectionString = connectionString };
            if (string.IsNullOrWhiteSpace(connectionString))
            {
                return settings;
            }

            Dictionary<string, string> values = SplitPairs(connectionString);
            settings.Password = GetValue(values, PasswordKey) ?? string.Empty;
            settings.UseTls = ParseUseTls(GetValue(values, UseTlsKey));
            settings.CertificatePath = GetValue(values, CertificatePathKey);
            settings.CertificatePassword = GetValue(values, CertificatePasswordKey);
            // For example, db=x or db= leaves DeclaredDatabase null, so DatabaseIndex falls back
            // to 0.
            settings.DeclaredDatabase = ParseNumber(GetValue(values, DatabaseKey));
            // Runs after the shared values because it alone sets Topology, EndPoints and
            // MasterName.
            settings.ApplyTopology(values);
            return settings;
        }

        private static Dictionary<string, string> SplitPairs(string connectionString)
        {
            Dictionary<string, string> values = new(StringComparer.OrdinalIgnoreCase);
            // Tokens without '=' are skipped, so a trailing semicolon or a bare word is ignored.
            foreach (string token in connectionString.Split(';'))
            {
                // Only the first '=' splits the token, so a value may contain '='; for example,
                // password=a=b gives the value a=b.
                int separator = token.IndexOf('=');
                if (separator < 0)
                {
                    continue;
                }

                string key = token[..separator].Trim();
                string value = token[(separator + 1)..].Trim();
                // Keys that are blank after trimming are dropped. Blank values are stored, but
                // GetValue treats them as missing.
                if (key.Length > 0)
                {
                    // A repeated key keeps its last value; for example, port=1;port=2 gives 2.
                    values[key] = value;
                }
            }

            return values;
        }

        private static string GetValue(IReadOnlyDictionary<string, string> values, string key)
        {
            // Returns null both for an absent key and for an empty value, so callers need only a
            // null check.
            return values.TryGetValue(key, out string value) && value.Length > 0
                ? value
                : null;
        }

        private static bool ParseUseTls(string value)
        {
            // True for "true" in any case, since bool.TryParse ignores case, or for exactly "1";
            // "false", "0", "yes" or null give false.
            return value != null && (bool.TryParse(value, out bool enabled) && enabled
                || string.Equals(value, "1", StringComparison.Ordinal));
        }

        private static int? ParseNumber(string value)
        {
            // Integer style with invariant culture accepts a sign and surrounding whitespace, so
            // "-1" gives -1, while null or "6379x" gives null.
            return int.TryParse(value, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int number)
                ? number
                : null;
        }

        /// <summary>
        /// Splits on commas, passes no default port, and drops entries for which
        /// RedisEndPoint.Parse returns null, so the array may be empty.
        /// </summary>
        private static RedisEndPoint[] ParseHostList(string value)
        {
            return value.Split(',')
                .Select(entry => RedisEndPoint.Parse(entry, defaultPort: null))
                .Where(endPoint => endPoint != null)
                .ToArray();
        }

        private void ApplyTopology(IReadOnlyDictionary<string, string> values)
        {
            // Sentinel takes priority: once sentinelHosts is present, the cluster and host keys
            // are never read, even when none of its entries parse.
            string sentinelHosts = GetValue(values, SentinelHostsKey);
            if (sentinelHosts != null)
            {
                Topology = RedisTopology.Sentinel;
                EndPoints = ParseHostList(sentinelHosts);
                MasterName = GetValue(values, MasterNameKey);
                return;
            }

            string clusterHosts = GetValue(values, ClusterHostsKey);
            if (clusterHosts != null)
            {
                RedisEndPoint[] endPoints = ParseHostList(clusterHosts);
                // An empty cluster list does not set Cluster. Parsing falls through to host and
                // port, so clusterHosts=,;host=a gives Standalone if the host entry parses.
                if (endPoints.Length > 0)
                {
                    Topology = RedisTopology.Cluster;
                    EndPoints = endPoints;
                    return;
                }
            }

            // A missing host reaches RedisEndPoint.Parse as null, and a missing or non-numeric
            // port reaches it as a null port.
            RedisEndPoint standalone = RedisEndPoint.Parse(
                GetValue(values, HostKey),
                ParseNumber(GetValue(values, PortKey)));
            // When no endpoint results, Topology stays None and EndPoints stays empty, which
            // IsSupported reports as unsupported.
            if (standalone != null)
            {
                Topology = RedisTopology.Standalone;
                EndPoints = [standalone];
            }
        }
    }
}
