/*
 * Checks one download request against the downloader settings and holds what the run reads. Create
 * throws a DownloaderException with the first problem found: a source URL that is not configured,
 * not absolute or not HTTPS, a resource kit off the hub host, a retry or timeout setting out of
 * range, a sellezo.json value that is missing, an unknown product, DbEngineType or Locale, or no
 * hub login. The manifest source is the request's VersionsUrl, else the settings'
 * VersionManifestUrl; the product takes its spelling from the known product list.
 */
using Sellezo.Updater.Downloader.Naming;
using Sellezo.Updater.Downloader.Planning;
using Sellezo.Updater.Downloader.Transport;

namespace Sellezo.Updater.Downloader;

public sealed class DownloadEnvironment
{
    public string Product { get; private init; }
    public string DbEngineToken { get; private init; }
    public string Locale { get; private init; }
    public string ApplicationType { get; private init; }
    public string VersionsSource { get; private init; }
    public string CurrentVersion { get; private init; }
    public string TargetVersion { get; private init; }
    public string InstallPackagesDirectory { get; private init; }
    public HubCredentials HubCredentials { get; private init; }
    public bool SkipBinary { get; private init; }
    public bool SkipScenario { get; private init; }
    public bool SkipResKit { get; private init; }
    public bool SkipCumulativeScenarios { get; private init; }
    public bool ExtendProduct { get; private init; }
    public IReadOnlyList<string> SkipVersions { get; private init; }

    private static DownloaderException Fail(string message) => new(message);

    private static Uri CheckUrl(string key, string value, bool carriesCredentials)
    {
        if (string.IsNullOrWhiteSpace(value))
            throw Fail(DownloaderMessages.SettingNotConfigured(key));
        if (!Uri.TryCreate(value, UriKind.Absolute, out Uri? uri))
            throw Fail(DownloaderMessages.SettingNotAbsoluteUrl(key, value));
        if (uri.Scheme != Uri.UriSchemeHttps)
            throw Fail(carriesCredentials ? DownloaderMessages.HubUrlNotHttps(key, value) : DownloaderMessages.SourceUrlNotHttps(key, value));
        return uri;
    }

    private static void CheckRange(string key, int value, int minimum, int maximum)
    {
        if (value < minimum || value > maximum)
            throw Fail(DownloaderMessages.SettingOutOfRange(key, value, minimum, maximum));
    }

    private static string Required(string value, string key) =>
        string.IsNullOrWhiteSpace(value) ? throw Fail(DownloaderMessages.RequiredValueMissing(key)) : value.Trim();

    public static DownloadEnvironment Create(DownloadRequest request, DownloaderSettings settings)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(settings);

        Uri hub = CheckUrl("hubReleasesUrl", settings.HubReleasesUrl, true);
        CheckUrl("deliveryUrl", settings.DeliveryUrl, false);
        Uri resKit = CheckUrl("resKitUrl", settings.ResKitUrl, true);
        if (!string.Equals(resKit.Host, hub.Host, StringComparison.OrdinalIgnoreCase))
            throw Fail(DownloaderMessages.ResKitOffHub(settings.ResKitUrl, hub.Host));

        // A local path or a file: URI is read from disk; any other remote source must be HTTPS.
        bool fromRequest = !string.IsNullOrWhiteSpace(request.VersionsUrl);
        string versionsSource = fromRequest ? request.VersionsUrl.Trim() : settings.VersionManifestUrl;
        string versionsKey = fromRequest ? "VersionsUrl" : "versionManifestUrl";
        if (string.IsNullOrWhiteSpace(versionsSource))
            throw Fail(DownloaderMessages.SettingNotConfigured(versionsKey));
        if (VersionManifestSource.IsRemote(versionsSource) && !versionsSource.StartsWith("file:", StringComparison.OrdinalIgnoreCase))
            CheckUrl(versionsKey, versionsSource, false);

        CheckRange("maxAttempts", settings.MaxAttempts, 1, 100);
        CheckRange("initialRetryDelaySeconds", settings.InitialRetryDelaySeconds, 0, 300);
        CheckRange("responseTimeoutSeconds", settings.ResponseTimeoutSeconds, 1, 86400);
        CheckRange("readWriteTimeoutSeconds", settings.ReadWriteTimeoutSeconds, 1, 86400);

        string workDirectory = Required(request.WorkDirectory, "WorkDirectory");
        string requestedProduct = Required(request.Product, "Product");
        IReadOnlyList<string> products = KnownProducts.Load();
        if (!KnownProducts.TryGetCanonicalName(products, requestedProduct, out string? product))
            throw Fail(DownloaderMessages.UnknownProduct(requestedProduct, products));

        if (!DbEngineTokens.TryGetToken(Required(request.DbEngineType, "DbEngineType"), out string? dbEngineToken))
            throw Fail(DownloaderMessages.UnsupportedDbEngineType(request.DbEngineType, DbEngineTokens.SupportedTypes));

        string locale = Required(request.Locale, "Locale");
        if (!locale.All(char.IsAsciiLetter))
            throw Fail(DownloaderMessages.UnsupportedLocale(locale));

        if (string.IsNullOrEmpty(request.HubUser) || string.IsNullOrEmpty(request.HubPassword))
            throw Fail(DownloaderMessages.HubAuthorizationMissing);

        return new DownloadEnvironment
        {
            Product = product,
            DbEngineToken = dbEngineToken,
            Locale = locale,
            ApplicationType = request.ApplicationType,
            VersionsSource = versionsSource,
            CurrentVersion = request.CurrentVersion,
            TargetVersion = request.TargetVersion,
            InstallPackagesDirectory = InstallPackageLayout.GetInstallPackagesDirectory(workDirectory),
            HubCredentials = HubCredentials.Create(request.HubUser, request.HubPassword),
            SkipBinary = request.SkipBinary,
            SkipScenario = request.SkipScenario,
            SkipResKit = request.SkipResKit,
            SkipCumulativeScenarios = request.SkipCumulativeScenarios,
            ExtendProduct = request.ExtendProduct,
            SkipVersions = request.SkipVersions,
        };
    }

    /// <summary>
    /// Starts the run from an empty install packages folder, so no package of an earlier run is
    /// left beside the ones this run builds.
    /// </summary>
    public void PrepareWorkDirectory() => DownloaderFileSystem.RecreateDirectory(InstallPackagesDirectory);
}
