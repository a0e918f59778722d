/*
 * Maps a database engine name to a concrete repository built on the given connection string,
 * always with a null statement timeout. MsSQL and MsSQLEnt share one repository type, and any
 * parsed engine value without its own arm raises EnumException carrying the original name.
 */
using Sellezo.Updater.Exceptions;

namespace Sellezo.Updater.DbRepositories;

public static class DbRepositoryFactory
{
    /// <summary>
    /// Get repository
    /// </summary>
    /// <param name="dbEngine">DbEngine: MsSQL / Oracle / PostgreSQL</param>
    /// <param name="ConnectionString">Connection string to database</param>
    /// <returns></returns>
    /// <exception cref="EnumException"></exception>
    public static BaseDbRepository GetRepository(string dbEngine, string ConnectionString)
    {
        var dbEngineType = ExtendedEnum.GetValue<DbEngineType>(dbEngine);
        return dbEngineType switch
        {
            DbEngineType.MsSQL or DbEngineType.MsSQLEnt
                => new MsSqlDbRepository(ConnectionString, null),
            DbEngineType.Oracle
                => new OracleSqlDbRepository(ConnectionString, null),
            DbEngineType.PostgreSQL
                => new PostgreSqlDbRepository(ConnectionString, null),
            _ => throw new EnumException<DbEngineType>(dbEngine),
        };
    }
}
