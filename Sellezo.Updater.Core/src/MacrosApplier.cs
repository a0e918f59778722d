/*
 * Replaces placeholder keys in text with their values, either verbatim or escaped for JSON string
 * literals. The same rules apply to single files and to every file in a folder that matches a
 * mask. The file variants overwrite the file in place and can copy it to a .bak file first.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace Sellezo.Updater
{
	public static class MacrosApplier
	{
		/// <summary>
		/// Macros every scenario gets, such as ${WebRootDirectory}; UpdateScenario sets them when it loads a scenario.
		/// </summary>
		public static IDictionary<string, string> CommonMacros { get; set; } = new Dictionary<string, string>();

		/// <summary>
		/// Escapes a string so that it can be inserted between the quotes of a JSON string literal. Only the RFC 8259
		/// escapes are produced: the quote, the backslash and the ASCII control characters. The result contains no
		/// quotes, so a macro value cannot terminate the enclosing string and inject its own JSON.
		/// </summary>
		private static string EscapeJsonString(string value) {
			// Null and empty values are returned as they are.
			if (string.IsNullOrEmpty(value)) {
				return value;
			}
			var result = new StringBuilder(value.Length);
			foreach (var symbol in value) {
				switch (symbol) {
					case '"':
						result.Append("\\\"");
						break;
					case '\\':
						result.Append("\\\\");
						break;
					default:
						//any other control character has no single-character escape, so \u0000-\u001f appear here
						if (symbol < ' ') {
							result.Append("\\u").Append(((int)symbol).ToString("x4", CultureInfo.InvariantCulture));
						} else {
							result.Append(symbol);
						}
						break;
				}
			}
			return result.ToString();
		}

		/// <summary>
		/// Applies macros to a text.
		/// </summary>
		public static string Apply(string text, IDictionary<string, string> macros, bool escapeBackslash = false,
			bool ignoreCase = false) {
			// Keys are replaced in dictionary order, so a value that contains a later key is
			// expanded as well.
			foreach (var macrosKey in macros) {
				text = text?.Replace(macrosKey.Key, macrosKey.Value,
					ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
			}

			// Doubling runs after substitution, so it covers both the inserted values and the
			// original text. For example, C:\a becomes C:\\a.
			if (escapeBackslash) {
				text = text.Replace("\\", "\\\\");
			}

			return text;
		}

		/// <summary>
		/// Applies <paramref name="macros"/> to <paramref name="text"/> and escapes the substituted values so that the
		/// result is a valid piece of JSON even though the placeholders sit inside string literals. <see cref="Apply"/>
		/// inserts values verbatim, which is fine for non-JSON sources (connection strings, web.config) and would
		/// corrupt a customConfig document: a Windows path becomes an escape sequence and Deserialize fails, while a
		/// value like "} null123{" rebuilds an object with an undeclared field. This corruption sits upstream of all
		/// validation, so no schema check on the parsed result could catch it.
		/// </summary>
		public static string ApplyToJson(string text, IDictionary<string, string> macros) {
			ArgumentNullException.ThrowIfNull(macros);
			// The template is JSON already, so its own escapes such as \" or \\ stay as they are;
			// only the values are escaped. For example, C:\site goes in as C:\\site and parses back
			// to C:\site.
			string result = text;
			foreach (var macrosKey in macros) {
				result = result?.Replace(macrosKey.Key, EscapeJsonString(macrosKey.Value));
			}
			return result;
		}

		/// <summary>
		/// Applies macros to a file content. With <paramref name="replaceCommonMacros"/> the
		/// <see cref="CommonMacros"/> not given in <paramref name="macros"/> are applied too; without
		/// <paramref name="strictMatch"/> keys match regardless of case.
		/// </summary>
		public static void ApplyToDirectory(string directory, string mask, IDictionary<string, string> macros,
			bool escapeBackslash = false, bool saveBackup = false, bool replaceCommonMacros = false, bool strictMatch = true) {
			if (replaceCommonMacros) {
				macros = macros.Concat(CommonMacros.Where(m => !macros.ContainsKey(m.Key))).ToDictionary(m => m.Key, m => m.Value);
			}
			// Only the top folder is searched, because GetFiles without a SearchOption does not
			// recurse.
			var fileNames = Directory.GetFiles(directory, mask);
			foreach (string fileName in fileNames) {
				ApplyToFile(fileName, macros, escapeBackslash, saveBackup, !strictMatch);
			}
		}

		/// <summary>
		/// Applies macros to a file content.
		/// </summary>
		public static void ApplyToFile(string filePath, IDictionary<string, string> macros, bool escapeBackslash = false,
			bool saveBackup = false, bool ignoreCase = false) {

			if (saveBackup) {
				// Any previous .bak is overwritten, and the copy is made before the file is
				// rewritten.
				string backupPath = filePath + ".bak";
				File.Copy(filePath, backupPath, true);
			}

			string newContent = ApplyFromFile(filePath, macros, escapeBackslash, ignoreCase);
			// The file is rewritten in full with the substituted text.
			File.WriteAllText(filePath, newContent);
		}

		/// <summary>
		/// Gets file content with applied macros.
		/// </summary>
		public static string ApplyFromFile(string filePath, IDictionary<string, string> macros, bool escapeBackslash = false,
			bool ignoreCase = false) {
			string oldContent = File.ReadAllText(filePath);
			return Apply(oldContent, macros, escapeBackslash, ignoreCase);
		}
	}
}
