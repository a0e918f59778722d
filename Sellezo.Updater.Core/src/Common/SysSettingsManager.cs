/*
 * Reads, inserts and deletes rows in the SysSettings table by code. Each query is built by
 * formatting the escaped code into a SQL literal and is run through the site's repository;
 * BackupManager uses these methods for its rollback marker.
 */
namespace Sellezo.Updater.Common;

using System;
using Sellezo.Updater.Configuration;

public static class SysSettingsManager
{
	private static string GetSysSettingQueryTemplate => @"select ""Code"" from ""SysSettings"" where ""Code"" = '{0}'";

	/// <summary>
	/// Sets only the code and a Boolean value type; other columns take their database defaults.
	/// </summary>
	private static string CreateSysSettingQueryTemplate =>
		@"insert into ""SysSettings"" (""Code"", ""ValueTypeName"") values ('{0}', 'Boolean')";

	private static string DeleteSysSettingQueryTemplate => @"delete from ""SysSettings"" where ""Code"" = '{0}'";

	/// <summary>
	/// Doubles single quotes so the code stays inside the literal: a'b becomes a''b; null stays
	/// null.
	/// </summary>
	private static string EscapeSqlLiteral(string value) => value?.Replace("'", "''");

	public static string GetSysSetting(ISiteInfo siteInfo, string sysSettingCode)
	{
		object result = siteInfo.DbRepository.ExecuteScalarSql(string.Format(GetSysSettingQueryTemplate, EscapeSqlLiteral(sysSettingCode)));

		// Returns the matched code, or an empty string when no row exists.
		return result?.ToString() ?? string.Empty;
	}

	public static string CreateSysSetting(ISiteInfo siteInfo, string sysSettingCode)
	{
		object result = siteInfo.DbRepository.ExecuteScalarSql(string.Format(CreateSysSettingQueryTemplate, EscapeSqlLiteral(sysSettingCode)));

		// An insert without a returned row gives a null scalar, so the result is then an empty
		// string.
		return result?.ToString() ?? string.Empty;
	}

	public static string DeleteSysSetting(ISiteInfo siteInfo, string sysSettingCode)
	{
		object result = siteInfo.DbRepository.ExecuteScalarSql(string.Format(DeleteSysSettingQueryTemplate, EscapeSqlLiteral(sysSettingCode)));

		return result?.ToString() ?? string.Empty;
	}
}
