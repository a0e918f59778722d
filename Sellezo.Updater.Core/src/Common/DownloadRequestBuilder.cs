/*
 * Fills a DownloadRequest from two sources: facts about the installed site from
 * ResolvedEnvironment, and user choices from the install config. With BaseInstallConfig, missing
 * keys come through the indexer as null, so the matching request fields stay null instead of
 * failing.
 */
namespace Sellezo.Updater.Common;

using System;
using Sellezo.Updater.Configuration;
using Sellezo.Updater.Downloader;
using Sellezo.Updater.SiteEnvironment;

/// <summary>
/// Builds a <see cref="DownloadRequest"/> from the install config and the site's already-resolved
/// <see cref="ResolvedEnvironment"/>. Both collaborators are required.
/// </summary>
public static class DownloadRequestBuilder
{
	/// <summary>
	/// Only text that bool.TryParse accepts as true, such as "true" or "True", sets a flag; a
	/// missing key, "yes" or "1" gives false.
	/// </summary>
	private static bool GetFlag(IInstallConfig installConfig, string key) =>
		bool.TryParse(installConfig[key], out bool value) && value;

	public static DownloadRequest Build(IInstallConfig installConfig, ResolvedEnvironment environment, bool extendProduct)
	{
		ArgumentNullException.ThrowIfNull(installConfig);
		ArgumentNullException.ThrowIfNull(environment);

		return new DownloadRequest
		{
			WorkDirectory = environment.WorkDirectory,
			Product = installConfig[SellezoFeature.Product],
			DbEngineType = environment.DbEngineType,
			ApplicationType = environment.ApplicationType?.ToString(),
			CurrentVersion = environment.Version,
			TargetVersion = installConfig[SellezoFeature.TargetVersion],
			SkipVersions = installConfig.GetValues(SellezoFeature.SkipVersions) ?? Array.Empty<string>(),
			Locale = installConfig[SellezoFeature.Locale],
			HubUser = installConfig[SellezoFeature.HubUser],
			HubPassword = installConfig[SellezoFeature.HubPassword],
			SkipBinary = GetFlag(installConfig, SellezoFeature.SkipBinary),
			SkipScenario = GetFlag(installConfig, SellezoFeature.SkipScenario),
			SkipResKit = GetFlag(installConfig, SellezoFeature.SkipResKit),
			SkipCumulativeScenarios = GetFlag(installConfig, SellezoFeature.SkipCumulativeScenarios),
			ExtendProduct = extendProduct,
			VersionsUrl = installConfig[SellezoFeature.VersionsUrl]
		};
	}
}
