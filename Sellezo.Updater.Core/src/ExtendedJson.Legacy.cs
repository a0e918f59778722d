/*
 * Extension helpers over System.Text.Json that turn a string or object into a JsonElement and read
 * a property by name regardless of case. The first matching property wins. When no property
 * matches, the result is a default JsonProperty whose value is Undefined.
 */
using System;
using System.Linq;
using System.Text.Json;

namespace Sellezo.Updater
{
    public static class ExtendedJson
    {
        public static JsonElement ToJsonElement(this string jsonString)
        {
            return JsonSerializer.Deserialize<JsonElement>(jsonString);
        }

        public static JsonElement ToJsonElement<T>(this T jsonObject) where T : class
        {
            var plainString = JsonSerializer.Serialize(jsonObject);
            return plainString.ToJsonElement();
        }

        /// <summary>
        /// EnumerateObject throws when the element is not a JSON object.
        /// </summary>
        public static JsonProperty GetJsonPropertyIgnoreCase(this JsonElement jsonElement, string propertyName)
        {
            return jsonElement
                .EnumerateObject()
                .FirstOrDefault(property
                    => string.Equals(property.Name, propertyName, StringComparison.InvariantCultureIgnoreCase)
                );
        }

        public static string GetStringIgnoreCase(this JsonElement jsonElement, string propertyName)
        {
            // String values come back unquoted, and other kinds come back as raw JSON text.
            return jsonElement.GetJsonPropertyIgnoreCase(propertyName).Value.ToString();
        }

        /// <summary>
        /// Returns null for a missing property instead of converting the undefined value.
        /// </summary>
        public static string GetStringIgnoreCaseOrNull(this JsonElement jsonElement, string propertyName)
        {
            var jsonValue = jsonElement.GetJsonPropertyIgnoreCase(propertyName).Value;
            return jsonValue.ValueKind == JsonValueKind.Undefined ? null : jsonValue.ToString();
        }
    }
}
