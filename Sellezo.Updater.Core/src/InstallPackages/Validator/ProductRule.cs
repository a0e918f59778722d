/*
 * Holds one product rule, read from the product list and consumed by the product comparison.
 */
namespace Sellezo.Updater.InstallPackages.Validator;

using System;
using System.Collections.Generic;

/// <summary>
/// A product, the package name pattern that identifies it and the products it overrides.
/// </summary>
public sealed class ProductRule
{
   public string Product { get; }

   public string Package { get; }

   public IReadOnlyList<string> Override { get; }

   /// <summary>
   /// Product and package must not be null. A null override list becomes an empty array, so
   /// Override is never null.
   /// </summary>
   public ProductRule(string product, string package, IReadOnlyList<string> overrideProducts)
   {
      Product = product ?? throw new ArgumentNullException(nameof(product));
      Package = package ?? throw new ArgumentNullException(nameof(package));
      Override = overrideProducts ?? Array.Empty<string>();
   }
}
