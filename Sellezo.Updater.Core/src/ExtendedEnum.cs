/*
 * Converts between strings and enum values: GetNames lists the members for messages, GetValue
 * parses strictly and throws, and TryGetValue falls back to a default.
 */
namespace Sellezo.Updater {
	using System;
	using System.Linq;
	using Exceptions;

	public static class ExtendedEnum {
		/// <summary>
		/// Gets all enum names as string separated with '|'.
		/// </summary>
		/// <returns>Enum names as string.</returns>
		public static string GetNames<TEnum>() where TEnum : struct =>
			Enum.GetNames(typeof(TEnum)).Aggregate((a, b) => a + '|' + b);

		/// <summary>
		/// Converts string to enum type.
		/// </summary>
		/// <exception cref="EnumException{TEnum}">Thrown when provided value is unable to be converted to enum.</exception>
		public static TEnum GetValue<TEnum>(string value) where TEnum : struct {
			// Parsing ignores case and, like any Enum.TryParse, also accepts numeric text, so "5"
			// succeeds even when no member has that value; null or unmatched text throws
			// EnumException.
			if (!Enum.TryParse(value, true, out TEnum result))
				throw new EnumException<TEnum>(value);

			return result;
		}

		/// <summary>
		/// Converts string to enum type.
		/// </summary>
		/// <remarks>Returns default value if input value could not be parsed to enum type.</remarks>
		/// <returns>Returns enum type from string value.</returns>
		public static TEnum TryGetValue<TEnum>(this string value, TEnum defaultValue) where TEnum : struct {
			// Same parsing as GetValue, but any failure yields defaultValue instead of an
			// exception.
			return !Enum.TryParse(value, true, out TEnum result) ? defaultValue : result;
		}
	}
}
