/*
 * Reaches the site's Redis for the rest of the updater, with a new client for each call that is
 * disposed afterwards. By default the client talks to Redis through StackExchange.Redis with the
 * site's 'redis' connection string; the UseRedisCli feature switches to the redis-cli and
 * redis-server executables. A version that cannot be read throws to the prerequisite check, while
 * a cache that cannot be cleared is only reported, so the update still restores and restarts the
 * site.
 */
using System;

namespace Sellezo.Updater;

public static class RedisExecutor
{
	public static IUpdaterLogger Logger { get; set; } = new NoOpLogger();

	public static Func<string, bool> GetFeature { get; set; } = featureFlag => false;

	private static IRedisClient CreateClient(ISiteInfo siteInfo) =>
		GetFeature("UseRedisCli") ? new RedisProcessClient(siteInfo) : new RedisClient(siteInfo.RedisConnection);

	public static string GetVersionString(ISiteInfo siteInfo)
	{
		using IRedisClient client = CreateClient(siteInfo);
		return client.GetVersionString();
	}

	/// <summary>
	/// Returns whether the cache was cleared; the client reports partial failures itself.
	/// </summary>
	public static bool ClearRedisCache(ISiteInfo siteInfo)
	{
		try
		{
			using IRedisClient client = CreateClient(siteInfo);
			return client.ClearRedisCache();
		}
		catch (Exception ex)
		{
			Logger.WriteLineWarning($"Redis cache was not cleared ({ex.Message}); please clear it manually.");
			return false;
		}
	}
}
