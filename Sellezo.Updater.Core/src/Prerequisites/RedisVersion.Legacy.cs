/*
 * Wraps a Redis server version for display and ordering; a null version prints as the
 * not-available marker and compares below any other, which makes a Redis check fail.
 */
using System;
using Sellezo.Updater;

namespace Sellezo.Updater.Prerequisites
{
	public partial class RedisVersion : IComparable
	{
		private string _versionString;
		private Version Version { get; set; }

		public RedisVersion(Version version)
		{
			this._versionString = version?.ToString() ?? BasePrerequisite.notAvailableVersion;
			this.Version = version;
		}

		public override string ToString()
		{
			return this._versionString;
		}

		public int CompareTo(object obj)
		{
			return this.Version?.CompareTo((obj as RedisVersion)?.Version) ?? -1;
		}

		public static RedisVersion GetActualVersion(ISiteInfo siteInfo)
		{
			var versionString = RedisExecutor.GetVersionString(siteInfo);
			return new RedisVersion(versionString);
		}
	}
}
