/*
 * Reads, inserts and deletes PostgreSQL "SysSettings" rows by code. Each statement is built by
 * formatting the code into a quoted literal and is run through the site's
 * DbRepository.ExecuteScalarSql. Each method returns the scalar result as text, or an empty string
 * when the result is null.
 */
namespace Sellezo.Updater.Common
{
	public static class SysSettingsManager
	{
		private static string GetSysSettingQueryTemplate {
			get =>
				// language=postgresql
				"select \"Code\" from \"SysSettings\" where \"Code\" = '{0}'";
		}

		private static string CreateSysSettingQueryTemplate
		{
			get =>
				// language=postgresql
				"insert into \"SysSettings\" (\"Code\", \"ValueTypeName\") values ('{0}', 'Boolean')";
		}

		private static string DeleteSysSettingQueryTemplate
		{
			get =>
				// language=postgresql
				"delete from \"SysSettings\" where \"Code\" = '{0}'";
		}

		private static string EscapeSqlLiteral(string value)
		{
			// Doubles each single quote so the code stays inside its quoted literal, for example
			// a'b becomes a''b. A null code stays null.
			return value?.Replace("'", "''");
		}

		public static string GetSysSetting(ISiteInfo siteInfo, string sysSettingCode)
		{
			// The query selects the Code column, so the result is the code itself when the row
			// exists and an empty string otherwise.
			return (siteInfo.DbRepository.ExecuteScalarSql(string.Format(GetSysSettingQueryTemplate, EscapeSqlLiteral(sysSettingCode))))?.ToString() ?? string.Empty;
		}

		public static string CreateSysSetting(ISiteInfo siteInfo, string sysSettingCode)
		{
			return (siteInfo.DbRepository.ExecuteScalarSql(string.Format(CreateSysSettingQueryTemplate, EscapeSqlLiteral(sysSettingCode))))?.ToString() ?? string.Empty;
		}

		public static string DeleteSysSetting(ISiteInfo siteInfo, string sysSettingCode)
		{
			return (siteInfo.DbRepository.ExecuteScalarSql(string.Format(DeleteSysSettingQueryTemplate, EscapeSqlLiteral(sysSettingCode))))?.ToString() ?? string.Empty;
		}
	}
}
