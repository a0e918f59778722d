/*
 * Maps an engine name to a repository with no command timeout; an AzureSql engine gets the SQL
 * Server repository, and any value outside the listed cases throws EnumException.
 */
using Sellezo.Updater.Exceptions;

namespace Sellezo.Updater.DbRepositories;

public static class DbRepositoryFactory
{
	public static BaseDbRepository GetRepository(string dbEngine, string ConnectionString)
	{
		DbEngineType engineType = ExtendedEnum.GetValue<DbEngineType>(dbEngine);

		return engineType switch
		{
			DbEngineType.MsSql or DbEngineType.AzureSql => new MsSqlDbRepository(ConnectionString, null),
			DbEngineType.Oracle => new OracleSqlDbRepository(ConnectionString, null),
			DbEngineType.PostgreSql => new PostgreSqlDbRepository(ConnectionString, null),
			_ => throw new EnumException<DbEngineType>(dbEngine)
		};
	}
}
