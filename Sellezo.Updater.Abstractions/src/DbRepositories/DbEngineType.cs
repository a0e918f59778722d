/*
 * Lists the database engines the updater tells apart for a site.
 */
namespace Sellezo.Updater.DbRepositories
{
    public enum DbEngineType
    {
        MsSql,
        AzureSql,
        Oracle,
        PostgreSql
    }
}
