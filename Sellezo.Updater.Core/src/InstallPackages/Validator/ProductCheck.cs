/*
 * Works out which products a site has by two routes and compares them. From the database, a
 * product counts as expected when a LIKE query built from its rule's package pattern finds a
 * SysPackage row. From disk, a product counts as actual when a .gz file name in the packages
 * directory matches the same pattern in memory. Run returns the expected list plus two
 * differences: actual products not expected, and expected products absent from disk that no rule
 * lists as overridden. An unknown database engine or a missing packages directory simply yields an
 * empty side.
 */
namespace Sellezo.Updater.InstallPackages.Validator;

using Sellezo.Updater.DbRepositories;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

/// <summary>
/// The result of a product check: the products expected by the site database and the differences
/// with the products present in the distribution.
/// </summary>
public class ProductDiff
{
   /// <summary>
   /// The packages the site must have according to its database.
   /// </summary>
   public IEnumerable<string> Expected { get; init; } = new List<string>();

   /// <summary>
   /// The install packages present in the distribution that the site does not have.
   /// </summary>
   public IEnumerable<string>? Extra { get; init; }

   /// <summary>
   /// The packages the site must have but which are missing in the distribution and are not
   /// listed in the override list.
   /// </summary>
   public IEnumerable<string>? Lacks { get; init; }
}

/// <summary>
/// Retrieves the products of a site from its database and from its install packages and compares
/// these lists.
/// </summary>
public sealed class ProductCheck
{
   /// <summary>
   /// The token of an SQL statement template that is replaced with a package rule.
   /// </summary>
   private const string PackagePlaceholder = "##package##";

   /// <summary>
   /// The SQL statement template which checks whether a package is installed. The underscore matches
   /// any single character, the percent sign matches any number of characters, so that
   /// variables of a package name may be omitted.
   /// </summary>
   private const string MsSqlTemplate =
      "SELECT ISNULL((SELECT TOP(1) 1 FROM \"SysPackage\" WHERE \"Name\" LIKE '##package##'), 0);";

   /// <summary>
   /// The SQL statement template which checks whether a package is installed. The underscore matches
   /// any single character, the percent sign matches any number of characters, so that
   /// variables of a package name may be omitted.
   /// </summary>
   private const string OracleTemplate =
      "SELECT COALESCE((SELECT 1 FROM \"SysPackage\" WHERE \"Name\" LIKE '##package##' AND rownum <= 1), 0) FROM Dual";

   /// <summary>
   /// The SQL statement template which checks whether a package is installed. The underscore matches
   /// any single character, the percent sign matches any number of characters, so that
   /// variables of a package name may be omitted.
   /// </summary>
   private const string PostgreSqlTemplate =
      "SELECT COALESCE((SELECT 1 FROM \"SysPackage\" WHERE \"Name\" LIKE '##package##' LIMIT 1), 0)";

   /// <summary>
   /// Only .gz files in the packages directory are treated as packages.
   /// </summary>
   private const string PackageFilePattern = "*.gz";

   private readonly IReadOnlyList<ProductRule> _rules;

   public ProductCheck(IReadOnlyList<ProductRule> rules, IUpdaterLogger logger)
   {
      _rules = rules ?? throw new System.ArgumentNullException(nameof(rules));
      _logger = logger ?? throw new System.ArgumentNullException(nameof(logger));
   }

   /// <summary>
   /// The scalar is read as an invariant-culture number: 1 is present, while 0, null or non-numeric
   /// text is not.
   /// </summary>
   private static bool IsPresent(object? scalar)
   {
      return decimal.TryParse(Convert.ToString(scalar, CultureInfo.InvariantCulture), NumberStyles.Number,
         CultureInfo.InvariantCulture, out var parsed) && parsed != decimal.Zero;
   }

   /// <summary>
   /// Tests a package name against a pattern where the percent sign replaces any number of characters and the
   /// other characters are compared exactly, case-insensitively.
   /// </summary>
   private static bool MatchesPackagePattern(string name, string pattern)
   {
      // Example: pattern "Crm%App%" on name "CrmSalesApp" splits into "Crm", "App" and "". The
      // prefix matches, "App" is found after position 3, and the empty tail always matches. Unlike
      // SQL LIKE, "_" here matches only itself.
      var segments = pattern.Split('%');
      if (segments.Length == 1)
      {
         return string.Equals(name, pattern, StringComparison.OrdinalIgnoreCase);
      }

      if (!name.StartsWith(segments[0], StringComparison.OrdinalIgnoreCase))
      {
         return false;
      }

      var position = segments[0].Length;

      // each middle segment must appear after the previous one
      for (var i = 1; i < segments.Length - 1; i++)
      {
         var index = name.IndexOf(segments[i], position, StringComparison.OrdinalIgnoreCase);
         if (index < 0)
         {
            return false;
         }

         position = index + segments[i].Length;
      }

      // the rest of the name must leave room for a final segment and must end with it
      var tail = segments[^1];
      // The length check stops the tail overlapping earlier matches. For pattern "A%AB" and name
      // "AB", the tail "AB" needs 2 characters but only 1 remains after "A", so the result is
      // false even though the name ends with "AB".
      return name.Length - position >= tail.Length && name.EndsWith(tail, StringComparison.OrdinalIgnoreCase);
   }

   /// <summary>
   /// Resolves the database packages of the site: for each rule, the package is considered installed when the site database
   /// contains the matching row of the <c>SysPackage</c> table.
   /// </summary>
   private List<string> GetDbProducts(string? dbEngineType, Func<IDbRepository> getDbRepository)
   {
      // With an unrecognised engine no query runs, getDbRepository is never called, and the
      // expected list is empty.
      var sqlTemplate = GetSqlTemplate(dbEngineType);
      if (sqlTemplate is null)
      {
         return new List<string>();
      }

      // One repository instance serves the queries for all rules.
      var dbRepository = getDbRepository();
      return _rules
         .Where(rule => HasDbPackage(dbRepository, sqlTemplate.Replace(PackagePlaceholder, rule.Package)))
         .Select(rule => rule.Product)
         .ToList();
   }

   /// <summary>
   /// A failed query gets the package counted as not present.
   /// </summary>
   private bool HasDbPackage(IDbRepository dbRepository, string sql)
   {
      // Each rule's query is independent, so one failure leaves the other rules unaffected.
      try
      {
         return IsPresent(dbRepository.ExecuteScalarSql(sql));
      }
      catch (Exception exception)
      {
         _logger.WriteLineDebug("Product check query failed, the package counts as not present: " +
                                exception.Message);
         return false;
      }
   }

   /// <summary>
   /// Resolves the install packages of the site: a file name of a compressed package in the packages
   /// directory stands for an installed package.
   /// </summary>
   private List<string> GetPackageProducts(string? packagesPath)
   {
      // A null, empty or absent directory gives an empty actual list rather than an error.
      if (string.IsNullOrEmpty(packagesPath) || !Directory.Exists(packagesPath))
      {
         return new List<string>();
      }

      // Only the last extension is removed: "Crm_App.gz" gives "Crm_App", and "a.tar.gz" gives
      // "a.tar".
      var packageNames = Directory.EnumerateFiles(packagesPath, PackageFilePattern)
         .Select(Path.GetFileNameWithoutExtension)
         .ToArray();

      return _rules
         .Where(rule => packageNames.Any(name => MatchesPackagePattern(name!, rule.Package)))
         .Select(rule => rule.Product)
         .ToList();
   }

   public static string? GetSqlTemplate(string? dbEngineType)
   {
      // Parsing trims and ignores case. IsDefined rejects numeric text such as "42", which
      // TryParse alone would accept as an undefined enum value.
      return !Enum.TryParse<DbEngineType>(dbEngineType?.Trim(), true, out var engineType) || !Enum.IsDefined(engineType)
         ? null
         : engineType switch
         {
            DbEngineType.MsSql or DbEngineType.AzureSql => MsSqlTemplate,
            DbEngineType.Oracle => OracleTemplate,
            DbEngineType.PostgreSql => PostgreSqlTemplate,
            _ => null
         };
   }
   
   /// <summary>
   /// Resolves the products of the site.
   /// </summary>
   /// <returns>The expected database packages and the diff between the actual install packages and the expectation.</returns>
   public ProductDiff Run(string? dbEngineType, Func<IDbRepository> getDbRepository, string? packagesPath)
   {
      // The repository factory is required even when the engine is unknown and it will not be
      // called.
      ArgumentNullException.ThrowIfNull(getDbRepository);

      var expected = GetDbProducts(dbEngineType, getDbRepository);
      var actual = GetPackageProducts(packagesPath);
      // Overrides from all rules are pooled, so any rule can excuse any product from Lacks.
      var overriddenProducts = new HashSet<string>(_rules.SelectMany(rule => rule.Override), StringComparer.OrdinalIgnoreCase);

      // Example: expected [A, B], actual [B, C] and overrides {A} give Extra [C] and Lacks [].
      // Overrides never remove entries from Extra.
      return new ProductDiff
      {
         Expected = expected,
         Extra = actual.Where(product => !expected.Contains(product, StringComparer.OrdinalIgnoreCase)).ToList(),
         Lacks = expected.Where(product => !actual.Contains(product, StringComparer.OrdinalIgnoreCase))
            .Where(product => !overriddenProducts.Contains(product)).ToList()
      };
   }

   private readonly IUpdaterLogger _logger;
}
