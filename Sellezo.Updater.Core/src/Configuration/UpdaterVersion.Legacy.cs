/*
 * Compares the running updater's version with one fetched over HTTP, and stops an outdated updater
 * unless the "AllowOutdatedUpdater" feature is on. The local version, the remote URL, the logger
 * and the feature provider are all replaceable static hooks. Any failure to fetch or parse the
 * remote version only logs a warning.
 */
using System.Reflection;
using System.Net.Http;
using System;
using Sellezo.Updater.Exceptions;

namespace Sellezo.Updater.Configuration
{
	public static class UpdaterVersion
	{
		public static IUpdaterLogger Logger { get; set; } = new NoOpLogger();

		public static IFeatureProvider FeatureProvider { get; set; } = new NoOpFeatureProvider();

		public static Func<Version> GetLocalVersion { get; set; } = new(() =>
			Assembly.GetExecutingAssembly().GetName().Version);

		public static Func<string> GetRemoteVersionUrl { get; set; } = new(() => string.Empty);

		public static void CheckVersion()
		{
			var localVersion = GetLocalVersion();

			try
			{
				var latestVersion = GetRemoteVersion();
				// An equal or newer local version passes silently. Versions compare by component,
				// so 1.2.10 is greater than 1.2.9.
				if (localVersion >= latestVersion)
				{
					return;
				}

				var warningMessage = $"Updater version is outdated.\n " +
					$"Your current Updater version is '{localVersion}'.\n" +
					$"A newer Updater version '{latestVersion}' is available and is required to continue the update.\n" +
					"Please download the latest Updater.zip, unpack it to a new folder, copy your sellezo.json there, and then run the update again from that folder.";

				if (!FeatureProvider.GetFeature("AllowOutdatedUpdater"))
				{
					throw new OutdatedUpdaterException($"Error: '{warningMessage}'");
				}

				Logger.WriteLineWarning(warningMessage);
			}
			catch (OutdatedUpdaterException)
			{
				// This rethrow keeps the general catch below from turning the outdated-version
				// error into a mere warning.
				throw;
			}
			catch (Exception)
			{
				Logger.WriteLineWarning("Can’t check for the latest version of the Updater");
			}
		}

		private static Version GetRemoteVersion()
		{
			var versionUrl = GetRemoteVersionUrl();

			using var client = new HttpClient();

			// Blocks on the async request. The trimmed response body must parse as a version such
			// as 1.4.2, or Version.Parse throws and CheckVersion logs a warning.
			var awaiter = client.GetStringAsync(versionUrl).GetAwaiter();
			return Version.Parse(awaiter.GetResult().Trim());
		}
	}
}
