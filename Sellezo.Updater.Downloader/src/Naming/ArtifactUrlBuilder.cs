/*
 * Derives artifact names and locations from settings and the step being downloaded. An update
 * package is named from version, product, the update-pack marker, DB engine token, locale and, for
 * .NET application types only, a suffix chosen by version. It is placed under a per-version folder
 * of the hub releases base URL. A scenario archive is named from a token and the DB engine token
 * and placed under a fixed scenarios folder of the delivery base URL. Trailing slashes are trimmed
 * from both bases once at construction, so every join inserts exactly one slash.
 */
using Sellezo.Updater.Configuration;

namespace Sellezo.Updater.Downloader.Naming;

/// <summary>
/// Builds an update package file name and an absolute URL for each platform artifact.
/// </summary>
public sealed class ArtifactUrlBuilder
{
    private const string UpdatePackType = "UpdatePack";
    private const string UpdateScenariosFolder = "UpdateScenarios";

    // The suffix a .NET update package carries in its file name: packages before
    // NetSuffixSince keep the Core marker, later ones carry the .NET marker.
    private const string NetCoreSuffix = "NetCore";
    private const string NetSuffix = "Net";

    private static readonly Version NetSuffixSince = new(8, 0, 9);

    private readonly string _hubReleasesUrl;
    private readonly string _deliveryUrl;

    /// <summary>
    /// Gets the ResKit ZIP URL.
    /// </summary>
    public string ResKitUrl { get; }

    /// <summary>
    /// Initializes a new instance of the <see cref="ArtifactUrlBuilder"/> class.
    /// </summary>
    /// <param name="settings">The downloader settings.</param>
    public ArtifactUrlBuilder(DownloaderSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);

        // A base such as ".../releases/" becomes ".../releases", so GetUpdatePackUrl("8.1.2",
        // name) yields ".../releases/8.1.2/name".
        _hubReleasesUrl = settings.HubReleasesUrl.TrimEnd('/');
        _deliveryUrl = settings.DeliveryUrl.TrimEnd('/');
        // Stored unchanged, unlike the two base URLs.
        ResKitUrl = settings.ResKitUrl;
    }

    private static bool IsNetApplicationType(string applicationType)
    {
        // An unrecognized or empty type name yields false, so such applications get no suffix.
        return EnumNames.TryParse<ApplicationType>(applicationType, out ApplicationType type)
            && type is ApplicationType.NetCore or ApplicationType.Net6 or ApplicationType.Net;
    }

    /// <summary>
    /// Resolves the "Net" or "NetCore" file-name suffix a .NET application type carries in its
    /// update package, or null for a non-.NET application.
    /// </summary>
    /// <param name="applicationType">The persisted application type.</param>
    /// <param name="version">The platform version being installed.</param>
    public static string? GetApplicationTypeSuffix(string applicationType, Version version)
    {
        ArgumentNullException.ThrowIfNull(version);

        if (!IsNetApplicationType(applicationType))
            return null;

        return version >= NetSuffixSince ? NetSuffix : NetCoreSuffix;
    }

    /// <summary>
    /// Builds the update package file name from its named inputs, mirroring Sellezo:
    /// version_product_UpdatePack_dbengine_locale[_suffix].zip.
    /// </summary>
    /// <param name="version">The full platform version.</param>
    /// <param name="product">The canonical product name.</param>
    /// <param name="dbEngineToken">The update package file-name DB engine token.</param>
    /// <param name="locale">The localization locale token.</param>
    /// <param name="applicationType">
    /// The persisted application type, whose .NET/.NET Core member determines the suffix.
    /// </param>
    public static string GetUpdatePackFileName(
        string version,
        string product,
        string dbEngineToken,
        string locale,
        string applicationType)
    {
        // Example: version 8.1.2, product P, token MSSQL, locale en-US and a NET type give
        // "8.1.2_P_UpdatePack_MSSQL_en-US_Net.zip". Without a .NET type the last segment is
        // absent.
        List<string> parts = [version, product, UpdatePackType, dbEngineToken, locale];

        // Version.Parse runs before the type check inside GetApplicationTypeSuffix, so a malformed
        // version throws even when no suffix would be added.
        if (GetApplicationTypeSuffix(applicationType, Version.Parse(version)) is { } suffix)
            parts.Add(suffix);

        return string.Join("_", parts) + ".zip";
    }

    /// <summary>
    /// Builds a scenario file name.
    /// </summary>
    /// <param name="scenarioToken">The version or product identifier for the scenario file name.</param>
    /// <param name="dbEngineToken">The update package file-name DB engine token.</param>
    /// <returns>The scenario ZIP file name.</returns>
    public static string GetScenarioFileName(string scenarioToken, string dbEngineToken)
    {
        // Example: token 8.1.0 and MSSQL give "8.1.0-MSSQL.zip", which GetScenarioUrl places at
        // the delivery base under UpdateScenarios/.
        return scenarioToken + "-" + dbEngineToken + ".zip";
    }

    /// <summary>
    /// Gets the absolute update package URL for a version.
    /// </summary>
    /// <param name="version">The platform version path segment.</param>
    /// <param name="fileName">The package file name to append to the version path segment.</param>
    /// <returns>The package URL.</returns>
    public string GetUpdatePackUrl(string version, string fileName) => $"{_hubReleasesUrl}/{version}/{fileName}";

    /// <summary>
    /// Gets the absolute scenario URL.
    /// </summary>
    /// <param name="scenarioToken">The version or product identifier for the scenario file name.</param>
    /// <param name="dbEngineToken">The update package file-name DB engine token.</param>
    /// <returns>The direct scenario URL.</returns>
    public string GetScenarioUrl(string scenarioToken, string dbEngineToken) =>
        $"{_deliveryUrl}/{UpdateScenariosFolder}/{GetScenarioFileName(scenarioToken, dbEngineToken)}";
}
