using Microsoft.Win32;

namespace Torritix.Core
{
    public static class RegistryHelper
    {
        /// <summary>
        /// The string value name under the product's HKLM key, or defaultValue when the key or
        /// the value is missing.
        /// </summary>
        public static string GetSetting(string name, string defaultValue)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(k.RegistryKey))
            {
                object value = key == null ? null : key.GetValue(name);
                return value == null ? defaultValue : value.ToString();
            }
        }
    }
}
