/*
 * Tray icon operations (add, modify, delete, focus, version) numbered 0 to 4.
 */
namespace Torritix.Evrovex.ClientFulfillmentApp.Interop
{
    public enum NotifyCommand
    {
        Add = 0,
        Modify = 1,
        Delete = 2,
        SetFocus = 3,
        SetVersion = 4
    }
}
