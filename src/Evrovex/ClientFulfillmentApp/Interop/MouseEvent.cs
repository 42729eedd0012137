/*
 * Tray icon mouse and balloon events as consecutive codes from 0 through 8, so each value stands
 * for one interaction.
 */
namespace Torritix.Evrovex.ClientFulfillmentApp.Interop
{
    public enum MouseEvent
    {
        MouseMove = 0,
        IconRightMouseDown = 1,
        IconLeftMouseDown = 2,
        IconRightMouseUp = 3,
        IconLeftMouseUp = 4,
        IconMiddleMouseDown = 5,
        IconMiddleMouseUp = 6,
        IconDoubleClick = 7,
        BalloonToolTipClicked = 8
    }
}
