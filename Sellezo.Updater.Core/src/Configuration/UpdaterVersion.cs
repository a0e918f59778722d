/*
 * Compares the running tool's version with a version read from a remote text file, and stops or
 * warns when the local one is older. Logger, FeatureProvider and both resolver delegates are
 * static and replaceable, so they must be set before CheckVersion runs.
 */
namespace Sellezo.Updater.Configuration;

using Sellezo.Updater.Exceptions;
using System;
using System.Net.Http;
using System.Reflection;

public static class UpdaterVersion
{
	public static IUpdaterLogger Logger { get; set; } = new NoOpLogger();

	public static IFeatureProvider FeatureProvider { get; set; } = new NoOpFeatureProvider();

	/// <summary>
	/// Default resolver: the version of the executing assembly. Embedders can override this
	/// delegate at runtime to read from their own metadata source.
	/// </summary>
	public static Func<Version> GetLocalVersion { get; set; } = () => Assembly.GetExecutingAssembly().GetName().Version;

	/// <summary>
	/// Remote URL of the version manifest (a single-line file whose content is one <see cref="Version"/>
	/// string). Empty by default.
	/// </summary>
	public static Func<string> GetRemoteVersionUrl { get; set; } = () => string.Empty;

	public static void CheckVersion()
	{
		// Read outside the try, so a failure here propagates instead of becoming a warning.
		Version localVersion = GetLocalVersion.Invoke();
		try
		{
			Version remoteVersion = GetRemoteVersion();
			if (localVersion >= remoteVersion)
			{
				return; // already up to date with the published manifest
			}

			string message =
				"Updater version is outdated.\n " +
				$"Your current Updater version is '{localVersion}'.\n" +
				$"A newer Updater version '{remoteVersion}' is available and is required to continue the update.\n" +
				"Please download the latest Updater.zip, unpack it to a new folder, copy your sellezo.json there, and then run the update again from that folder.";
			// With the feature off the run stops; with it on the same text is only logged.
			if (!FeatureProvider.GetFeature("AllowOutdatedUpdater"))
			{
				throw new OutdatedUpdaterException("Error: '" + message + "'");
			}

			Logger.WriteLineWarning(message);
		}
		catch (OutdatedUpdaterException)
		{
			// Rethrown so the catch-all below cannot turn the stop into a warning.
			throw;
		}
		catch
		{
			// Any failure to fetch or parse the remote version only warns and lets the update
			// continue.
			Logger.WriteLineWarning("Can’t check for the latest version of the Updater");
		}
	}

	private static Version GetRemoteVersion()
	{
		string url = GetRemoteVersionUrl.Invoke();
		using var httpClient = new HttpClient();
		// Blocks on the request; the body is trimmed so a trailing newline does not break parsing.
		return Version.Parse(httpClient.GetStringAsync(url).GetAwaiter().GetResult().Trim());
	}
}
