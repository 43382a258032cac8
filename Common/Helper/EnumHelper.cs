using Common.Enum;
using System;
using System.Linq;
using System.Reflection;

namespace Common.Helper
{
    public static class EnumHelper
    {
        /// <summary>
        /// The member of T named by value, ignoring case. Throws on any other text, so that a
        /// caller rejects the line.
        /// </summary>
        public static T ToEnumValue<T>(this string value) where T : struct, System.Enum
        {
            if (!System.Enum.TryParse(value?.Trim(), true, out T result) || !System.Enum.IsDefined(typeof(T), result))
            {
                throw new ArgumentException($"'{value}' is not a {typeof(T).Name}.");
            }

            return result;
        }

        public static T? ToEnumOrNull<T>(this string value) where T : struct, System.Enum
        {
            try
            {
                return value.ToEnumValue<T>();
            }
            catch (ArgumentException)
            {
                return null;
            }
        }

        public static T? ToEnumOrNull<T>(this int? value) where T : struct, System.Enum
        {
            return value.HasValue ? (T)(object)value.Value : (T?)null;
        }

        /// <summary>
        /// Whether the unit measures a weight or a volume.
        /// </summary>
        public static UMsAttribute GetUMsAttribute(this UMs um)
        {
            return typeof(UMs).GetFields(BindingFlags.Public | BindingFlags.Static)
                .Where(f => (UMs)f.GetValue(null) == um)
                .Select(f => f.GetCustomAttribute<UMsAttribute>())
                .FirstOrDefault(a => a != null) ?? new UMsAttribute();
        }
    }
}
