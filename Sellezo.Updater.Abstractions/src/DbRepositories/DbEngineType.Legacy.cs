/*
 * Enumerates four database engine kinds: MsSql, AzureSql, Oracle and PostgreSql.
 */
namespace Sellezo.Updater.DbRepositories;

public enum DbEngineType
{
	MsSql,
	AzureSql,
	Oracle,
	PostgreSql
}
