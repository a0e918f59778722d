/*
 * Reports an unsupported enum value, with a message naming the rejected text and the allowed names
 * from ExtendedEnum.GetNames<T>().
 */
namespace Sellezo.Updater.Exceptions
{
	using System;

	public class EnumException<T> : NotSupportedException where T : struct
	{
		public EnumException(string value) : base($"Not supported {typeof(T).Name}: '{value}'.\n" +
			$"Please use only one of {ExtendedEnum.GetNames<T>()}")
		{
		}
	}
}
