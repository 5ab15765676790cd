using System;
using System.Reflection;

namespace SOLROTIA.Logging
{
    /// <summary>
    /// Reads the StringValueAttribute of enum members; a member without one reads as its name.
    /// </summary>
    public static class StringEnum
    {
        public static string GetStringValue(Enum value)
        {
            FieldInfo field = value.GetType().GetField(value.ToString());
            if (field == null)
            {
                return value.ToString();
            }
            StringValueAttribute[] attributes = (StringValueAttribute[])field.GetCustomAttributes(typeof(StringValueAttribute), false);
            return attributes.Length > 0 ? attributes[0].Value : value.ToString();
        }

        /// <summary>
        /// The member of enumType whose string value is stringValue; ArgumentException if none.
        /// </summary>
        public static object Parse(Type enumType, string stringValue)
        {
            foreach (Enum value in Enum.GetValues(enumType))
            {
                if (GetStringValue(value) == stringValue)
                {
                    return value;
                }
            }
            throw new ArgumentException(string.Format("'{0}' is not a value of {1}", stringValue, enumType.Name));
        }
    }
}
