using System;

namespace Torritix.Evrovex.ClientFulfillmentApp.Interop
{
    /// <summary>
    /// Each member is a single bit. Combine them with | to mark which fields are set.
    /// </summary>
    [Flags]
    public enum IconDataMembers
    {
        Message = 0x1,
        Icon = 0x2,
        Tip = 0x4,
        State = 0x8,
        Info = 0x10,
        Realtime = 0x40, //Tells Shell to not delay processing.
        UseLegacyToolTips = 0x80
    }
}
