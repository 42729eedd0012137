using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.Serialization;
using Torritix.CDA.DigitalFulfillment.Contracts;

namespace Torritix.NamedPipe
{
    /// <summary>
    /// One entitlement as the tray app shows it. It crosses the pipe, and State raises
    /// PropertyChanged so that a bound list follows the service's updates.
    /// </summary>
    [DataContract]
    public class EntitlementUiWrapper : INotifyPropertyChanged
    {
        private EntitlementUiState state;

        public event PropertyChangedEventHandler PropertyChanged;

        [DataMember]
        public int ID { get; set; }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string Description { get; set; }

        [DataMember]
        public EntitlementUiState State
        {
            get { return state; }
            set
            {
                if (state == value) return;
                state = value;
                PropertyChangedEventHandler handler = PropertyChanged;
                if (handler != null) handler(this, new PropertyChangedEventArgs("State"));
            }
        }

        [DataMember]
        public ulong TotalPackageBytes { get; set; }

        [DataMember]
        public string LicenseKey { get; set; }

        [DataMember]
        public string IconUrl { get; set; }

        [DataMember]
        public string LargeIconUrl { get; set; }

        [DataMember]
        public string DownloadUrl { get; set; }

        [DataMember]
        public string LocalPath { get; set; }

        [DataMember]
        public DownloadCategory Category { get; set; }

        [DataMember]
        public List<DDInstallInstruction> InstallInstructions { get; set; } = new List<DDInstallInstruction>();

        /// <summary>
        /// The license key must be validated (proof of license) rather than only shown.
        /// </summary>
        [DataMember]
        public bool IsPolRequired { get; set; }
    }
}
