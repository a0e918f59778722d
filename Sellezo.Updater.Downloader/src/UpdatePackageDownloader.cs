/*
 * Turns a download request into a set of install package directories. Download reads the settings,
 * builds and prepares the environment, then opens one artifact source that serves the whole run.
 * BuildPackages loads the version manifest through that source and plans the steps, then builds
 * each step's package in plan order. If anything throws, the install packages directory is cleared
 * as best effort and the original exception is rethrown. The logger and settings come from static
 * properties, so every instance in the process shares them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Sellezo.Updater.Downloader.Naming;
using Sellezo.Updater.Downloader.Planning;
using Sellezo.Updater.Downloader.Transport;

namespace Sellezo.Updater.Downloader;

/// <summary>
/// Plans the update path from the known version manifest and builds every
/// install package it needs: the binaries, the scenario and the resource kit
/// of each step.
/// </summary>
public sealed class UpdatePackageDownloader : IDownloader
{
    // The application root sets its own logger; the default keeps the
    // parameterless constructor usable standalone.
    public static IUpdaterLogger Logger { get; set; } = new NoOpLogger();

    // The application root supplies the settings; the default yields
    // default settings.
    public static Func<DownloaderSettings> GetSettings { get; set; } = () => new DownloaderSettings();

    /// <summary>
    /// Called once per Download with that run's settings and the shared logger. The source it
    /// returns is disposed when Download ends.
    /// </summary>
    private readonly Func<DownloaderSettings, IUpdaterLogger, IArtifactSource> _artifactSourceFactory;

    /// <summary>
    /// By default the artifacts are fetched over HTTP.
    /// </summary>
    public UpdatePackageDownloader()
        : this((settings, logger) => new HttpArtifactSource(settings, logger))
    {
    }

    /// <summary>
    /// Lets another artifact source be supplied. Null is rejected here rather than failing on the
    /// first download.
    /// </summary>
    public UpdatePackageDownloader(Func<DownloaderSettings, IUpdaterLogger, IArtifactSource> artifactSourceFactory)
    {
        _artifactSourceFactory = artifactSourceFactory
            ?? throw new ArgumentNullException(nameof(artifactSourceFactory));
    }

    /// <summary>
    /// One URL builder, resolver and artifact source serve both the planner and the builder. The
    /// planner's cumulative scenario check and the builder's scenario resolution therefore use the
    /// same resolver.
    /// </summary>
    private static DownloadResult BuildPackages(
        DownloadEnvironment environment, DownloaderSettings settings, IArtifactSource artifacts)
    {
        // Read once, so every object built for this run logs to the same logger.
        IUpdaterLogger logger = Logger;

        var urlBuilder = new ArtifactUrlBuilder(settings);
        // The manifest is loaded before planning. If loading fails, the exception reaches
        // Download, which clears the install packages directory.
        var manifest = new VersionManifestSource(artifacts, logger).Load(environment.VersionsSource);
        var scenarios = new ScenarioArchiveResolver(urlBuilder, environment.DbEngineToken, artifacts, logger);
        var planner = new UpdatePathPlanner(manifest, ProductMapping.Embedded,
            scenarios.CumulativeScenarioExists, logger);

        IReadOnlyList<UpdateStep> plan = planner.Plan(environment.CurrentVersion, environment.Product,
            environment.SkipVersions, environment.SkipCumulativeScenarios, environment.ExtendProduct,
            environment.TargetVersion);

        var builder = new InstallPackageBuilder(environment, urlBuilder, artifacts, scenarios, logger);

        var directories = new List<string>();
        // Steps run in plan order, and the first step that throws stops the loop, leaving the
        // later steps unbuilt.
        foreach (UpdateStep step in plan)
        {
            logger.WriteLineInfo(DownloaderMessages.StepHeader(
                FormatStepVersion(step), FormatStepProduct(step),
                environment.ApplicationType, environment.DbEngineToken));
            string directory = builder.Build(step);
            // Two steps can resolve to the same directory. The later Build resets that directory,
            // and the list keeps a single entry. For example, a plan with three steps that uses
            // two directories returns two paths with a step count of 3.
            if (!directories.Contains(directory, StringComparer.OrdinalIgnoreCase))
            {
                directories.Add(directory);
            }
        }

        return new DownloadResult(directories, plan.Count);
    }

    /// <summary>
    /// Removes the partially downloaded packages, so a failed step leaves none
    /// behind. It is best effort: the original failure stays the reported
    /// cause. An error to purge is logged as a warning, never thrown.
    /// </summary>
    private static void DiscardIncompletePackages(DownloadEnvironment environment)
    {
        // Skips missing or already empty directories, so a failure before any download writes no
        // warning.
        string directory = environment.InstallPackagesDirectory;
        try
        {
            if (Directory.Exists(directory) && Directory.EnumerateFileSystemEntries(directory).Any())
            {
                DownloaderFileSystem.RecreateDirectory(directory);
                Logger.WriteLineWarning(DownloaderMessages.IncompleteDownloadRemoved(directory));
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            Logger.WriteLineWarning(
                DownloaderMessages.IncompleteDownloadNotRemoved(directory, exception.Message));
        }
    }

    /// <summary>
    /// Example: 7.1 to 7.2 gives "7.1-7.2", while a same-version step gives just "7.2". Versions
    /// are compared case-insensitively.
    /// </summary>
    private static string FormatStepVersion(UpdateStep step) =>
        string.Equals(step.From.Version, step.To.Version, StringComparison.OrdinalIgnoreCase)
            ? step.To.Version
            : $"{step.From.Version}-{step.To.Version}";

    /// <summary>
    /// Same rule for products, so a step that changes product logs "From-To".
    /// </summary>
    private static string FormatStepProduct(UpdateStep step) =>
        string.Equals(step.From.Product, step.To.Product, StringComparison.OrdinalIgnoreCase)
            ? step.To.Product
            : $"{step.From.Product}-{step.To.Product}";

    public DownloadResult Download(DownloadRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);

        // Settings are read on each call, so changes to GetSettings apply to the next download.
        DownloaderSettings settings = GetSettings();
        DownloadEnvironment environment = DownloadEnvironment.Create(request, settings);
        // Runs before the artifact source is created, so a failure here skips both the cleanup and
        // the source.
        environment.PrepareWorkDirectory();

        using IArtifactSource artifacts = _artifactSourceFactory(settings, Logger);
        try
        {
            return BuildPackages(environment, settings, artifacts);
        }
        catch
        {
            DiscardIncompletePackages(environment);
            throw;
        }
    }
}
