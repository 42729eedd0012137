/*
 * Declares an analytics event and its kinds; DataContractJsonSerializer writes every DataMember
 * property below when MiscUtils posts an event.
 */
using System.Runtime.Serialization;

namespace Torritix.Core.DawsClient
{
    /// <summary>
    /// Written to JSON as its number, so reordering or inserting members changes what the endpoint
    /// receives.
    /// </summary>
    public enum EventType
    {
        Custom,
        Info,
        docGeneralEvent
    }

    /// <summary>
    /// One analytics (DAWS) event, posted as JSON by MiscUtils.
    /// </summary>
    [DataContract]
    public class Event
    {
        [DataMember]
        public EventType EventType { get; set; }

        [DataMember]
        public string ItemName { get; set; }

        [DataMember]
        public string Url { get; set; }

        [DataMember]
        public long FileSize { get; set; }

        [DataMember]
        public string AdditionalData1 { get; set; }

        [DataMember]
        public string AdditionalData2 { get; set; }
    }
}
