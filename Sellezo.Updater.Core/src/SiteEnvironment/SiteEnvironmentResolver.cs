/*
 * Builds one report of an installed site's settings by running a fixed chain of steps over shared
 * per-call state, from the site's files and the values set in sellezo.json. ResolveSiteFiles runs
 * first and fixes the usable site root, application type and web config. The version, database,
 * schema and hosting steps all read those results, and the connection-string step also needs the
 * database engine resolved just before it. Every step appends a row with the value, its origin,
 * its source, any problem and its remedy, so the rows come out in call order. ToEnvironment then
 * packs the chosen values and the rows into one ResolvedEnvironment.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Sellezo.Updater.Configuration;
using Sellezo.Updater.DbRepositories;
using Sellezo.Updater.Downloader.Naming;
using Sellezo.Updater.Hosting;
using Sellezo.Updater.SiteEnvironment.Sources;

namespace Sellezo.Updater.SiteEnvironment
{

    /// <summary>
    /// Works the configuration of a Sellezo installation out from <see cref="IInstallConfig"/>
    /// plus what the site brings on its own, and tells where every key came from.
    /// </summary>
    public sealed class SiteEnvironmentResolver
    {

        // The keys of sellezo.json.
        private const string WebRootDirectoryKey = "WebRootDirectory";
        private const string WorkDirectoryKey = "WorkDirectory";
        private const string InstallPackagesPathKey = "InstallPackagesPath";
        private const string ApplicationTypeKey = "ApplicationType";
        private const string VersionKey = "Version";
        private const string DbEngineTypeKey = "DbEngineType";
        private const string ConnectionStringKey = "ConnectionString";
        private const string CurrentSchemaNameKey = "CurrentSchemaName";
        private const string HostingTypeKey = "HostingType";
        private const string SiteKey = "Site";
        private const string ApplicationPoolKey = "ApplicationPool";
        private const string KestrelPortsKey = "KestrelPorts";
        private const string ProductKey = "Product";
        private const string HubUserKey = "HubUser";
        private const string HubPasswordKey = "HubPassword";
        private const string WCConnectionTimeoutKey = "WCConnectionTimeout";

        /// <summary>
        /// Used as the Source of every value taken from the configuration file, and quoted in
        /// problem and remedy texts.
        /// </summary>
        private const string ConfigSource = "sellezo.json";
        private const string IisSource = "IIS";
        /// <summary>
        /// Every resolved environment names this as its web server, so the updater always treats
        /// the site as hosted on the machine it runs on.
        /// </summary>
        private const string LocalWebServer = "localhost";
        /// <summary>
        /// Stands in for the hub password in its report row, so the secret itself never appears in
        /// the rows.
        /// </summary>
        private const string MaskedValue = "****";
        /// <summary>
        /// A Version equal to this text, in any letter case, counts as not set, so the version read
        /// from the site is used.
        /// </summary>
        private const string VersionPlaceholder = "#Version#";
        /// <summary>
        /// Used when WCConnectionTimeout is missing or blank; this key gets no report row.
        /// </summary>
        private const string DefaultWCConnectionTimeout = "1024";

        // The keys that can be set in sellezo.json in place of what is read from the site's files.
        private static readonly HashSet<string> StandaloneOverrideKeys = new(StringComparer.Ordinal)
        {
            DbEngineTypeKey,
            HostingTypeKey,
            KestrelPortsKey,
            VersionKey,
        };

        // The shipped sellezo.json holds these placeholders until the values are set.
        private static readonly Dictionary<string, string> TemplatePlaceholders =
            new(StringComparer.Ordinal)
            {
                [ProductKey] = "#Product#",
                [HubUserKey] = "#hubuser#",
                [HubPasswordKey] = "#hubpassword#",
            };

        // Whether the updater manages the site's hosting; when it does not, the hosting
        // values are not required by any command.
        public static Func<bool> GetManageHosting { get; set; } = static () => true;

        /// <summary>
        /// Hosting rows ask for Update only when hosting is managed; otherwise they are
        /// reported but no command needs them.
        /// </summary>
        private EnvironmentUsage HostingRequiredFor =>
            _manageHosting ? EnvironmentUsage.Update : EnvironmentUsage.None;

        private readonly IisSiteReader _iisSiteReader;
        private readonly KestrelPortsReader _kestrelPortsReader;
        private readonly bool _isWindows;
        private readonly bool _manageHosting;

        /// <summary>
        /// Reads GetManageHosting once, here, so changing that delegate later does not affect an
        /// instance already built.
        /// </summary>
        public SiteEnvironmentResolver()
            : this(new IisSiteReader(), new KestrelPortsReader(), OperatingSystem.IsWindows(), GetManageHosting())
        {
        }

        public SiteEnvironmentResolver(IisSiteReader iisSiteReader, KestrelPortsReader kestrelPortsReader, bool isWindows,
            bool manageHosting = true)
        {
            _iisSiteReader = iisSiteReader ?? throw new ArgumentNullException(nameof(iisSiteReader));
            _kestrelPortsReader = kestrelPortsReader ?? throw new ArgumentNullException(nameof(kestrelPortsReader));
            _isWindows = isWindows;
            _manageHosting = manageHosting;
        }

        /// <summary>
        /// Remedy for a value that must come from the configuration file and is not set there.
        /// </summary>
        private static string SetInConfig(string key) => $"Set '{key}' in sellezo.json.";

        /// <summary>
        /// Remedy for a value set in sellezo.json that is unusable, where removing it lets the
        /// site's own value take over.
        /// </summary>
        private static string FixInConfig(string key) =>
            $"Fix '{key}' in sellezo.json, or remove it to use the value read from the site.";

        /// <summary>
        /// For keys that sellezo.json may override, the remedy offers setting the key as a second
        /// way out. For example, a Version that could not be read because the site root is unusable
        /// gets both choices, while a CurrentSchemaName gets only the WebRootDirectory one.
        /// </summary>
        private static string GetDependentRemedy(string key)
        {
            return StandaloneOverrideKeys.Contains(key)
                ? $"Point '{WebRootDirectoryKey}' in sellezo.json at the root directory of the site, or set '{key}' in sellezo.json."
                : $"Point '{WebRootDirectoryKey}' in sellezo.json at the root directory of the site.";
        }

        /// <summary>
        /// A found value always gets a null remedy, whatever is passed in. A value that could not
        /// be read because an earlier value was unusable gets the dependent remedy, and any other
        /// missing value gets the given remedy.
        /// </summary>
        private static EnvironmentValue CreateRow(string key, SourceValue value, ValueOrigin origin, EnvironmentUsage requiredFor,
            string remedy)
        {
            var rowRemedy = value.IsFound ? null : value.IsDependent ? GetDependentRemedy(key) : remedy;
            return new EnvironmentValue
            {
                Key = key,
                Value = value.Value,
                Origin = origin,
                Source = value.Source,
                Problem = value.Problem,
                Remedy = rowRemedy,
                RequiredFor = requiredFor,
            };
        }

        /// <summary>
        /// Rows for keys that the current hosting or a missing prerequisite makes irrelevant carry
        /// no value, and the reason is kept in Source.
        /// </summary>
        private static EnvironmentValue CreateUnusedRow(string key, string reason) => new()
        {
            Key = key,
            Origin = ValueOrigin.Default,
            Source = reason,
            RequiredFor = EnvironmentUsage.None,
        };

        /// <summary>
        /// A set path that names no existing directory counts as missing, so later steps never read
        /// files under a non-existent root.
        /// </summary>
        private static SourceValue ResolveWebRootDirectory(string webRootDirectory)
        {
            if (webRootDirectory == null)
            {
                return SourceValue.Missing(ConfigSource, $"'{WebRootDirectoryKey}' is not set in sellezo.json");
            }

            if (!System.IO.Directory.Exists(webRootDirectory))
            {
                return SourceValue.Missing(ConfigSource, $"directory '{webRootDirectory}' does not exist");
            }

            return SourceValue.Found(webRootDirectory, ConfigSource);
        }

        private const string ApplicationTypeUnknown = "the application type of the site is unknown";
        private const string FixWebRootDirectory = "Point 'WebRootDirectory' in sellezo.json at the root directory of the site.";
        private const string FixIisPhysicalPath = "Point 'WebRootDirectory' in sellezo.json at the physical path of the site's IIS application.";
        private const string FixNotInIis = "If the site does not run in IIS, set 'HostingType' to 'Kestrel' in sellezo.json.";
        private const string FixSiteVersion = "Point 'WebRootDirectory' in sellezo.json at the root directory of an intact site; to download only, set 'Version' in sellezo.json.";
        private const string FixSiteConnectionString = "Make sure the site's ConnectionStrings.config holds the connection string its web config names.";
        private const string FixSiteConnectionTarget = "Fix the site's connection string in ConnectionStrings.config so that it names one server and one database.";
        private const string FixConfiguredConnectionString = "Fix 'ConnectionString' in sellezo.json, or remove it to use the site's own.";

        /// <summary>
        /// Accepts any spelling that EnumNames.TryParse takes, and reports the canonical enum name
        /// in lower case. The out engine stays null unless the value was found and parsed. The
        /// place text puts the origin into the message, for example "set in sellezo.json".
        /// </summary>
        private static SourceValue NormalizeDbEngineType(SourceValue engineType, string place,
            out DbEngineType? engine)
        {
            engine = null;
            if (!engineType.IsFound)
            {
                return engineType;
            }

            // The problem text lists every supported engine name, so the user can correct the
            // value without looking elsewhere.
            if (!EnumNames.TryParse(engineType.Value, out DbEngineType parsed))
            {
                return SourceValue.Missing(engineType.Source,
                    $"the database engine '{engineType.Value}' {place} is not " +
                    $"supported; use one of: {string.Join(", ", Enum.GetNames<DbEngineType>())}");
            }

            engine = parsed;
            return SourceValue.Found(parsed.ToString().ToLowerInvariant(), engineType.Source);
        }

        /// <summary>
        /// A value that is not found passes through as it is, so an earlier problem is not
        /// replaced. A found value with a syntax error becomes missing, with whose naming the
        /// string in the message.
        /// </summary>
        private static SourceValue CheckConnectionStringSyntax(SourceValue connectionString, string whose)
        {
            if (!connectionString.IsFound)
            {
                return connectionString;
            }

            string syntaxError = DbConnectionParts.GetSyntaxError(connectionString.Value);
            return syntaxError == null
                ? connectionString
                : SourceValue.Missing(connectionString.Source, $"{whose} is not valid: {syntaxError}");
        }

        /// <summary>
        /// Lists each application as site name plus path, for example 'Default Web Site/shop',
        /// which is the form users see in IIS.
        /// </summary>
        private static string DescribeApplications(IEnumerable<IisApplicationInfo> applications)
        {
            return string.Join(", ",
                applications.Select(application => $"'{application.SiteName}{application.Path}'"));
        }

        private static string GetIisLocator(IisApplicationInfo application) =>
            $"IIS: {application.SiteName}{application.Path}";

        /// <summary>
        /// Blank or whitespace-only entries count as unset and come back null; other entries are
        /// trimmed, so " 8.1 " becomes "8.1".
        /// </summary>
        private static string GetConfigValue(ResolutionState state, string key)
        {
            string value = state.InstallConfig[key];
            return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        }

        /// <summary>
        /// Carries what each step learns to the steps after it, and collects the report rows. One
        /// instance lives for a single Resolve call.
        /// </summary>
        private sealed class ResolutionState
        {
            public IInstallConfig InstallConfig { get; }
            /// <summary>
            /// Holds the configured path even when it does not exist, while SiteRoot is set only
            /// for an existing directory; file reads use SiteRoot.
            /// </summary>
            public string WebRootDirectory { get; set; }
            public string SiteRoot { get; set; }
            public ApplicationType? ApplicationType { get; set; }
            public string WebConfigFileName { get; set; }
            public WebConfigSettings WebConfig { get; set; }
            public string Version { get; set; }
            /// <summary>
            /// The version read from the site itself, kept apart from Version, which a valid
            /// configured value may override.
            /// </summary>
            public Version SiteVersion { get; set; }
            public DbEngineType? DbEngine { get; set; }
            /// <summary>
            /// The connection string chosen for the update, while SiteConnectionString is always
            /// the one read from the site.
            /// </summary>
            public string ConnectionString { get; set; }
            public string SiteConnectionString { get; set; }
            public string CurrentSchemaName { get; set; }
            public HostingType? HostingType { get; set; }
            public string SiteName { get; set; }
            public string ApplicationPoolName { get; set; }
            public string IisApplicationPath { get; set; }
            public string KestrelPorts { get; set; }
            public string WorkDirectory { get; set; }
            public string InstallPackagesPath { get; set; }

            private readonly List<EnvironmentValue> _rows = new();
            /// <summary>
            /// Cached, so the IIS configuration is read at most once even though hosting detection
            /// and the IIS site step both ask for it.
            /// </summary>
            private IisLookup _iisLookup;

            public ResolutionState(IInstallConfig installConfig)
            {
                InstallConfig = installConfig;
            }

            public void Add(EnvironmentValue row) => _rows.Add(row);

            /// <summary>
            /// The first call fixes the lookup for the current SiteRoot, and later calls return the
            /// same result.
            /// </summary>
            public IisLookup GetIisLookup(IisSiteReader reader) => _iisLookup ??= reader.Find(SiteRoot);

            public ResolvedEnvironment ToEnvironment(string wcConnectionTimeout)
            {
                // Server, database and credentials come from the site's own connection string, not
                // the configured one. Both the string and a known engine are needed, or every part
                // comes from DbConnectionParts.None.
                var connection = SiteConnectionString == null || !DbEngine.HasValue
                    ? DbConnectionParts.None
                    : DbConnectionParts.Parse(SiteConnectionString, DbEngine.Value);
                return new ResolvedEnvironment
                {
                    WebRootDirectory = WebRootDirectory,
                    WorkDirectory = WorkDirectory,
                    InstallPackagesPath = InstallPackagesPath,
                    ApplicationType = ApplicationType,
                    Version = Version,
                    SiteVersion = SiteVersion,
                    DbEngineType = DbEngine?.ToString().ToLowerInvariant(),
                    ConnectionString = ConnectionString,
                    SiteConnectionString = SiteConnectionString,
                    CurrentSchemaName = CurrentSchemaName,
                    DbServer = connection.DbServer,
                    Database = connection.Database,
                    UserName = connection.UserName,
                    Password = connection.Password,
                    HostingType = HostingType,
                    WebServer = LocalWebServer,
                    SiteName = SiteName,
                    ApplicationPoolName = ApplicationPoolName,
                    IisApplicationPath = IisApplicationPath,
                    KestrelPorts = KestrelPorts,
                    WCConnectionTimeout = wcConnectionTimeout,
                    Values = _rows.ToArray(),
                };
            }
        }

        /// <summary>
        /// Masks for the commands that need a value, used as each row's RequiredFor.
        /// </summary>
        private const EnvironmentUsage AllCommands = EnvironmentUsage.Update | EnvironmentUsage.Download | EnvironmentUsage.Database;
        private const EnvironmentUsage UpdateAndDownload = EnvironmentUsage.Update | EnvironmentUsage.Download;
        private const EnvironmentUsage UpdateAndDatabase = EnvironmentUsage.Update | EnvironmentUsage.Database;

        /// <summary>
        /// Must run first, because every later step checks SiteRoot, ApplicationType or WebConfig.
        /// When the root is unusable the application type is not read, and the web config stays
        /// null.
        /// </summary>
        private static void ResolveSiteFiles(ResolutionState state)
        {
            string webRootDirectory = GetConfigValue(state, WebRootDirectoryKey);
            var webRoot = ResolveWebRootDirectory(webRootDirectory);
            // The row for WebRootDirectory is added whether or not the directory exists; only
            // SiteRoot depends on the check.
            state.Add(CreateRow(WebRootDirectoryKey, webRoot, ValueOrigin.Config, AllCommands,
                "Set 'WebRootDirectory' in sellezo.json to the root directory of the site."));
            state.WebRootDirectory = webRootDirectory;
            state.SiteRoot = webRoot.IsFound ? webRootDirectory : null;

            var applicationType = state.SiteRoot == null
                ? SourceValue.NotRead("'WebRootDirectory' is not usable")
                : SiteFilesReader.ReadApplicationType(state.SiteRoot);
            state.Add(CreateRow(ApplicationTypeKey, applicationType, ValueOrigin.Site, AllCommands, FixWebRootDirectory));
            if (applicationType.IsFound)
            {
                // Relies on ReadApplicationType returning an ApplicationType enum name when found,
                // or Enum.Parse would throw.
                state.ApplicationType = Enum.Parse<ApplicationType>(applicationType.Value);
                state.WebConfigFileName = SiteLayout.GetWebConfigFileName(state.ApplicationType.Value);
                // The web config file name depends on the application type, so an unknown type
                // leaves WebConfig null for the engine, connection-string and schema steps.
                state.WebConfig = WebConfigReader.Read(System.IO.Path.Combine(state.SiteRoot, state.WebConfigFileName));
            }
        }

        private static void ResolveVersion(ResolutionState state)
        {
            string configured = GetConfigValue(state, VersionKey);
            if (string.Equals(configured, VersionPlaceholder, StringComparison.OrdinalIgnoreCase))
            {
                configured = null;
            }

            System.Version siteVersion = null;
            // The site's version is read whenever the application type is known, even when a
            // version is configured, because the row and SiteVersion both report it.
            var site = state.ApplicationType.HasValue
                ? SiteFilesReader.ReadVersion(state.SiteRoot, state.ApplicationType.Value, out siteVersion)
                : SourceValue.NotRead(ApplicationTypeUnknown);
            state.SiteVersion = siteVersion;

            // With no usable configured value, the site's version (or its problem) is the row and
            // the chosen version.
            if (configured == null)
            {
                state.Version = site.Value;
                state.Add(CreateRow(VersionKey, site, ValueOrigin.Site, UpdateAndDownload, FixSiteVersion));
                return;
            }

            // An unparsable configured version leaves state.Version null and yields a missing row,
            // without falling back to the site's version.
            if (!System.Version.TryParse(configured, out _))
            {
                state.Add(CreateRow(VersionKey,
                    SourceValue.Missing(ConfigSource, $"'{configured}' set in sellezo.json is not a version"),
                    ValueOrigin.Config, UpdateAndDownload, FixInConfig(VersionKey)));
                return;
            }

            state.Version = configured;
            // "Unreadable" means the site root was usable but its version could not be read, as
            // opposed to a dependent failure caused by an earlier unusable value.
            bool siteUnreadable = !site.IsFound && !site.IsDependent;
            // When the site is readable, the source shows both values. For example, a configured
            // 8.1.0 over a site at 8.0.3 gives the source "sellezo.json (the site: 8.0.3)". An
            // unreadable site turns the row into a problem that only Update needs, so a
            // download can still start from the configured version.
            var value = siteUnreadable
                ? SourceValue.Missing(site.Source, $"{site.Problem}, and the update works from the site's own version")
                : SourceValue.Found(configured, site.IsFound ? $"{ConfigSource} (the site: {site.Value})" : ConfigSource);
            state.Add(CreateRow(VersionKey, value, ValueOrigin.Config,
                siteUnreadable ? EnvironmentUsage.Update : UpdateAndDownload,
                "Point 'WebRootDirectory' in sellezo.json at the root directory of an intact site; 'Version' in sellezo.json only sets where a download starts."));
        }

        /// <summary>
        /// A configured engine takes precedence over the site's web config. DbEngine is set only
        /// when the chosen value parses, and that value decides how the connection string steps
        /// below split connection strings.
        /// </summary>
        private static void ResolveDbEngineType(ResolutionState state)
        {
            string configured = GetConfigValue(state, DbEngineTypeKey);
            DbEngineType? engine = null;
            SourceValue value;
            if (configured != null)
            {
                value = NormalizeDbEngineType(SourceValue.Found(configured, ConfigSource), "set in sellezo.json", out engine);
            }
            else
            {
                value = state.WebConfig == null
                    ? SourceValue.NotRead(ApplicationTypeUnknown)
                    : NormalizeDbEngineType(state.WebConfig.EngineType, $"of '{state.WebConfigFileName}'", out engine);
            }

            state.DbEngine = engine;
            state.Add(CreateRow(DbEngineTypeKey, value,
                configured != null ? ValueOrigin.Config : ValueOrigin.Site, AllCommands,
                configured != null ? FixInConfig(DbEngineTypeKey) : SetInConfig(DbEngineTypeKey)));
        }

        // The connection string the site itself uses.
        private static (SourceValue Value, string Fix) ReadSiteConnectionString(ResolutionState state)
        {
            // Each early return keeps the first problem met on the way: no web config, no
            // connection string name, or no entry with that name.
            if (state.WebConfig == null)
            {
                return (SourceValue.NotRead(ApplicationTypeUnknown), FixSiteConnectionString);
            }

            if (!state.WebConfig.ConnectionStringName.IsFound)
            {
                return (state.WebConfig.ConnectionStringName, FixSiteConnectionString);
            }

            var read = ConnectionStringsReader.Read(
                System.IO.Path.Combine(state.SiteRoot, SiteLayout.ConnectionStringsFileName),
                state.WebConfig.ConnectionStringName.Value);
            var checkedConnectionString = CheckConnectionStringSyntax(read, "the site's connection string");
            // Without a known engine the string cannot be split, so a syntactically valid string
            // is returned without checking that it names one database.
            if (!checkedConnectionString.IsFound || !state.DbEngine.HasValue)
            {
                return (checkedConnectionString, FixSiteConnectionString);
            }

            var parts = DbConnectionParts.Parse(checkedConnectionString.Value, state.DbEngine.Value);
            return parts.HasTarget
                ? (checkedConnectionString, FixSiteConnectionString)
                : (SourceValue.Missing(checkedConnectionString.Source,
                    $"the site's connection string does not point at one database: {parts.Target}"),
                    FixSiteConnectionTarget);
        }

        // A target named both somewhere and differently is a conflict, not one target known twice.
        private static string DescribeTargetMismatch(string configured, string siteConnectionString,
            DbEngineType? engine)
        {
            if (!engine.HasValue)
            {
                return null;
            }

            // Both strings are split with the same engine, so their targets are compared in the
            // same terms.
            var chosen = DbConnectionParts.Parse(configured, engine.Value);
            var other = DbConnectionParts.Parse(siteConnectionString, engine.Value);
            if (chosen.PointsAtSameDatabase(other))
            {
                return null;
            }

            return chosen.HasTarget
                ? $"it points at {chosen.Target}, while the site uses {other.Target}; only the credentials " +
                    "may differ"
                : $"it does not point at one database: {chosen.Target}";
        }

        /// <summary>
        /// A configured string is checked for syntax first. When the site's own string is unusable,
        /// the site's problem and fix are returned, so the row reports why the site could not be
        /// compared.
        /// </summary>
        private static (SourceValue Value, string Fix) CheckExplicitConnectionString(string configured,
            (SourceValue Value, string Fix) site, DbEngineType? engine)
        {
            var checkedValue = CheckConnectionStringSyntax(
                SourceValue.Found(configured, $"{ConfigSource} (the site keeps its own)"),
                $"the connection string in {ConfigSource}");
            if (!checkedValue.IsFound)
            {
                return (checkedValue, FixConfiguredConnectionString);
            }

            var (siteValue, _) = site;
            if (!siteValue.IsFound)
            {
                return site;
            }

            // A configured value may change the credentials, not the database.
            return DescribeTargetMismatch(configured, siteValue.Value, engine) is { } mismatch
                ? (SourceValue.Missing(ConfigSource, mismatch), FixConfiguredConnectionString)
                : (checkedValue, null);
        }

        /// <summary>
        /// Depends on ResolveDbEngineType having run, because the site string's target check and
        /// the mismatch check both need state.DbEngine.
        /// </summary>
        private static void ResolveConnectionString(ResolutionState state)
        {
            string configured = GetConfigValue(state, ConnectionStringKey);
            var site = ReadSiteConnectionString(state);
            var (value, fix) = configured != null
                ? CheckExplicitConnectionString(configured, site, state.DbEngine)
                : site;
            state.ConnectionString = value.Value;
            // Kept whatever was chosen, because ToEnvironment takes the server, database and
            // credentials from the site's string.
            state.SiteConnectionString = site.Value.Value;
            var row = CreateRow(ConnectionStringKey, value,
                configured != null ? ValueOrigin.Config : ValueOrigin.Site, UpdateAndDatabase, fix);
            // The row's value is masked after the row is built, so stored state keeps the real
            // string while the report does not show it as read.
            state.Add(row with { Value = DbConnectionParts.Mask(row.Value) });
        }

        private static void ResolveCurrentSchemaName(ResolutionState state)
        {
            // Without a web config the schema name is not read. The row is needed only for
            // Update, and its remedy points at the site's web config.
            var value = state.WebConfig == null
                ? SourceValue.NotRead(ApplicationTypeUnknown)
                : state.WebConfig.CurrentSchemaName;
            state.CurrentSchemaName = value.Value;
            state.Add(CreateRow(CurrentSchemaNameKey, value, ValueOrigin.Site, EnvironmentUsage.Update,
                "Check the web config of the site."));
        }

        /// <summary>
        /// Checks cheap facts before reading IIS. .NET Framework sites always mean IIS, non-Windows
        /// machines always mean Kestrel, and so does a machine without IIS. After that, an IIS
        /// application whose physical path is the site root means IIS.
        /// </summary>
        private (SourceValue Value, string Fix) DetectHostingType(ResolutionState state)
        {
            if (!state.ApplicationType.HasValue)
            {
                return (SourceValue.NotRead(ApplicationTypeUnknown), null);
            }

            if (state.ApplicationType == ApplicationType.NetFramework)
            {
                return (SourceValue.Found(IisSource, ".NET Framework sites run in IIS"), null);
            }

            if (!_isWindows)
            {
                return (SourceValue.Found("Kestrel", ".NET sites run in Kestrel outside Windows"), null);
            }

            var lookup = state.GetIisLookup(_iisSiteReader);
            if (!lookup.IsInstalled)
            {
                return (SourceValue.Found("Kestrel", "IIS is not installed on this machine"), null);
            }

            if (lookup.Error != null)
            {
                return (SourceValue.Missing(IisSource, $"the IIS configuration could not be read: {lookup.Error}"),
                    "Run the updater as an administrator, or set 'HostingType' in sellezo.json.");
            }

            // With several matching applications the first one is reported here; ResolveIisSite
            // later flags the duplicates as a problem.
            if (lookup.Applications.Count > 0)
            {
                return (SourceValue.Found(IisSource, GetIisLocator(lookup.Applications.First())), null);
            }

            // No IIS application matches the root, so the site's Web.config decides. If it cannot
            // be read, IIS cannot be ruled out and this is reported as a problem.
            var iisModule = SiteFilesReader.ReadIisModule(state.SiteRoot);
            if (!iisModule.IsFound)
            {
                return (SourceValue.Missing(IisSource,
                    $"no IIS application has the directory '{state.SiteRoot}', and {iisModule.Problem}, so it may configure the IIS ASP.NET Core module"),
                    FixIisPhysicalPath + " " + FixNotInIis);
            }

            // Only the exact text "True" counts as the module being configured; any other found
            // value means Kestrel.
            if (iisModule.Value != bool.TrueString)
            {
                return (SourceValue.Found("Kestrel", $"no IIS application has the directory '{state.SiteRoot}'"), null);
            }

            // The Web.config sets up the IIS module, yet no IIS application has this directory, so
            // the hosting cannot be settled and both fixes are offered.
            return (SourceValue.Missing(IisSource,
                $"no IIS application has the directory '{state.SiteRoot}', but its Web.config configures the IIS ASP.NET Core module"),
                FixIisPhysicalPath + " " + FixNotInIis);
        }

        /// <summary>
        /// A configured value replaces detection entirely, and IIS is not read on this path. A
        /// configured value is stored under its canonical enum name, so the Enum.Parse below
        /// accepts it whatever spelling was configured.
        /// </summary>
        private void ResolveHostingType(ResolutionState state)
        {
            string configured = GetConfigValue(state, HostingTypeKey);
            SourceValue value;
            string fix;
            if (configured == null)
            {
                (value, fix) = DetectHostingType(state);
            }
            else
            {
                value = EnumNames.TryParse(configured, out HostingType parsed)
                    ? SourceValue.Found(parsed.ToString(), ConfigSource)
                    : SourceValue.Missing(ConfigSource,
                        $"the hosting type '{configured}' set in sellezo.json is not " +
                        $"supported; use one of: {string.Join(", ", Enum.GetNames<HostingType>())}");
                fix = FixInConfig(HostingTypeKey);
            }

            if (value.IsFound)
            {
                // Left null when not found, which sends ResolveHosting to its branch for an
                // unknown hosting type.
                state.HostingType = Enum.Parse<HostingType>(value.Value);
            }

            state.Add(CreateRow(HostingTypeKey, value,
                configured != null ? ValueOrigin.Config : ValueOrigin.Site, UpdateAndDatabase, fix));
        }

        private EnvironmentValue CreateIisProblemRow(string key, string problem, string remedy) =>
            CreateRow(key, SourceValue.Missing(IisSource, problem), ValueOrigin.Site, HostingRequiredFor, remedy);

        /// <summary>
        /// Site and ApplicationPool always get a row each, found or not, and both carry the same
        /// problem when the lookup fails.
        /// </summary>
        private void ResolveIisSite(ResolutionState state)
        {
            if (state.SiteRoot == null)
            {
                var notRead = SourceValue.NotRead("'WebRootDirectory' is not usable");
                state.Add(CreateRow(SiteKey, notRead, ValueOrigin.Site, HostingRequiredFor, FixWebRootDirectory));
                state.Add(CreateRow(ApplicationPoolKey, notRead, ValueOrigin.Site, HostingRequiredFor, FixWebRootDirectory));
                return;
            }

            // The lookup is usable only with exactly one matching application. Several matches are
            // reported, because the updater could not tell which one to manage.
            var lookup = state.GetIisLookup(_iisSiteReader);
            (string Problem, string Remedy) issue = lookup switch
            {
                null => (null, null),
                { IsInstalled: false } => ("IIS is not installed on this machine",
                    "Run the updater on the machine that hosts the site."),
                { Error: not null } => ($"the IIS configuration could not be read: {lookup.Error}",
                    "Run the updater as an administrator on the machine that hosts the site."),
                { Applications.Count: > 1 } => ("the site's directory is the physical path of several IIS applications: " +
                    DescribeApplications(lookup.Applications),
                    "Leave the directory to one IIS application: remove the others or give them their own directory."),
                { Applications.Count: 0 } => ($"no IIS application has the directory '{state.SiteRoot}'", FixIisPhysicalPath),
                _ => (null, null),
            };

            if (issue.Problem != null)
            {
                state.Add(CreateIisProblemRow(SiteKey, issue.Problem, issue.Remedy));
                state.Add(CreateIisProblemRow(ApplicationPoolKey, issue.Problem, issue.Remedy));
                return;
            }

            // Reached with exactly one matching application, whose site, pool and path go into
            // state.
            var application = lookup.Applications.First();
            string locator = GetIisLocator(application);
            state.SiteName = application.SiteName;
            state.ApplicationPoolName = application.ApplicationPoolName;
            state.IisApplicationPath = application.Path;
            state.Add(CreateRow(SiteKey, SourceValue.Found(application.SiteName, locator), ValueOrigin.Site,
                HostingRequiredFor, FixIisPhysicalPath));

            // An application with a blank pool name still names the site, and only the
            // ApplicationPool row becomes a problem.
            var pool = string.IsNullOrWhiteSpace(application.ApplicationPoolName)
                ? SourceValue.Missing(locator,
                    $"the IIS application '{application.SiteName}{application.Path}' has no application pool")
                : SourceValue.Found(application.ApplicationPoolName, locator);
            state.Add(CreateRow(ApplicationPoolKey, pool, ValueOrigin.Site, HostingRequiredFor,
                "Assign an application pool to the site's IIS application."));
        }

        /// <summary>
        /// A configured list is normalized and wins over reading the site; NormalizePorts returns
        /// null when the text is not a port list. The normalized text is stored even when a site
        /// value exists.
        /// </summary>
        private void ResolveKestrelPorts(ResolutionState state)
        {
            string configured = GetConfigValue(state, KestrelPortsKey);
            if (configured != null)
            {
                string ports = KestrelPortsReader.NormalizePorts(configured);
                state.KestrelPorts = ports;
                state.Add(CreateRow(KestrelPortsKey,
                    ports == null
                        ? SourceValue.Missing(ConfigSource, $"'{configured}' set in sellezo.json is not a comma-separated list of ports")
                        : SourceValue.Found(ports, ConfigSource),
                    ValueOrigin.Config, HostingRequiredFor, FixInConfig(KestrelPortsKey)));
                return;
            }

            // Without a usable site root the ports are not read, and the row asks for the ports to
            // be set in sellezo.json.
            var read = state.SiteRoot == null
                ? SourceValue.NotRead("'WebRootDirectory' is not usable")
                : _kestrelPortsReader.Read(state.SiteRoot);
            state.KestrelPorts = read.Value;
            state.Add(CreateRow(KestrelPortsKey, read, ValueOrigin.Site, HostingRequiredFor, SetInConfig(KestrelPortsKey)));
        }

        /// <summary>
        /// The site name is the last directory name of the configured path, so "C:\sites\shop"
        /// gives "shop". It uses WebRootDirectory, not SiteRoot, so it works even when the
        /// directory does not exist. The row has no remedy and is required by no command.
        /// </summary>
        private static void ResolveKestrelSite(ResolutionState state)
        {
            if (string.IsNullOrEmpty(state.WebRootDirectory))
            {
                state.Add(CreateUnusedRow(SiteKey, "depends on 'WebRootDirectory'"));
                return;
            }

            state.SiteName = new System.IO.DirectoryInfo(state.WebRootDirectory).Name;
            state.Add(CreateRow(SiteKey, SourceValue.Found(state.SiteName, "the name of the site directory"),
                ValueOrigin.Default, EnvironmentUsage.None, null));
        }

        /// <summary>
        /// The hosting type picks which keys get real rows. IIS skips KestrelPorts, Kestrel skips
        /// ApplicationPool, and an unknown type skips Site, ApplicationPool and KestrelPorts. Each
        /// key still gets exactly one row.
        /// </summary>
        private void ResolveHosting(ResolutionState state)
        {
            ResolveHostingType(state);
            switch (state.HostingType)
            {
                case HostingType.IIS:
                    ResolveIisSite(state);
                    state.Add(CreateUnusedRow(KestrelPortsKey, "not used for IIS hosting"));
                    return;
                case HostingType.Kestrel:
                    ResolveKestrelSite(state);
                    state.Add(CreateUnusedRow(ApplicationPoolKey, "not used for Kestrel hosting"));
                    ResolveKestrelPorts(state);
                    return;
            }

            state.Add(CreateUnusedRow(SiteKey, "depends on the hosting type"));
            state.Add(CreateUnusedRow(ApplicationPoolKey, "depends on the hosting type"));
            state.Add(CreateUnusedRow(KestrelPortsKey, "depends on the hosting type"));
        }

        /// <summary>
        /// Only the path's root is checked, not the directory, since the updater can create the
        /// rest. A relative path has an empty root and passes, while "D:\work" needs the drive root
        /// "D:\" to exist.
        /// </summary>
        private static (SourceValue Value, string Fix) CheckWorkDirectory(string workDirectory)
        {
            if (workDirectory == null)
            {
                return (SourceValue.Missing(ConfigSource, $"'{WorkDirectoryKey}' is not set in sellezo.json"),
                    SetInConfig(WorkDirectoryKey));
            }

            string root = System.IO.Path.GetPathRoot(workDirectory);
            if (!string.IsNullOrEmpty(root) && !System.IO.Directory.Exists(root))
            {
                return (SourceValue.Missing(ConfigSource, $"the root '{root}' of '{workDirectory}' does not exist"),
                    "Set 'WorkDirectory' in sellezo.json to a directory on a drive of this machine.");
            }

            return (SourceValue.Found(workDirectory, ConfigSource), null);
        }

        /// <summary>
        /// InstallPackagesPath is always derived from a usable WorkDirectory and never read from
        /// sellezo.json; without one it gets only an unused row.
        /// </summary>
        private static void ResolveWorkDirectory(ResolutionState state)
        {
            var (value, fix) = CheckWorkDirectory(GetConfigValue(state, WorkDirectoryKey));
            state.WorkDirectory = value.Value;
            state.Add(CreateRow(WorkDirectoryKey, value, ValueOrigin.Config, UpdateAndDownload, fix));
            if (!value.IsFound)
            {
                state.Add(CreateUnusedRow(InstallPackagesPathKey, "depends on 'WorkDirectory'"));
                return;
            }

            state.InstallPackagesPath = InstallPackageLayout.GetInstallPackagesDirectory(value.Value);
            state.Add(CreateRow(InstallPackagesPathKey,
                SourceValue.Found(state.InstallPackagesPath,
                    $"<WorkDirectory>{System.IO.Path.DirectorySeparatorChar}InstallPackages"),
                ValueOrigin.Default, EnvironmentUsage.None, null));
        }

        /// <summary>
        /// key must be one of the TemplatePlaceholders keys, or the dictionary lookup throws. A
        /// value equal to the shipped placeholder, in any letter case, counts as missing. Secret
        /// values appear only as the mask in the row.
        /// </summary>
        private static void ResolveDownloadSetting(ResolutionState state, string key, bool isSecret)
        {
            string configured = GetConfigValue(state, key);
            SourceValue value;
            if (configured == null)
            {
                value = SourceValue.Missing(ConfigSource, $"'{key}' is not set in sellezo.json");
            }
            else if (string.Equals(configured, TemplatePlaceholders[key], StringComparison.OrdinalIgnoreCase))
            {
                value = SourceValue.Missing(ConfigSource, $"'{key}' in sellezo.json is still the placeholder of the shipped file");
            }
            else
            {
                value = SourceValue.Found(isSecret ? MaskedValue : configured, ConfigSource);
            }

            state.Add(CreateRow(key, value, ValueOrigin.Config, EnvironmentUsage.Download, SetInConfig(key)));
        }

        /// <summary>
        /// Step order matters: site files come before anything that reads the site, and the engine
        /// before the connection string. Hosting also reads the site root and may read IIS once
        /// through the cached lookup. Each call builds fresh state, so one resolver can resolve
        /// several configurations.
        /// </summary>
        public ResolvedEnvironment Resolve(IInstallConfig installConfig)
        {
            ArgumentNullException.ThrowIfNull(installConfig);
            var state = new ResolutionState(installConfig);
            ResolveSiteFiles(state);
            ResolveVersion(state);
            ResolveDbEngineType(state);
            ResolveConnectionString(state);
            ResolveCurrentSchemaName(state);
            ResolveHosting(state);
            ResolveWorkDirectory(state);
            ResolveDownloadSetting(state, ProductKey, false);
            ResolveDownloadSetting(state, HubUserKey, false);
            ResolveDownloadSetting(state, HubPasswordKey, true);
            // WCConnectionTimeout bypasses the rows and passes straight into the result, or uses
            // the default when unset.
            return state.ToEnvironment(GetConfigValue(state, WCConnectionTimeoutKey) ?? DefaultWCConnectionTimeout);
        }
    }
}
