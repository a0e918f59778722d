/*
 * Finds types in the executing assembly by name or namespace, matched without regard to case, and
 * creates instances of those implementing a given interface; it also reads assembly versions from
 * a loaded assembly or a file path. The assembly is looked up once and cached in a static field
 * that every lookup shares.
 */
using System.Reflection;

namespace Sellezo.Updater;

/// <summary>
/// Extended methods for working with .NET reflection.
/// </summary>
public static class ExtendedReflection
{
	private static Assembly _currentAssembly;

	public static Assembly CurrentAssembly => _currentAssembly ??= Assembly.GetExecutingAssembly();

	/// <summary>
	/// A null or empty namespace matches any namespace, so the first same-named type listed wins.
	/// </summary>
	public static Type FindType(string typeName, string nameSpace = null) => CurrentAssembly
		.GetTypes()
		.FirstOrDefault(type =>
			string.Equals(type.Name, typeName, StringComparison.OrdinalIgnoreCase)
			&& (string.IsNullOrEmpty(nameSpace)
			|| string.Equals(type.Namespace, nameSpace, StringComparison.OrdinalIgnoreCase)));

	public static IEnumerable<Type> FindTypes(string nameSpace) => CurrentAssembly
		.GetTypes()
		.Where(type => string.Equals(type.Namespace, nameSpace, StringComparison.OrdinalIgnoreCase));

	/// <summary>
	/// Only interfaces match here, because GetInterfaces never lists base classes.
	/// </summary>
	public static IEnumerable<Type> FindTypes<T>(string nameSpace) => FindTypes(nameSpace)
		.Where(t => t.GetInterfaces().Contains(typeof(T)));

	/// <summary>Return instances created from types that implement T.</summary>
	public static IEnumerable<T> GetInstancesFromTypes<T>(string nameSpace) where T : class
		=> FindTypes<T>(nameSpace)
			.Select(t => Activator.CreateInstance(t) as T);

	public static Version GetAssemblyVersion(this Assembly assembly) => assembly.GetName()?.Version;

	public static Version GetAssemblyVersion(string filePath) => AssemblyName.GetAssemblyName(filePath)?.Version;
}
