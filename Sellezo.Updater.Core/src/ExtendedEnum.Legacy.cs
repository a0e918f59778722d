/*
 * Parses enum names case-insensitively, either throwing EnumException or returning a fallback on
 * failure, and joins an enum's names with pipes, such as "A|B|C".
 */
using System;
using System.Linq;

namespace Sellezo.Updater
{
    public static class ExtendedEnum
    {
        /// <summary>
        /// Aggregate throws on an enum with no members.
        /// </summary>
        public static string GetNames<TEnum>() where TEnum : struct
        {
            return Enum.GetNames(typeof(TEnum)).Aggregate((a, b) => a + "|" + b);
        }

        public static TEnum GetValue<TEnum>(string value) where TEnum : struct
        {
            if (!Enum.TryParse(value, true, out TEnum result))
            {
                throw new Exceptions.EnumException<TEnum>(value);
            }

            return result;
        }

        public static TEnum TryGetValue<TEnum>(string value, TEnum defaultValue) where TEnum : struct
        {
            if (!Enum.TryParse(value, true, out TEnum result))
            {
                return defaultValue;
            }

            return result;
        }
    }
}
