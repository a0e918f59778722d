/*
 * Shared base for database prerequisites: copies the connection string, engine type and repository
 * from the site at construction, and offers helpers that subclasses call to validate the
 * connection string and read scalar version values.
 */
using System;
using Sellezo.Updater.DbRepositories;
using Sellezo.Updater.Exceptions;
using System.Data.Common;
using Sellezo.Updater;

namespace Sellezo.Updater.Prerequisites
{
	public class Database : BasePrerequisite
	{
		public int ActualRelease { get; set; }
		public int ActualProductLevel { get; set; }
		public int ExpectedRelease { get; set; }
		public int ExpectedProductLevel { get; set; }

		public string ConnectionString { get; }
		public IDbRepository DbRepository { get; set; }

		public Database(string expectedVersion, ISiteInfo siteInfo) : base(expectedVersion, siteInfo)
		{
			this.ConnectionString = _siteInfo.ConnectionString;
			this.DbEngineType = _siteInfo.DbEngineType;
			DbRepository = _siteInfo.DbRepository;
		}


		public override bool Check()
		{
			// Throws; the database subclasses shown override Check.
			throw new NotImplementedException();
		}

		protected string ReadVersion(string sql)
		{
			var result = DbRepository.ExecuteScalarSql(sql).ToString();
			return string.IsNullOrWhiteSpace(result) ? notAvailableVersion : result;
		}

		public void CheckConnectionString<T>() where T : DbConnectionStringBuilder
		{
			try
			{
				// Assigning ConnectionString makes the builder parse it, so a malformed string
				// fails here and is rethrown as ConnectionStringException with the original
				// message.
				T connectionString = (T)Activator.CreateInstance(typeof(T));
				connectionString.ConnectionString = ConnectionString;
			}
			catch (Exception e)
			{
				throw new ConnectionStringException(e.Message);
			}
		}
	}
}
