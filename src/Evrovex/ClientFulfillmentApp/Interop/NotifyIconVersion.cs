/*
 * Tray icon behaviour versions; the numbers are not consecutive: 0, 3 and 4.
 */
namespace Torritix.Evrovex.ClientFulfillmentApp.Interop
{
    public enum NotifyIconVersion
    {
        Win95 = 0,
        Win2000 = 3,
        Vista = 4,
    }
}
