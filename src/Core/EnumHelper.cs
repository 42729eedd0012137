using System;

namespace Torritix.Core
{
    public static class EnumHelper
    {
        /// <summary>
        /// The member of TEnum whose value is value, or fallback when TEnum defines none.
        /// </summary>
        public static TEnum FromValue<TEnum, TValue>(TValue value, TEnum fallback) where TEnum : struct
        {
            if (Enum.IsDefined(typeof(TEnum), value))
                return (TEnum)Enum.ToObject(typeof(TEnum), value);
            return fallback;
        }
    }
}
