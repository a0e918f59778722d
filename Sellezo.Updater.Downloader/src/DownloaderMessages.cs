/*
 * Builds the text of every console line the downloader writes, from stage banners and step headers
 * to warnings and "ERROR:" lines. Messages without parameters are expression-bodied properties
 * that return the same literal on each read, while parameterised ones interpolate their arguments
 * into a fixed template. The package builder logs the download messages for each artifact in stage
 * order, and the update downloader logs step headers and cleanup warnings. No member holds state,
 * so any message can be built in any order and from any thread.
 */
using Sellezo.Updater;
using System.Collections.Generic;

namespace Sellezo.Updater.Downloader;

/// <summary>
/// Console messages emitted by the Downloader. Messages with parameters are
/// built by methods; plain properties cover messages without parameters.
/// </summary>
public static class DownloaderMessages
{
    /// <summary>
    /// Logged by the package builder after the "Get-InstallPackage" line and before the indented
    /// uri line of the binaries download.
    /// </summary>
    public static string DownloadingInstallPackageStage => "Downloading InstallPackage stage";

    /// <summary>
    /// Opens the scenario download. The scenario URL follows through GetScenario.
    /// </summary>
    public static string DownloadingScenarioStage => "Downloading scenario stage";

    /// <summary>
    /// Opens the resource kit download, which then logs its URL twice, through GetResKit and
    /// ResKitUri.
    /// </summary>
    public static string DownloadingResKitStage => "Downloading ResKit stage";

    public static string BuildStepScenarios => "Build step-scenarios";

    public static string BuildCumulativeScenarios => "Build cumulative scenarios";

    /// <summary>
    /// Fixed text with no parameters, so the wording does not depend on which credential value is
    /// missing.
    /// </summary>
    public static string HubAuthorizationMissing => "ERROR: Input Nexus hub authorization data to continue the download";

    public static string HubLoginFailure => "Login failure in Hub. Kindly reach out to our support team for assistance.";

    /// <summary>
    /// A warning rather than an error: the download goes on, only without comparing the received
    /// length against an expected size.
    /// </summary>
    public static string ContentLengthMissing => "Warning: server did not report Content-Length, size validation skipped";

    public static string OperationTimedOut => "The operation has timed out.";

    public static string CurrentVersionMissing => "ERROR: The current version is not specified. Set 'Version' in sellezo.json.";

    /// <summary>
    /// Gives "True" or "False" from the framework's bool constants, so the flags in
    /// SkipCumulativeScenarios and ScenarioExistence always use this fixed spelling.
    /// </summary>
    static string FormatBool(bool value) => value ? bool.TrueString : bool.FalseString;

    public static string GetInstallPackage(string fileName) => $"Get-InstallPackage: {fileName}";

    /// <summary>
    /// The leading tab indents the URL under the preceding "Get-InstallPackage" line in the log.
    /// </summary>
    public static string InstallPackageUri(string url) => $"\turi: {url}";

    public static string GetScenario(string url) => $"Get-Scenario: {url}";

    public static string GetResKit(string url) => $"Get-ResKit: {url}";

    /// <summary>
    /// Unlike InstallPackageUri there is no tab, so the resource kit URL is not indented.
    /// </summary>
    public static string ResKitUri(string url) => $"uri: {url}";

    public static string GetKnownVersions(string source) => $"Get-KnownVersions: {source}";

    /// <summary>
    /// The leading newline leaves a blank line before each step. The update downloader passes
    /// "from-to" strings when a step changes version or product, for example "7.1-7.2", and a
    /// single value when both sides match.
    /// </summary>
    public static string StepHeader(string version, string product, string applicationType, string dbEngine) =>
        $"\nVersion {version}, Product {product}, AppType {applicationType}, DBMS {dbEngine}";

    public static string SkipCumulativeScenarios(bool value) => $"skipCumulativeScenarios {FormatBool(value)}";

    public static string ExtendProductSameVersionStep(string version) =>
        $"ExtendProduct: building same-version step for '{version}'";

    /// <summary>
    /// The flag is rendered through FormatBool, so a probe logs, for example, "Check for existence
    /// of 'u' -&gt; 'True'".
    /// </summary>
    public static string ScenarioExistence(string url, bool exists) =>
        $"Check for existence of '{url}' -> '{FormatBool(exists)}'";

    public static string ScenarioResolved(string scenarioToken, string versionFrom, string versionTo) =>
        $"Resolved scenario '{scenarioToken}' for update '{versionFrom}' -> '{versionTo}'";

    /// <summary>
    /// The known versions are joined with ", ": { "1.2", "1.3" } gives "1.2, 1.3". An empty
    /// sequence leaves nothing after the colon.
    /// </summary>
    public static string TargetVersionNotFound(string targetVersion, IEnumerable<string> latestKnownVersions) =>
        $"ERROR: Target version '{targetVersion}' is not found. Latest known versions: {string.Join(", ", latestKnownVersions)}";

    public static string CurrentVersionNotFound(string currentVersion) =>
        $"ERROR: Current version '{currentVersion}' is not found";

    public static string TargetVersionOlderThanCurrent(string targetVersion, string currentVersion) =>
        $"ERROR: Target version '{targetVersion}' is older than the current version '{currentVersion}'";

    public static string NoMoreVersions(string currentVersion) =>
        $"There are no more versions available beyond '{currentVersion}'.";

    public static string TargetEqualsCurrent(string targetVersion, string currentVersion) =>
        $"Target version '{targetVersion}' equals the current version '{currentVersion}'; nothing to update.";

    /// <summary>
    /// Names both ends of a mapping from one product and version to another, so the log shows which
    /// pair of the mapping is at fault.
    /// </summary>
    public static string MappingTargetOutsideInterval(string product, string version, string targetProduct, string targetVersion) =>
        $"ERROR: The product mapping '{product}' {version} -> '{targetProduct}' {targetVersion} points outside the update path";

    public static string MappingCycle(string product, string version) =>
        $"ERROR: The product mapping returns to '{product}' {version}";

    public static string Attempt(int attempt, int maxAttempts) => $"Attempt {attempt} of {maxAttempts}";

    /// <summary>
    /// Shows the byte offset the retried attempt continues from, so a resumed attempt can be told
    /// apart from a fresh one in the log.
    /// </summary>
    public static string AttemptResume(int attempt, int maxAttempts, long resumeFrom) =>
        $"Attempt {attempt} of {maxAttempts} (resume from {resumeFrom} bytes)";

    public static string Downloaded(long bytes) => $"Downloaded {bytes} bytes";

    /// <summary>
    /// The status code is an int, so the text shows the number, for example 302, not the enum name.
    /// </summary>
    public static string RedirectRefused(int statusCode, string location, string source) =>
        $"Refused to follow redirect ({statusCode}) to '{location}' from '{source}'; would expose Authorization header";

    public static string ContentRangeUnparseable(string contentRange) =>
        $"Server returned 206 with unparseable Content-Range '{contentRange}'; restarting";

    /// <summary>
    /// Reports both offsets. For example, a range starting at 0 when 4096 bytes are already on disk
    /// produces "starting at byte 0, expected 4096".
    /// </summary>
    public static string ContentRangeMismatch(long rangeStart, long expectedStart) =>
        $"Server returned 206 with Content-Range starting at byte {rangeStart}, expected {expectedStart}; restarting";

    public static string Truncated(long expectedBytes, long actualBytes) =>
        $"Truncated download: expected {expectedBytes} bytes, got {actualBytes} bytes";

    public static string FileNotFound(string source) => $"File not found at '{source}'";

    /// <summary>
    /// The reason phrase is inserted as given, so a null or empty phrase leaves only the code in
    /// the parentheses.
    /// </summary>
    public static string HttpStatus(int statusCode, string reasonPhrase) =>
        $"The remote server returned an error: ({statusCode}) {reasonPhrase}.";

    public static string HttpErrorOnAttempt(int statusCode, int attempt, string message) =>
        $"HTTP {statusCode} on attempt {attempt}: {message}";

    public static string NetworkErrorOnAttempt(int attempt, string message) =>
        $"Network error on attempt {attempt}: {message}";

    public static string ErrorOnAttempt(int attempt, string message) => $"Error on attempt {attempt}: {message}";

    /// <summary>
    /// The attempt count in this text comes from the caller's maximum, not from a count of attempts
    /// actually made.
    /// </summary>
    public static string DownloadFailed(string source, int maxAttempts, string reason) =>
        $"Failed to download '{source}' after {maxAttempts} attempts: {reason}";

    public static string ScenarioProbeFailed(string url, string reason) =>
        $"Check for existence of '{url}' failed: {reason}";

    public static string CredentialsOverInsecureConnection(string source) =>
        $"Refused to send the hub credentials over a non-HTTPS connection to '{source}'";

    public static string UnsupportedAddress(string source) =>
        $"Unsupported address '{source}': only HTTP and HTTPS downloads are supported";

    public static string DocumentTooLarge(string source, long limit) =>
        $"The document at '{source}' is larger than {limit} bytes";

    public static string ZipEntryOutsideDestination(string entryName, string destination) =>
        $"Zip entry '{entryName}' resolves outside destination '{destination}'";

    public static string ArchiveTooManyEntries(string zipPath, int limit) =>
        $"Archive '{zipPath}' has more than {limit} entries";

    public static string ArchiveTooLarge(string zipPath, long limit) =>
        $"Archive '{zipPath}' expands to more than {limit} bytes";

    public static string ArchiveExtractionFailed(string zipPath, string destination, string reason) =>
        $"Failed to extract '{zipPath}' into '{destination}': {reason}";

    /// <summary>
    /// Logged as a warning by the update downloader when a failed download has cleared the install
    /// packages directory.
    /// </summary>
    public static string IncompleteDownloadRemoved(string directory) =>
        $"The download did not complete; the incomplete install packages were removed from '{directory}'";

    /// <summary>
    /// The companion warning when that clearing itself fails. The reason is the message of the I/O
    /// or access exception that stopped it.
    /// </summary>
    public static string IncompleteDownloadNotRemoved(string directory, string reason) =>
        $"The download did not complete, and the incomplete install packages could not be removed from '{directory}': {reason}";

    public static string ManifestFileNotFound(string path) => $"ERROR: The version manifest file '{path}' does not exist";

    public static string ManifestUnreadable(string source, string reason) =>
        $"ERROR: The version manifest '{source}' is not a JSON array of versions: {reason}";

    public static string ManifestEmpty(string source) =>
        $"ERROR: The version manifest '{source}' contains no versions";

    public static string ManifestInvalidVersion(string source, string version) =>
        $"ERROR: The version manifest '{source}' contains an invalid version '{version}'";

    /// <summary>
    /// Interpolates the key twice, into the name and into the "downloader:{key}" path, so the key
    /// must be the bare setting name.
    /// </summary>
    public static string SettingNotConfigured(string key) =>
        $"ERROR: The downloader source '{key}' is not configured. Set 'downloader:{key}' in appsettings.json.";

    public static string SettingNotAbsoluteUrl(string key, string value) =>
        $"ERROR: The downloader source '{key}' is not an absolute URL: '{value}'";

    public static string HubUrlNotHttps(string key, string value) =>
        $"ERROR: The downloader source '{key}' must use HTTPS because the hub credentials are sent to it: '{value}'";

    public static string SourceUrlNotHttps(string key, string value) =>
        $"ERROR: The downloader source '{key}' must use HTTPS: '{value}'";

    public static string ResKitOffHub(string value, string hubHost) =>
        $"ERROR: The downloader source 'resKitUrl' must be on the hub host '{hubHost}' because the hub credentials are sent to it: '{value}'";

    public static string UnsupportedLocale(string locale) =>
        $"ERROR: Unsupported Locale '{locale}'. Use the letter code of the package language, e.g. ENU.";

    /// <summary>
    /// All three bounds are ints and print as plain decimal numbers.
    /// </summary>
    public static string SettingOutOfRange(string key, int value, int minimum, int maximum) =>
        $"ERROR: The downloader setting '{key}' must be between {minimum} and {maximum}, but is {value}";

    public static string RequiredValueMissing(string key) => $"ERROR: '{key}' is not set in sellezo.json.";

    /// <summary>
    /// Joins the known products with ", " in the order the caller supplies them, the same as
    /// TargetVersionNotFound and UnsupportedDbEngineType.
    /// </summary>
    public static string UnknownProduct(string product, IEnumerable<string> knownProducts) =>
        $"ERROR: Unknown product '{product}'. Supported products: {string.Join(", ", knownProducts)}";

    public static string KnownProductsUnreadable(string path, string reason) =>
        $"ERROR: The product list '{path}' cannot be read: {reason}";

    public static string UnsupportedDbEngineType(string dbEngineType, IEnumerable<string> supportedTypes) =>
        $"ERROR: Unsupported DbEngineType '{dbEngineType}'. Supported values: {string.Join(", ", supportedTypes)}";
}
