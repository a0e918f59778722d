/*
 * Checks the Redis server version against the expected one and builds Redis connection strings
 * from the site's Redis settings. The template variant emits placeholder tokens instead of real
 * values, and both variants add a password entry only when one is set.
 */
using System;
using Sellezo.Updater;

namespace Sellezo.Updater.Prerequisites
{
	public class Redis : BasePrerequisite
	{
		public RedisVersion ActualVersion { get; set; }
		public RedisVersion ExpectedVersion { get; set; }

		public Redis(string expectedVersion, ISiteInfo siteInfo) : base(expectedVersion, siteInfo)
		{
			// The actual version is fetched during construction, before Check runs.
			this.ActualVersion = RedisVersion.GetActualVersion(siteInfo);
			this.ExpectedVersion = new RedisVersion(expectedVersion);
		}

		/// <summary>
		/// Passes when the actual version is the same or newer; an unknown actual version compares
		/// as lower and fails.
		/// </summary>
		public override bool Check()
			=> this.ActualVersion.CompareTo(this.ExpectedVersion) >= 0;

		public override string ToString()
			=> $"Redis server version: expected '{ExpectedVersion}', actual '{ActualVersion}'";

		public static string GetConnectionString(ISiteInfo siteInfo)
		{
			var result = $"host={siteInfo.RedisConnection.Host}; db={siteInfo.RedisConnection.Database}; port={siteInfo.RedisConnection.Port}; timeout=20; maxReadPoolSize=250; maxWritePoolSize=250; ";
			if (!string.IsNullOrEmpty(siteInfo.RedisConnection.Password))
			{
				result += $"password={siteInfo.RedisConnection.Password}; ";
			}

			return result;
		}

		public static string GetConnectionStringTemplate(ISiteInfo siteInfo)
		{
			var result = $"host=#RedisServer#; db=#RedisDB#; port=#RedisPort#; timeout=20; maxReadPoolSize=250; maxWritePoolSize=250; ";
			if (!string.IsNullOrEmpty(siteInfo.RedisConnection.Password))
			{
				result += $"password=#RedisPassword#; ";
			}

			return result;
		}
	}
}
