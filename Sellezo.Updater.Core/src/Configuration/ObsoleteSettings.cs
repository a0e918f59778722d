/*
 * Names the sellezo.json settings that earlier updaters read and this one ignores: the database,
 * Redis, hosting and path values now come from the site's own files or from other settings. A key
 * left in sellezo.json, even with an empty value, is listed with where its value comes from now.
 */
namespace Sellezo.Updater.Configuration
{
	using System.Linq;

	public static class ObsoleteSettings
	{
		private const string SiteFiles = "the site's files";
		private const string SiteConnectionString = "the site's connection string";
		private const string SiteRedisConnectionString = "the site's 'redis' connection string";
		private const string SiteHosting = "the site's hosting";

		private static readonly (string Key, string ReadFrom)[] Settings =
		{
			("InstallPackagesPath", "'WorkDirectory'"),
			("ApplicationType", SiteFiles),
			("CurrentSchemaName", SiteFiles),
			("DbServer", SiteConnectionString),
			("Database", SiteConnectionString),
			("UserName", SiteConnectionString),
			("Password", SiteConnectionString),
			("RedisServer", SiteRedisConnectionString),
			("RedisPort", SiteRedisConnectionString),
			("RedisDB", SiteRedisConnectionString),
			("RedisPassword", SiteRedisConnectionString),
			("WebServer", "the machine the updater runs on"),
			("Site", SiteHosting),
			("ApplicationPool", SiteHosting),
		};

		/// <summary>
		/// Returns null when sellezo.json holds none of the obsolete settings.
		/// </summary>
		public static string GetWarning(IInstallConfig installConfig)
		{
			string[] found = Settings
				.Where(setting => installConfig[setting.Key] != null)
				.Select(setting => $"'{setting.Key}' (read from {setting.ReadFrom})")
				.ToArray();
			return found.Length == 0
				? null
				: "These settings in sellezo.json are no longer used and are ignored: " + string.Join(", ", found) +
				  ". Remove them from sellezo.json; to connect with other credentials, set 'ConnectionString'.";
		}
	}
}
