/*
 * Builds one step's install package directory, fetching each artifact through the artifact source
 * and naming it through the URL builder. Build resolves the scenario first, because the resolved
 * token decides both the scenario archive and whether the directory is named as cumulative. It
 * then resets the directory and runs the enabled stages in a fixed order: binaries, scenario, then
 * resource kit. The scenario and resource kit archives are extracted and then deleted, so only
 * their contents remain, while the binaries archive stays as downloaded. The builder holds no
 * state between calls, so each Build stands alone.
 */
using System;
using System.IO;
using Sellezo.Updater;
using Sellezo.Updater.Downloader.Archive;
using Sellezo.Updater.Downloader.Naming;
using Sellezo.Updater.Downloader.Planning;
using Sellezo.Updater.Downloader.Transport;

namespace Sellezo.Updater.Downloader;

/// <summary>
/// Builds one install package directory: it downloads the binaries archive,
/// the scenario and the resource kit, then extracts the scenario and the
/// resource kit archives into the package directory.
/// </summary>
public sealed class InstallPackageBuilder
{
    /// <summary>
    /// Supplies the engine token, locale, application type, credentials, skip flags and target root
    /// that every stage reads.
    /// </summary>
    private readonly DownloadEnvironment _environment;
    private readonly ArtifactUrlBuilder _urls;
    private readonly IArtifactSource _artifacts;
    /// <summary>
    /// The same resolver instance is handed to the planner, so Build resolves scenarios the same
    /// way the plan was made.
    /// </summary>
    private readonly ScenarioArchiveResolver _scenarios;
    private readonly IUpdaterLogger _logger;

    public InstallPackageBuilder(DownloadEnvironment environment, ArtifactUrlBuilder urls,
        IArtifactSource artifacts, ScenarioArchiveResolver scenarios, IUpdaterLogger logger)
    {
        // Every dependency is checked here, so the private stage methods never test for null.
        _environment = environment ?? throw new ArgumentNullException(nameof(environment));
        _urls = urls ?? throw new ArgumentNullException(nameof(urls));
        _artifacts = artifacts ?? throw new ArgumentNullException(nameof(artifacts));
        _scenarios = scenarios ?? throw new ArgumentNullException(nameof(scenarios));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Uses the step's target version and product, so the file name and the URL describe what the
    /// step installs.
    /// </summary>
    private void DownloadBinaries(string version, string packageDirectory, string product)
    {
        // The binaries archive is named for the step's target product, which
        // may differ from the running installation's product.
        string fileName = ArtifactUrlBuilder.GetUpdatePackFileName(version, product,
            _environment.DbEngineToken, _environment.Locale, _environment.ApplicationType);
        string uri = _urls.GetUpdatePackUrl(version, fileName);
        _logger.WriteLineInfo(DownloaderMessages.GetInstallPackage(fileName));
        _logger.WriteLineInfo(DownloaderMessages.DownloadingInstallPackageStage);
        _logger.WriteLineInfo(DownloaderMessages.InstallPackageUri(uri));
        // Sent with the hub credentials. The archive keeps its remote file name inside the package
        // directory and is not extracted.
        _artifacts.DownloadFile(uri, Path.Combine(packageDirectory, fileName), _environment.HubCredentials);
    }

    /// <summary>
    /// Unlike the other two stages, this request carries no credentials: null is passed as the
    /// credentials argument.
    /// </summary>
    private void DownloadScenario(string scenarioToken, string packageDirectory)
    {
        string uri = _urls.GetScenarioUrl(scenarioToken, _environment.DbEngineToken);
        _logger.WriteLineInfo(DownloaderMessages.DownloadingScenarioStage);
        _logger.WriteLineInfo(DownloaderMessages.GetScenario(uri));
        string archivePath = Path.Combine(packageDirectory,
            ArtifactUrlBuilder.GetScenarioFileName(scenarioToken, _environment.DbEngineToken));
        _artifacts.DownloadFile(uri, archivePath, null);
        // Extracts straight into the package root, next to the binaries, then deletes the archive
        // so only the extracted files remain.
        NormalizingArchiveExtractor.Extract(archivePath, packageDirectory);
        File.Delete(archivePath);
    }

    /// <summary>
    /// The resource kit URL is fixed by the settings and does not vary with the step, so every
    /// package receives the same kit.
    /// </summary>
    private void DownloadResKit(string packageDirectory)
    {
        string uri = _urls.ResKitUrl;
        _logger.WriteLineInfo(DownloaderMessages.DownloadingResKitStage);
        _logger.WriteLineInfo(DownloaderMessages.GetResKit(uri));
        _logger.WriteLineInfo(DownloaderMessages.ResKitUri(uri));
        string scenarioDirectory = Path.Combine(packageDirectory, InstallPackageLayout.ScenarioFolderName);
        // The archive is saved under the scenario folder and extracted into the resource kit
        // folder beneath it.
        string archivePath = Path.Combine(scenarioDirectory, InstallPackageLayout.ResKitArchiveName);
        _artifacts.DownloadFile(uri, archivePath, _environment.HubCredentials);
        NormalizingArchiveExtractor.Extract(archivePath,
            Path.Combine(scenarioDirectory, InstallPackageLayout.ResKitFolderName));
        File.Delete(archivePath);
    }

    /// <summary>
    /// Builds the install package for <paramref name="step"/>, downloads its
    /// binaries, scenario and resource kit, and returns the full path of the
    /// resulting directory.
    /// </summary>
    public string Build(UpdateStep step)
    {
        // A null step fails here, before any directory is reset.
        ArgumentNullException.ThrowIfNull(step);

        string version = step.From.Version;
        string targetVersion = step.To.Version;
        // Parsing happens before any file work, so a malformed target version throws without
        // touching the packages directory.
        Version parsedVersion = Version.Parse(targetVersion);

        // Null when scenarios are skipped, so no scenario lookup is made for that step.
        string scenarioToken = _environment.SkipScenario
            ? null
            : _scenarios.Resolve(version, targetVersion);

        // The scenario directory is named by the same resolution that names
        // its archive, so the folder is decided once and reused here rather
        // than derived a second time from the version alone.
        bool cumulativeScenario = scenarioToken is not null
            && string.Equals(scenarioToken, VersionTokens.ToMinor(parsedVersion),
                StringComparison.OrdinalIgnoreCase);
        // GetFullPath makes the returned path absolute, so the caller's duplicate check compares
        // whole paths rather than relative forms.
        string packageDirectory = Path.GetFullPath(Path.Combine(_environment.InstallPackagesDirectory,
            InstallPackageLayout.GetPackageDirectoryName(parsedVersion, cumulativeScenario)));
        // Starts each step from an empty directory, so two steps that land on the same directory
        // leave only the later step's files.
        DownloaderFileSystem.RecreateDirectory(packageDirectory);

        if (!_environment.SkipBinary)
        {
            DownloadBinaries(targetVersion, packageDirectory, step.To.Product);
        }

        if (!_environment.SkipScenario)
        {
            DownloadScenario(scenarioToken, packageDirectory);
        }

        if (!_environment.SkipResKit)
        {
            DownloadResKit(packageDirectory);
        }

        // The same full path that was reset above, whichever stages ran.
        return packageDirectory;
    }
}
