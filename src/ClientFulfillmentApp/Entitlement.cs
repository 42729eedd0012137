/*
 * Holds one row of the welcome window's entitlement list: a display name, a download flag the user
 * can change, an identifier, a package size in bytes, whether the package is already present, and
 * a download-time text that has already been formatted.
 */
#region

using Torritix.Core.Localization;

#endregion

namespace Torritix.ClientFulfillmentApp
{
    /// <summary>
    /// This class represents a single entitlement.
    /// This class is used as a model in DeliveryTray's WelcomeWindow class.
    /// </summary>    
    public class Entitlement
    {
        #region Constructors

        /// <summary>
        /// Each argument is stored unchanged in the matching property, so a null name or time
        /// string is kept as given.
        /// </summary>
        public Entitlement(string entitlementName, bool download, int id, ulong sizeInBytes, bool isPreloaded, string downloadTime)
        {
            this.EntitlementName = entitlementName;
            this.Download = download;
            this.ID = id;
            this.SizeInBytes = sizeInBytes;
            this.IsPreloaded = isPreloaded;
            this.DownloadTime = downloadTime;
        }

        #endregion

        #region Properties

        public string EntitlementName { get; set; }

        /// <summary>
        /// WelcomeWindow reads this flag to decide which entitlements are sent as enabled and
        /// whether its start button stays enabled.
        /// </summary>
        public bool Download { get; set; }

        public int ID { get; set; }

        public ulong SizeInBytes { get; set; }

        public bool IsPreloaded { get; set; }

        public string DownloadTime { get; set; }

        #endregion
    }
}
