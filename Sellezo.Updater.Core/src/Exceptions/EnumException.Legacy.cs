/*
 * Builds a message naming the unsupported value of enum T and listing its allowed names from
 * ExtendedEnum.GetNames, then throws it as a NotSupportedException.
 */
using System;

namespace Sellezo.Updater.Exceptions
{
    public class EnumException<T> : NotSupportedException
        where T : struct
    {
        public EnumException(string value)
        {
            var optionList = ExtendedEnum.GetNames<T>();
            throw new NotSupportedException($"Not supported {typeof(T).Name}: '{value}'.\n" +
                $"Please use only one of {optionList}");
        }
    }
}
