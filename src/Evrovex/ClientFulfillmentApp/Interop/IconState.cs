/*
 * Visibility states for a tray icon: zero is visible, one is hidden.
 */
namespace Torritix.Evrovex.ClientFulfillmentApp.Interop
{
    public enum IconState
    {
        Visible = 0x0,
        Hidden = 0x1,
    }
}
