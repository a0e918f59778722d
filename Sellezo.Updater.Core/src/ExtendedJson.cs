/*
 * Adds JSON helpers on System.Text.Json. Text or an object is turned into a JsonElement, and
 * properties are looked up by name without regard to case. The string readers are built on that
 * lookup.
 */
namespace Sellezo.Updater {
	using System;
	using System.Text.Json;

	/// <summary>
	/// Методы расширения для работы с Json.
	/// </summary>
	public static class ExtendedJson {
		/// <summary>
		/// Конвертация строки в JsonElement.
		/// </summary>
		public static JsonElement ToJsonElement(this string jsonString) {
			return JsonSerializer.Deserialize<JsonElement>(jsonString);
		}

		/// <summary>
		/// Конвертация объекта в JsonElement.
		/// </summary>
		public static JsonElement ToJsonElement<T>(this T jsonObject) where T : class {
			// Serializes and then parses the text again, so the element reflects the serializer's
			// default naming and options.
			return JsonSerializer.Serialize(jsonObject).ToJsonElement();
		}

		/// <summary>
		/// Получить свойство из Json (регистронезависимое сравнение).
		/// </summary>
		public static JsonProperty GetJsonPropertyIgnoreCase(this JsonElement jsonElement, string propertyName) {
			// EnumerateObject needs an object element; the first property matching by invariant
			// culture ignoring case is returned, so with "id" and "ID" both present the earlier
			// one wins.
			foreach (var property in jsonElement.EnumerateObject()) {
				if (string.Equals(property.Name, propertyName, StringComparison.InvariantCultureIgnoreCase))
					return property;
			}
			// A default JsonProperty means not found; its Value has ValueKind Undefined, which
			// GetStringIgnoreCaseOrNull checks.
			return default;
		}

		/// <summary>
		/// Получить строковое представление свойства.
		/// </summary>
		public static string GetStringIgnoreCase(this JsonElement jsonElement, string propertyName) {
			return jsonElement.GetJsonPropertyIgnoreCase(propertyName).Value.ToString();
		}

		/// <summary>
		/// Получить строковое представление свойства или null, если свойство отсутствует.
		/// </summary>
		public static string GetStringIgnoreCaseOrNull(this JsonElement jsonElement, string propertyName) {
			JsonElement element = jsonElement.GetJsonPropertyIgnoreCase(propertyName).Value;
			// For a string value ToString gives the text itself, for other kinds the raw JSON,
			// e.g. {"Port": 80} gives "80".
			return element.ValueKind == JsonValueKind.Undefined ? null : element.ToString();
		}
	}
}
