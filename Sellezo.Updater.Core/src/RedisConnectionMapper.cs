/*
 * Turns validated Redis settings into StackExchange.Redis connection options and refuses settings
 * marked unsupported.
 */
using System;
using StackExchange.Redis;

namespace Sellezo.Updater
{
	public static class RedisConnectionMapper
	{
		///<summary>
		/// Translates validated Sellezo configuration into StackExchange.Redis configuration. DefaultDatabase is an
		/// intentional difference from Sellezo CacheDbUtility: we select the database explicitly, without assuming
		/// that an existing CLIENT SETINFO can be used.
		///</summary>
		public static ConfigurationOptions ToConfigurationOptions(RedisConnectionSettings settings) {
			ArgumentNullException.ThrowIfNull(settings);
			if (!settings.IsSupported) {
				throw new NotSupportedException("Can't connect to Redis: " + settings.UnsupportedReason + ".");
			}

			// AllowAdmin is required for the library to send FLUSHDB. AbortOnConnectFail makes
			// Connect throw when no endpoint can be reached at start.
			var options = new ConfigurationOptions {
				AllowAdmin = true,
				AbortOnConnectFail = true,
				Ssl = settings.UseTls
			};

			foreach (var endPoint in settings.EndPoints) {
				options.EndPoints.Add(endPoint.Host, endPoint.Port);
			}

			// An empty password means no AUTH is sent.
			if (settings.Password.Length > 0) {
				options.Password = settings.Password;
			}

			// In any other case the library's default database stays, and ClearRedisCache passes
			// DatabaseIndex explicitly anyway.
			if (settings.Topology == RedisTopology.Standalone && settings.DeclaredDatabase.HasValue) {
				options.DefaultDatabase = settings.DatabaseIndex;
			}

			// A client certificate is loaded only when a path is configured.
			if (settings.CertificatePath != null) {
				options.SetUserPfxCertificate(settings.CertificatePath, settings.CertificatePassword);
			}

			return options;
		}
	}
}
