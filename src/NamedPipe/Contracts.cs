using System.Runtime.Serialization;

namespace Torritix.CDA.DigitalFulfillment.Contracts
{
    /// <summary>
    /// One step of an entitlement's install instructions; InstructionValue may hold the
    /// {$SerialKey} placeholder.
    /// </summary>
    [DataContract]
    public class DDInstallInstruction
    {
        [DataMember]
        public InstructType InstructionType { get; set; }

        [DataMember]
        public string InstructionValue { get; set; }
    }

    public enum InstructType
    {
        WINDOWS_DD_INSTALL_INSTRUCTIONS_LINK,
        RedemptionCode
    }

    public enum DownloadCategory
    {
        DDDownloadOnly,
        Firmware,
        RedemptionCode
    }
}
