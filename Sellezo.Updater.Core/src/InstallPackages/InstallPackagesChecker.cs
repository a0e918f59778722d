/*
 * Inspects the install packages directory and reports one of three states: Missing, Outdated or
 * Available. It never throws for an absent or incomplete directory; it logs warnings instead. Each
 * subdirectory whose name parses as a version counts as a package. Each package is checked for a
 * zip archive and a scenario file, unless configuration flags skip either check. The collected
 * versions are then compared with the site version, and the two outcomes are combined, with
 * Outdated ranking above Missing.
 */
namespace Sellezo.Updater.InstallPackages;

using Configuration;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

/// <summary>
/// Checks availability of install packages in the configured installation packages directory
/// without throwing &amp; blocking the update work flow.
/// </summary>
public class InstallPackagesChecker
{
   public static IUpdaterLogger Logger { get; set; } = new NoOpLogger();

   private const string ScenarioDirectoryName = "Scenario";
   private const string ScenarioFileName = "UpdateScenario.json";

   private const string CheckMessage = "Checking required update packages and scenarios:";
   /// <summary>
   /// Configuration keys whose value "true" turns off the archive or scenario presence check.
   /// </summary>
   private const string SkipBinaryConfigKey = "SkipBinary";
   private const string SkipScenarioConfigKey = "SkipScenario";

   private readonly IInstallConfig _installConfig;
   private readonly string _installPackagesPath;
   private readonly ISiteInfo _siteInfo;

   public InstallPackagesChecker(IInstallConfig installConfig, string installPackagesPath, ISiteInfo siteInfo)
   {
      _installConfig = installConfig;
      _installPackagesPath = installPackagesPath;
      _siteInfo = siteInfo;
   }

   /// <summary>
   /// A missing key, an unparsable value or "false" all give false, so both checks stay on by
   /// default.
   /// </summary>
   private bool GetConfigFlag(string key)
   {
      return bool.TryParse(_installConfig[key], out var value) && value;
   }

   /// <summary>
   /// Underscores become dots: "8_1_0" gives 8.1.0, while a name such as "logs" gives null.
   /// </summary>
   private static Version? GetVersionFromDirectoryName(string path)
   {
      var directoryName = new DirectoryInfo(path).Name.Replace("_", ".");
      return Version.TryParse(directoryName, out var version) ? version : null;
   }

   /// <summary>
   /// Returns the site version or <c>null</c> when the version could not be determined
   /// (the comparison with the install packages is then skipped).
   /// </summary>
   private Version? GetSiteVersion()
   {
      try
      {
         // The site version is cut to three parts, so the revision is ignored: 8.1.2.3456 becomes
         // 8.1.2. Any exception raised while reading it disables the comparison instead of failing
         // the check.
         var siteVersion = _siteInfo?.Version;
         return siteVersion == null ? null : new Version(siteVersion.Major, siteVersion.Minor, siteVersion.Build);
      }
      catch (Exception exception)
      {
         Logger.WriteLineDebug($"\tsite version is unavailable ({exception.Message}); version comparison skipped");
         return null;
      }
   }

   /// <summary>
   /// Checks that the install package directory contains the files required for update
   /// (binaries archive &amp; update scenario).
   /// </summary>
   private bool CheckPackageContent(string packageDirectory)
   {
      var directoryName = new DirectoryInfo(packageDirectory).Name;
      var missingFiles = new List<string>();

      // Both problems are gathered first so that one warning line lists everything a package
      // lacks.
      if (!GetConfigFlag(SkipBinaryConfigKey) && !Directory.EnumerateFiles(packageDirectory, "*.zip").Any())
      {
         missingFiles.Add("binaries archive (*.zip)");
      }

      var scenarioPath = Path.Combine(packageDirectory, ScenarioDirectoryName, ScenarioFileName);
      if (!GetConfigFlag(SkipScenarioConfigKey) && !File.Exists(scenarioPath))
      {
         missingFiles.Add($"update scenario ({ScenarioDirectoryName}\\{ScenarioFileName})");
      }

      if (missingFiles.Count > 0)
      {
         Logger.WriteLineWarning($"\t'{directoryName}': missing {string.Join(", ", missingFiles)}");
         return false;
      }

      Logger.WriteLineDebug($"\t'{directoryName}': binaries archive and update scenario are present");
      return true;
   }

   /// <summary>
   /// Compares the install packages versions with the site version.
   /// Returns <c>true</c> if all install packages are not outdated.
   /// </summary>
   private bool CheckPackageVersions(List<Version> packageVersions)
   {
      // An unknown site version counts as fresh, so version alone never makes the state Outdated.
      var siteVersion = GetSiteVersion();
      if (siteVersion == null)
      {
         return true;
      }

      // Example: against site 8.1.2, package 8.1.0 is outdated, while 8.1.2 and 8.2.0 are not.
      var outdatedPackageVersions = packageVersions
         .Where(packageVersion => packageVersion < GetComparableSiteVersion(siteVersion, packageVersion))
         .ToList();

      outdatedPackageVersions.ForEach(packageVersion =>
         Logger.WriteLineWarning($"\tinstall package version '{packageVersion}' is lower than site version '{siteVersion}'; outdated"));

      return outdatedPackageVersions.Count == 0;
   }

   /// <summary>
   /// A package version without a build part is compared with the site version reduced to its major
   /// and minor parts.
   /// </summary>
   private static Version GetComparableSiteVersion(Version siteVersion, Version packageVersion)
   {
      // A two-part version has Build -1. Package "8_1" is therefore compared with site 8.1 rather
      // than 8.1.2, and since they are equal it is not outdated.
      return packageVersion.Build < 0
         ? new Version(siteVersion.Major, siteVersion.Minor)
         : new Version(siteVersion.Major, siteVersion.Minor, siteVersion.Build);
   }

   /// <summary>
   /// Checks the install packages directory availability.
   /// </summary>
   public InstallPackagesState CheckAvailability()
   {
      Logger.WriteLineDebug(CheckMessage);

      var directoryPath = _installPackagesPath;
      // A blank path cannot be probed, so it reports Missing immediately.
      if (string.IsNullOrWhiteSpace(directoryPath))
      {
         Logger.WriteLineWarning("\t'InstallPackagesPath' is not specified in the configuration " +
                                 "and 'WorkDirectory' is empty, so no default directory can be derived");
         return InstallPackagesState.Missing;
      }
      Logger.WriteLineDebug($"\tat directory '{directoryPath}'");

      if (!Directory.Exists(directoryPath))
      {
         Logger.WriteLineWarning($"\tinstall packages directory '{directoryPath}' does not exist");
         return InstallPackagesState.Missing;
      }

      var packageDirectories = Directory.GetDirectories(directoryPath);
      var packageVersions = new List<Version>();
      var contentComplete = true;
      
      // Subdirectories with non-version names are skipped with a warning and do not affect the
      // result.
      foreach (var packageDirectory in packageDirectories)
      {
         var version = GetVersionFromDirectoryName(packageDirectory);
         if (version == null)
         {
            Logger.WriteLineWarning(
               $"\t'{new DirectoryInfo(packageDirectory).Name}' is not an install package directory; " +
               "expected name like '8_1_0'");
            continue;
         }

         packageVersions.Add(version);
         // The &= operator always evaluates its right side, so every package is checked and logged
         // even after one has failed.
         contentComplete &= CheckPackageContent(packageDirectory);
      }

      if (packageVersions.Count == 0)
      {
         Logger.WriteLineWarning($"\tno install packages found in '{directoryPath}'");
         return InstallPackagesState.Missing;
      }

      // Versions are compared even when content is incomplete, so outdated warnings still appear
      // in the log.
      var versionsFresh = CheckPackageVersions(packageVersions);
      if (!contentComplete)
      {
         // When both problems occur, Outdated wins. Incomplete content with fresh versions gives
         // Missing.
         return versionsFresh ? InstallPackagesState.Missing : InstallPackagesState.Outdated;
      }

      if (!versionsFresh)
      {
         return InstallPackagesState.Outdated;
      }

      // Available is reached only when every versioned package is complete and none is older than
      // the site.
      Logger.WriteLineInfo($"{CheckMessage} all {packageVersions.Count} install package(s) are available\n");
      return InstallPackagesState.Available;
   }
}
