using System;
using System.Management;

namespace Torritix.Evrovex.WebApps.Fulfillment.Client
{
    public static class ServiceTagWrapper
    {
        /// <summary>
        /// The machine's service tag, the BIOS serial number; empty when it can't be read.
        /// </summary>
        public static string GetServiceTag()
        {
            try
            {
                using (var searcher = new ManagementObjectSearcher("SELECT SerialNumber FROM Win32_BIOS"))
                {
                    foreach (ManagementBaseObject bios in searcher.Get())
                    {
                        return Convert.ToString(bios["SerialNumber"]).Trim();
                    }
                }
            }
            catch (Exception)
            {
                // No WMI: no tag to show.
            }
            return string.Empty;
        }
    }
}
