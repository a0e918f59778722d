/*
 * Reflection helpers over the assembly that contains this class, which is found once and cached.
 * FindTypes filters that assembly's types by namespace, the generic overload narrows them to
 * implementers of T, and GetInstancesFromTypes creates an object for each match. The version
 * helpers read the version from an assembly's name metadata, either of a loaded assembly or of a
 * file on disk.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Sellezo.Updater;

/// <summary>
/// Provides extended reflection capabilities for searching, discovering, and instantiating types within the current
/// assembly.
/// </summary>
/// <remarks>ExtendedReflection simplifies common reflection tasks such as finding types by name or namespace,
/// enumerating types that implement a specific interface, and creating instances of discovered types. All operations
/// are performed on the assembly containing this class.</remarks>
public static class ExtendedReflection
{
    /// <summary>
    /// This is filled on first use through CurrentAssembly. Two threads racing would both get the
    /// same executing assembly, so the only cost is a repeated lookup.
    /// </summary>
    private static Assembly _currentAssembly;

    /// <summary>
    /// Gets the assembly that contains the currently executing code.
    /// </summary>
    public static Assembly CurrentAssembly => _currentAssembly ??= Assembly.GetExecutingAssembly();

    /// <summary>
    /// Searches the current assembly for a type with the specified name and optional namespace.
    /// </summary>
    /// <remarks>The search is performed in the current assembly, which is the assembly containing the
    /// executing code. If multiple types share the same name but are in different namespaces, specifying the namespace
    /// is recommended to avoid ambiguity.</remarks>
    /// <param name="typeName">The name of the type to find. Cannot be null or empty.</param>
    /// <param name="nameSpace">The namespace of the type to find, or null to search for a type with the specified name in any namespace.</param>
    /// <returns>A <see cref="Type"/> representing the found type if it exists in the specified namespace; otherwise, <see
    /// langword="null"/> if no matching type is found.</returns>
    public static Type FindType(string typeName, string nameSpace = null)
    {
        // GetTypes is called afresh each time, and the first match in the assembly's type order is
        // returned. Names compare case-insensitively, so "updaterconfig" finds UpdaterConfig. With
        // no namespace given, whichever of two same-named types comes first wins.
        return CurrentAssembly
            .GetTypes()
            .FirstOrDefault(type => string.Equals(type.Name, typeName, StringComparison.OrdinalIgnoreCase)
                                     && (string.IsNullOrEmpty(nameSpace) || string.Equals(type.Namespace, nameSpace, StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>
    /// Retrieves all types defined in the current assembly that belong to the specified namespace.
    /// </summary>
    /// <remarks>The search is performed only within the current assembly and does not include types from
    /// other assemblies or nested namespaces.</remarks>
    /// <param name="nameSpace">The name of the namespace to search for types. The comparison is case-insensitive.</param>
    /// <returns>An enumerable collection of <see cref="Type"/> objects representing all types defined in the specified
    /// namespace within the current assembly. The collection is empty if no types are found.</returns>
    public static IEnumerable<Type> FindTypes(string nameSpace)
    {
        // The namespace must match exactly, ignoring case, so "Sellezo.Updater" does not return
        // types from "Sellezo.Updater.Command". A null namespace matches types in the global
        // namespace. The filter is lazy and runs when the result is enumerated.
        return CurrentAssembly
            .GetTypes()
            .Where(type => string.Equals(type.Namespace, nameSpace, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Searches the current assembly for all types that are declared in the specified namespace and implement the
    /// specified interface.
    /// </summary>
    /// <remarks>Only types that implement the specified interface and are declared in the given namespace
    /// are returned. Types from other assemblies or in different namespaces are not included.</remarks>
    /// <typeparam name="T">The interface type to match. Only types that implement this interface will be returned.</typeparam>
    /// <param name="nameSpace">The namespace to search for candidate types. Only types declared in this namespace are considered.</param>
    /// <returns>An enumerable collection of types that implement the specified interface and are declared in the specified
    /// namespace. The collection will be empty if no matching types are found.</returns>
    public static IEnumerable<Type> FindTypes<T>(string nameSpace)
    {
        // GetInterfaces includes interfaces inherited from base types, and Contains compares exact
        // types. T therefore matches only as an interface; a base class given as T never matches.
        return FindTypes(nameSpace).Where(t => t.GetInterfaces().Contains(typeof(T)));
    }

    /// <summary>
    /// Retrieves instances of all types in the specified namespace that implement the specified type.
    /// </summary>
    /// <typeparam name="T">The type to which discovered instances must be assignable. Must be a reference type.</typeparam>
    /// <param name="nameSpace">The namespace to search for candidate types. Only types within this namespace are considered.</param>
    /// <returns>An enumerable collection of instances of types that can be assigned to <typeparamref name="T"/> and are
    /// defined in the specified namespace. The collection is empty if no matching types are found.</returns>
    public static IEnumerable<T> GetInstancesFromTypes<T>(string nameSpace) where T : class
    {
        // Each matching type needs a public parameterless constructor, or Activator.CreateInstance
        // throws. Sellezon is lazy, so every enumeration of the result builds new instances.
        return FindTypes<T>(nameSpace)
            .Select(t => Activator.CreateInstance(t) as T);
    }

    /// <summary>
    /// Gets the version of the assembly.
    /// </summary>
    /// <param name="assembly">The assembly from which to retrieve the version information. Cannot be null.</param>
    /// <returns>A <see cref="Version"/> object that represents the version number of the specified <paramref name="assembly"/>.</returns>
    public static Version GetAssemblyVersion(this Assembly assembly)
    {
        // Returns the four-part version stored in the assembly's name, such as 1.2.3.4.
        return assembly.GetName()?.Version;
    }

    /// <summary>
    /// Retrieves the version of the assembly located at the specified file path.
    /// </summary>
    /// <param name="filePath">The full path to the assembly file for which to obtain version information. Cannot be null or empty.</param>
    /// <returns>A <see cref="Version"/> object representing the version of the assembly at the specified path, or null if the
    /// version cannot be determined.</returns>
    public static Version GetAssemblyVersion(string filePath)
    {
        // GetAssemblyName reads the file's metadata without loading the assembly into the process.
        // It throws if the file is missing or is not a .NET assembly.
        return AssemblyName.GetAssemblyName(filePath)?.Version;
    }
}
