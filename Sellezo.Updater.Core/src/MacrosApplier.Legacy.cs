/*
 * Replaces placeholder keys with values in text, in one file, or in each top-level file of a
 * directory that matches a mask. A file is rewritten in place, after an optional .bak copy.
 */
using System.Collections.Generic;
using System.IO;

namespace Sellezo.Updater;

/// <summary>
/// Replaces macroses in files with values.
/// </summary>
public static class MacrosApplier
{
	/// <summary>
	/// Replaces macroses in <paramref name="text" />.
	/// </summary>
	/// <returns>Returns new text</returns>
	public static string Apply(string text, IDictionary<string, string> macros, bool escapeBackslash = false)
	{
		// Keys are replaced in dictionary enumeration order. A value that contains a key
		// enumerated later is replaced again.
		foreach (var item in macros)
		{
			text = text?.Replace(item.Key, item.Value);
		}

		// Escaping runs after substitution, so it doubles backslashes from both the text and the
		// inserted values; C:\app becomes C:\\app.
		if (escapeBackslash)
		{
			text = text.Replace(@"\", @"\\");
		}

		return text;
	}

	/// <summary>
	/// Replaces macroses in files with values.
	/// </summary>
	public static void ApplyToDirectory(string directory, string mask, IDictionary<string, string> macros, bool escapeBackslash = false, bool saveBackup = false)
	{
		var files = Directory.GetFiles(directory, mask);
		foreach (var file in files)
		{
			ApplyToFile(file, macros, escapeBackslash, saveBackup);
		}
	}

	/// <summary>
	/// Replaces macroses in file.
	/// </summary>
	public static void ApplyToFile(string filePath, IDictionary<string, string> macros, bool escapeBackslash = false, bool saveBackup = false)
	{
		if (saveBackup)
		{
			// The backup is overwritten on every call, so it holds the file as it was just before
			// this call.
			var backupFilePath = filePath + ".bak";
			File.Copy(filePath, backupFilePath, overwrite: true);
		}

		string text = ApplyFromFile(filePath, macros, escapeBackslash);
		File.WriteAllText(filePath, text);
	}

	/// <summary>
	/// Reads file and replaces macroses with values.
	/// </summary>
	/// <returns>Returns new text</returns>
	public static string ApplyFromFile(string filePath, IDictionary<string, string> macros, bool escapeBackslash = false)
	{
		var text = File.ReadAllText(filePath);
		string newText = Apply(text, macros, escapeBackslash);
		return newText;
	}
}
