namespace Torritix.Core
{
    /// <summary>
    /// Constants shared by the tray app, its pipe client and the service.
    /// </summary>
    public static class k
    {
        /// <summary>
        /// Names the single-instance mutex.
        /// </summary>
        public const string AppGuid = "df75aa0d-cbb5-411a-ad3f-c0d481bef068";

        public const string AppDisplayName = "Torritix Digital Delivery";

        public const string WinSvcName = "TorritixDigitalDelivery";

        /// <summary>
        /// The product's key under HKEY_LOCAL_MACHINE, where every ConfigKey value lives.
        /// </summary>
        public const string RegistryKey = @"SOFTWARE\Torritix\DigitalDelivery";

        public const string DefaultPipeServiceUrl = "net.pipe://localhost/TorritixDigitalDelivery/PipeService";

        public const string DefaultDawsUrl = "https://daws.example/api/event";

        public const string HelpUrl = "https://support.example/digitaldelivery/help";

        /// <summary>
        /// Names of the settings kept under RegistryKey.
        /// </summary>
        public static class ConfigKey
        {
            public const string UserAgreedToStartDownloading = "UserAgreedToStartDownloading";
            public const string IsUpgrading = "IsUpgrading";
            public const string EntitlementServiceUrl = "EntitlementServiceUrl";

            /// <summary>
            /// The WCF address of the service. A net.tcp:// value selects the TCP binding.
            /// </summary>
            public const string PipeServiceUrl = "PipeServiceUrl";

            /// <summary>
            /// Where analytics (DAWS) events are posted.
            /// </summary>
            public const string DawsUrl = "DawsUrl";
        }

        public static class File
        {
            /// <summary>
            /// Starts the Windows service; it sits beside the tray app.
            /// </summary>
            public const string WinSvcAdminExe = "WinSvcAdmin.exe";

            /// <summary>
            /// The switch passed to WinSvcAdminExe.
            /// </summary>
            public const string EulaAccepted = "/EulaAccepted";
        }
    }
}
