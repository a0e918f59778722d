/*
 * Clears one Redis database on every connected primary and reports what it could not reach or
 * flush. The connection is created lazily from the settings through RedisConnectionMapper and the
 * injected factory. Flushes run in parallel, and each failure is caught per node, so every node
 * gets its own warning with a ready redis-cli command to run by hand. Dispose drops the
 * connection, and the next use connects again.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using StackExchange.Redis;

namespace Sellezo.Updater
{
	public sealed class RedisClient : IRedisClient, IDisposable
	{
		private readonly RedisConnectionSettings _settings;
		/// <summary>
		/// Builds the connection from the mapped options. The one-argument constructor passes
		/// ConnectionMultiplexer.Connect.
		/// </summary>
		private readonly Func<ConfigurationOptions, IConnectionMultiplexer> _connectionFactory;
		private IConnectionMultiplexer _multiplexer;

		public static IUpdaterLogger Logger { get; set; } = new NoOpLogger();

		/// <summary>
		/// Created on first use, so mapping errors such as unsupported settings surface at the
		/// first call and not in the constructor.
		/// </summary>
		private IConnectionMultiplexer Multiplexer =>
			_multiplexer ??= _connectionFactory(RedisConnectionMapper.ToConfigurationOptions(_settings));

		public RedisClient(RedisConnectionSettings settings)
			: this(settings, options => ConnectionMultiplexer.Connect(options)) { }

		public RedisClient(
			RedisConnectionSettings settings,
			Func<ConfigurationOptions, IConnectionMultiplexer> connectionFactory) {
			_settings = settings ?? throw new ArgumentNullException(nameof(settings));
			_connectionFactory = connectionFactory ?? throw new ArgumentNullException(nameof(connectionFactory));
		}

		/// <summary>
		/// Replicas are excluded, so the flush is sent only to primaries that are connected.
		/// </summary>
		private IServer[] GetMasters() =>
			Multiplexer.GetServers().Where(server => server.IsConnected && !server.IsReplica).ToArray();

		/// <summary>
		/// Lists every disconnected server, primaries and replicas alike.
		/// </summary>
		private void WarnAboutUnreachableEndPoints() {
			var skipped = Multiplexer.GetServers()
				.Where(server => !server.IsConnected)
				.Select(server => server.EndPoint)
				.ToArray();

			if (skipped.Length == 0) {
				return;
			}

			Logger.WriteLineWarning("These Redis endpoints did not answer and were not cleared: " +
				string.Join(", ", skipped.Select(endPoint => endPoint.ToString())) + ".");
		}

		/// <summary>
		/// Any connected server will do, replica or primary. If none is connected, the message
		/// lists the configured endpoints.
		/// </summary>
		private IServer GetFirstReachableServer() =>
			Multiplexer.GetServers().FirstOrDefault(server => server.IsConnected)
				?? throw new InvalidOperationException(
					"No Redis server is reachable at " + string.Join(", ", _settings.EndPoints) + ".");

		/// <summary>
		/// Only these Redis errors become per-node reports. Any other exception still fails the
		/// whole WhenAll.
		/// </summary>
		private static bool IsReportableFlushFailure(Exception ex) =>
			ex is RedisException or RedisCommandException or RedisTimeoutException;

		/// <summary>
		/// Returns the error instead of throwing, so one failing node cannot hide the results of
		/// the others.
		/// </summary>
		private static async Task<Exception> FlushDatabaseAsync(IServer master, int database) {
			try {
				await master.FlushDatabaseAsync(database).ConfigureAwait(false);
				return null;
			} catch (Exception ex) when (IsReportableFlushFailure(ex)) {
				return ex;
			}
		}

		private string GetManualFlushCommand(EndPoint endPoint, int database) {
			string connection = GetManualFlushTarget(endPoint);
			string tls = _settings.UseTls ? " --tls" : string.Empty;
			string auth = _settings.Password.Length == 0
				? string.Empty : " -a <password from the site's redis connection string>";
			return $"redis-cli{connection}{tls}{auth} -n {database.ToString(CultureInfo.InvariantCulture)} flushdb";
		}

		/// <summary>
		/// With no endpoint given, the first configured one is used. With none configured, -h and
		/// -p are left out and redis-cli uses its own defaults.
		/// </summary>
		private string GetManualFlushTarget(EndPoint endPoint) {
			if (endPoint != null) {
				return $" -h {GetHost(endPoint)} -p {GetPort(endPoint)}";
			}

			if (_settings.EndPoints.Count == 0) {
				return string.Empty;
			}

			RedisEndPoint settingsEndPoint = _settings.EndPoints[0];
			return $" -h {settingsEndPoint.Host} -p {settingsEndPoint.Port}";
		}

		private static string GetHost(EndPoint endPoint) =>
			endPoint switch {
				DnsEndPoint dnsEndPoint => dnsEndPoint.Host,
				IPEndPoint ipEndPoint => ipEndPoint.Address.ToString(),
				_ => endPoint.ToString()
			};

		/// <summary>
		/// Endpoint types other than DNS and IP fall back to RedisEndPoint.DefaultPort.
		/// </summary>
		private static string GetPort(EndPoint endPoint) =>
			endPoint switch {
				DnsEndPoint dnsEndPoint => dnsEndPoint.Port.ToString(CultureInfo.InvariantCulture),
				IPEndPoint ipEndPoint => ipEndPoint.Port.ToString(CultureInfo.InvariantCulture),
				_ => RedisEndPoint.DefaultPort.ToString(CultureInfo.InvariantCulture)
			};

		/// <summary>
		/// Returns true only if every connected primary was flushed. With three primaries and one
		/// failure, it logs "2 of 3 node(s)" and returns false.
		/// </summary>
		public bool ClearRedisCache() {
			int database = _settings.DatabaseIndex;
			IServer[] masters = GetMasters();
			WarnAboutUnreachableEndPoints();

			if (masters.Length == 0) {
				Logger.WriteLineWarning("Redis cache was not cleared: no master node was reachable. " +
					$"Please run '{GetManualFlushCommand(null, database)}' manually.");
				return false;
			}

			// Blocks until all flushes finish. WhenAll keeps the order of masters, so
			// failures[index] belongs to masters[index].
			Exception[] failures = Task.WhenAll(masters.Select(master => FlushDatabaseAsync(master, database)))
				.GetAwaiter().GetResult();
			var failedEndPoints = new List<EndPoint>();

			for (int index = 0; index < masters.Length; index++) {
				if (failures[index] == null) {
					continue;
				}

				EndPoint endPoint = masters[index].EndPoint;
				failedEndPoints.Add(endPoint);
				Logger.WriteLineWarning($"Redis cache was not cleared on '{endPoint}': {failures[index].Message}. " +
					$"Please run '{GetManualFlushCommand(endPoint, database)}' manually.");
			}

			int successfulCount = masters.Length - failedEndPoints.Count;
			string scope = $"{successfulCount.ToString(CultureInfo.InvariantCulture)} of " +
				$"{masters.Length.ToString(CultureInfo.InvariantCulture)} node(s)";
			if (failedEndPoints.Count == 0) {
				Logger.WriteLineInfo($"Redis cache was cleared successfully on {scope}.");
				return true;
			}

			Logger.WriteLineWarning($"Redis cache was cleared on {scope}.");
			return false;
		}

		/// <summary>
		/// Returns null when the server reports no version.
		/// </summary>
		public string GetVersionString() => GetFirstReachableServer().Version?.ToString();

		/// <summary>
		/// Clearing the field lets a later call reconnect through the factory.
		/// </summary>
		public void Dispose() {
			_multiplexer?.Dispose();
			_multiplexer = null;
		}
	}
}
