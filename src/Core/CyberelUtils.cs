using System;
using Microsoft.Win32;

namespace Torritix.Core
{
    public static class CyberelUtils
    {
        private static readonly Lazy<bool> isCyberel = new Lazy<bool>(ReadIsCyberel);

        /// <summary>
        /// True on a machine whose BIOS names Cyberel as the manufacturer; such machines get the
        /// Cyberel artwork.
        /// </summary>
        public static bool IsCyberel
        {
            get { return isCyberel.Value; }
        }

        private static bool ReadIsCyberel()
        {
            object manufacturer = Registry.GetValue(@"HKEY_LOCAL_MACHINE\HARDWARE\DESCRIPTION\System\BIOS", "SystemManufacturer", null);
            return manufacturer != null && manufacturer.ToString().IndexOf("Cyberel", StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }
}
