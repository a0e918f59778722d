/*
 * Validates that a distribution's products match the site. JsonProductRulesSource reads the
 * product rules from a JSON array and rejects malformed rules. ProductValidator locates that file
 * through a configurable name and directory, then runs ProductCheck against the site database and
 * the package's products folder. The check is skipped when a feature flag is on or no file is
 * configured. A missing or invalid file fails validation. Any mismatch, or an empty expected list,
 * is written both to a timestamped log file in the package log directory and to the error log.
 */
namespace Sellezo.Updater.InstallPackages.Validator;

using Exceptions;

using Configuration;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;

public sealed partial class JsonProductRulesSource
{
   private readonly string _filePath;

   public JsonProductRulesSource(string filePath)
   {
      _filePath = filePath ?? throw new ArgumentNullException(nameof(filePath));
   }

   /// <summary>
   /// The match is limited to 1000 ms and rejects empty strings, because + requires at least one
   /// character.
   /// </summary>
   [GeneratedRegex(@"^[A-Za-z0-9_.%-]+$", RegexOptions.CultureInvariant, 1000)]
   private static partial Regex PackagePatternFormat();

   /// <summary>
   /// Reads one rule. Missing products or packages and a package name with a character that is neither
   /// a letter, a digit nor one of the permitted characters are reported as invalid data.
   /// </summary>
   private static ProductRule ReadRule(JsonElement element)
   {
      // A missing key throws KeyNotFoundException, and a non-string value throws
      // InvalidOperationException; the validator catches both.
      var product = element.GetProperty("product").GetString();
      var package = element.GetProperty("package").GetString();
      if (string.IsNullOrWhiteSpace(product) || package is null || !PackagePatternFormat().IsMatch(package))
      {
         throw new InvalidDataException(
            $"Invalid rule: product '{product}', package '{package}'. A package " + $"pattern may contain only letters, digits, '_', '.', '-' and '%'.");
      }

      // "override" is optional. When present it must be an array, otherwise enumeration throws
      // InvalidOperationException.
      string[] exceptions = element.TryGetProperty("override", out var items)
         ? items.EnumerateArray().Select(item => item.GetString()).ToArray()!
         : Array.Empty<string>();

      return new ProductRule(product, package, exceptions!);
   }
   /// <summary>
   /// Reads the rules from a JSON file with a top-level array of rule objects like
   /// <c>[{ "product": "Crm_App_edition", "package": "Crm%" }]</c>.
   /// </summary>
   public IReadOnlyList<ProductRule> Load()
   {
      // The root must be an array, and any invalid rule aborts the whole load.
      using var document = JsonDocument.Parse(File.ReadAllText(_filePath));
      return document.RootElement.EnumerateArray().Select(ReadRule).ToArray();
   }
}

/// <summary>
/// Product check. The list of expected products is resolved from the site database, the list of registered products
/// is parsed from set of install packages of distribution, and these lists are compared.
/// </summary>
public class ProductValidator : IInstallPackageValidator
{
   public static IUpdaterLogger Logger { get; set; } = new NoOpLogger();

   /// <summary>
   /// The "ExtendProduct" feature from this provider turns the product check off entirely.
   /// </summary>
   public static IFeatureProvider FeatureProvider { get; set; } = new NoOpFeatureProvider();

   /// <summary>
   /// The name of a product list file looked up relative to the configuration directory.
   /// </summary>
   private const string ProductRulesFileName = "productRules.json";

   /// <summary>
   /// A configuration value of a distribution that predates the JSON product list, naming the retired
   /// Windows PowerShell product check file.
   /// </summary>
   private const string RetiredProductCheckExtension = ".ps1";

   /// <summary>
   /// Replaces a file name left over from a distribution that predates the JSON product list with the
   /// JSON product list file name.
   /// </summary>
   private static string ResolveProductCheckFileName(string configuredFileName)
   {
      // Example: "productCheck.ps1" becomes "productRules.json", while "myRules.json" is kept
      // unchanged.
      if (!configuredFileName.EndsWith(RetiredProductCheckExtension, StringComparison.OrdinalIgnoreCase))
      {
         return configuredFileName;
      }

      Logger.WriteLineWarning(
         $"'productCheck' in appsettings.json points to the retired PowerShell product check " +
         $"'{configuredFileName}'; '{ProductRulesFileName}' is used instead. " +
         "Take appsettings.json from the Updater archive to remove this warning.");
      return ProductRulesFileName;
   }

   /// <summary>
   /// Gets a line with products or empty line if set is empty.
   /// </summary>
   private static string GetPackagesString(IEnumerable<string> packages, string key)
   {
      // An empty set adds nothing to the message, so only non-empty sections appear.
      if (!packages.Any())
      {
         return string.Empty;
      }

      return "\r\n\t" + key + ": " + string.Join(", ", packages);
   }

   private static void LogFile(string message, string logPath)
   {
      string logLabel = "Product"; // for file name only
      // The timestamp uses local time to the second, so two failures within the same second share
      // a file name.
      string logFile = $"log_{DateTime.Now:yyyyMMdd_HHmmss}_{logLabel}.txt";
      var logFilePath = System.IO.Path.Combine(logPath, logFile);
      Logger.WriteFile(message, logFilePath);
   }

   /// <summary>
   /// The message displayed at error.
   /// </summary>
   private const string errorMessage =
      "You are using an invalid build type. You need to obtain '{product}'. To get a correct build, please contact our Support team";

   /// <summary>
   /// The rules file is resolved relative to this directory, which defaults to the working
   /// directory.
   /// </summary>
   public static string ConfigurationDirectory { get; set; } = ".";

   /// <summary>
   /// The default returns an empty name, which skips the check until a caller sets the delegate.
   /// </summary>
   public static Func<string?> GetProductCheckFileName { get; set; } = () => string.Empty;

   public bool Execute(IInstallPackage installPackage)
   {
      // When the feature is on, validation succeeds without reading rules or querying the
      // database.
      if (FeatureProvider.GetFeature("ExtendProduct"))
      {
         return true;
      }

      var fileName = GetProductCheckFileName();

      if (string.IsNullOrEmpty(fileName))
      {
         Logger.WriteLineDebug("Product check is not configured (empty 'productCheck' in appsettings); skipping product validation.");
         return true;
      }

      var productCheckFilePath = System.IO.Path.Combine(ConfigurationDirectory, ResolveProductCheckFileName(fileName));
      // An absent file is an error, unlike an empty name, which merely skips the check.
      if (!System.IO.File.Exists(productCheckFilePath))
      {
         Logger.WriteLineError("Product check file not exists: " + productCheckFilePath);
         return false;
      }

      IReadOnlyList<ProductRule> rules;
      // Only parse and format errors are caught here. I/O errors from reading the file propagate
      // to the caller.
      try
      {
         rules = new JsonProductRulesSource(productCheckFilePath).Load();
      }
      catch (Exception exception) when (exception is JsonException or InvalidDataException or KeyNotFoundException or InvalidOperationException)
      {
         Logger.WriteLineError("Product check file '" + productCheckFilePath + "' is invalid: " + exception.Message);
         return false;
      }

      var siteInfo = installPackage.SiteInfo;

      // The repository is passed as a lambda, so the site's DbRepository is read only when the
      // engine type is recognised.
      ProductDiff products = new ProductCheck(rules, Logger).Run(
         dbEngineType: siteInfo.DbEngineType,
         getDbRepository: () => siteInfo.DbRepository,
         installPackage.PkgInfo.ProductPackagesPath);
      
      var expectedPackagesString = string.Join(", ", products.Expected);
      
      // Success needs at least one expected product and no differences. An empty expected list,
      // from an unknown engine or no matching rows, always fails.
      if (products.Expected.Any() &&
          (products.Extra?.Count() ?? 0) +
          (products.Lacks?.Count() ?? 0) == 0)
      {
         Logger.WriteLineInfo("\tPackages: " + expectedPackagesString);
         return true;
      }

      var expectedPackagesExtra = GetPackagesString(products.Expected, "expected");
      // Run always sets Extra and Lacks, so the ! operators only silence nullability warnings.
      var extraPackagesString = GetPackagesString(products.Extra!, "extra");
      var lackPackagesExtra = GetPackagesString(products.Lacks!, "lacks");

      // The expected list fills the {product} slot, and the non-empty sections follow on their own
      // indented lines.
      var logMessage = errorMessage.Replace("{product}", expectedPackagesString)
                       + expectedPackagesExtra + extraPackagesString + lackPackagesExtra;

      // The message is written to the package's log directory as well as to the error log.
      LogFile(logMessage, installPackage.PkgInfo.LogDirectory);
      Logger.WriteLineError(logMessage);
      return false;
   }
}
