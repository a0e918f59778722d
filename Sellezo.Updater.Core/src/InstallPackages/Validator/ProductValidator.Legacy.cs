/*
 * Checks that the build's packages match the expected product. It runs the Main function of a
 * PowerShell check script with the database engine type, connection string, product packages path
 * and updater directory. The script's first output must be a hashtable holding 'expected', 'extra'
 * and 'lacks' arrays. The check passes only when expected is non-empty and the other two arrays
 * are empty. The ExtendProduct feature or an empty script name skips the check.
 */
using System.Collections.ObjectModel;
using System.Collections;
using System.Management.Automation;
using Sellezo.Updater.Configuration;
using Sellezo.Updater.PowerShell;

namespace Sellezo.Updater.InstallPackages.Validator;

public class ProductDiff
{
    /// <summary>
    /// Defaults to an empty list, so a script with no output gives an empty Expected and the check
    /// fails.
    /// </summary>
    public IEnumerable<string> Expected { get; init; } = new List<string>();
    public IEnumerable<string> Extra { get; init; }
    public IEnumerable<string> Lacks { get; init; }
}

public class ProductValidator : IInstallPackageValidator
{
    private const string errorMessage = "You are using an invalid build type. You need to obtain '{product}'. To get a correct build, please contact our Support team";

    public static IUpdaterLogger Logger { get; set; } = new NoOpLogger();
    public static IFeatureProvider FeatureProvider { get; set; } = new NoOpFeatureProvider();
    public static string ConfigurationDirectory { get; set; } = ".";

    /// <summary>
    /// The default returns an empty name, which turns the product check off in Execute.
    /// </summary>
    public static Func<string> GetProductCheckFileName { get; set; } = () => string.Empty;
    public static Func<string> GetUpdaterDirectory { get; set; } = () => AppDomain.CurrentDomain.BaseDirectory;

    public bool Execute(IInstallPackage installPackage)
    {
        // The 'ExtendProduct' feature skips the product check.
        if (FeatureProvider.GetFeature("ExtendProduct"))
        {
            return true;
        }

        string productCheckFileName = GetProductCheckFileName.Invoke();

        // An empty product check file name switches the product check off.
        if (string.IsNullOrEmpty(productCheckFileName))
        {
            Logger.WriteLineDebug("Product check is not configured (empty 'productCheck' in appsettings); skipping product validation.");
            return true;
        }

        bool result = false;
        // Resolved against ConfigurationDirectory, which defaults to the current directory.
        string productCheckFilePath = Path.Combine(ConfigurationDirectory, productCheckFileName);
        if (!File.Exists(productCheckFilePath))
        {
            Logger.WriteLineError("Product check file not exists: " + productCheckFilePath);
            return false;
        }

        string[] parameters = new[] {
                installPackage.SiteInfo.DbEngineType,
                installPackage.SiteInfo.ConnectionString,
                installPackage.PkgInfo.ProductPackagesPath,
                GetUpdaterDirectory.Invoke()
            };
        string functionName = "Main";
        // Called outside the try, so an error while running the script reaches the caller instead
        // of returning false.
        Collection<PSObject> results = PowerShellExecutor.ExecuteFile(productCheckFilePath, parameters, functionName, isCollectLogs: false);
        try
        {
            ProductDiff productDiff = ParseResults(results);
            string expected = string.Join(", ", productDiff.Expected);
            // Expected A, B with no extra or lacking packages passes. A lacks list of C fails, and
            // so does an empty expected list.
            result = productDiff.Expected.Any() && productDiff.Extra.Count() + productDiff.Lacks.Count() == 0;
            if (result)
            {
                Logger.WriteLineInfo("\tPackages: " + expected);
            }
            else
            {
                string expectedPackageMessage = GetPackagesString(productDiff.Expected, nameof(productDiff.Expected).ToLower());
                string extraPackageMessage = GetPackagesString(productDiff.Extra, nameof(productDiff.Extra).ToLower());
                string lacksPackageMessage = GetPackagesString(productDiff.Lacks, nameof(productDiff.Lacks).ToLower());
                // Puts the expected list into the message, then appends one new line per non-empty
                // list, such as 'lacks: C'.
                throw new Exception(errorMessage.Replace("{product}", expected) + expectedPackageMessage + extraPackageMessage + lacksPackageMessage);
            }
        }
        catch (Exception ex)
        {
            LogFile(ex.Message, installPackage.PkgInfo.LogDirectory);
            Logger.WriteLineError(ex.Message);
        }

        return result;
    }

    private static ProductDiff ParseResults(Collection<PSObject> output)
    {
        if (!output.Any())
        {
            return new ProductDiff();
        }

        // Only the first output object is read. A non-hashtable there throws InvalidCastException,
        // which is caught in Execute.
        var hashtable = (Hashtable)output[0]?.BaseObject;
        return new ProductDiff
        {
            Expected = GetPackagesArray(hashtable, nameof(ProductDiff.Expected).ToLower()),
            Extra = GetPackagesArray(hashtable, nameof(ProductDiff.Extra).ToLower()),
            Lacks = GetPackagesArray(hashtable, nameof(ProductDiff.Lacks).ToLower())
        };
    }

    private static IEnumerable<string> GetPackagesArray(Hashtable hashtable, string key)
    {
        // Each value must be an object array; its items are turned into strings with ToString.
        return ((object[])hashtable[key]).Select(item => item.ToString());
    }

    private static string GetPackagesString(IEnumerable<string> packages, string key)
    {
        if (!packages.Any())
        {
            return string.Empty;
        }

        return $"\r\n\t{key}: " + string.Join(", ", packages);
    }

    private static void LogFile(string message, string logPath)
    {
        string number = "Product";
        // Names the log file by local time, to the second, with a 'Product' suffix.
        string fileName = $"log_{DateTime.Now:yyyyMMdd_HHmmss}_{number}.txt";
        string filePath = Path.Combine(logPath, fileName);
        Logger.WriteFile(message, filePath);
    }
}
