namespace Torritix.Evrovex.ClientFulfillmentApp
{
    /// <summary>
    /// An enumeration indicating whether or not a balloon tooltip can be displayed for a particular tray icon event
    /// </summary>
    public enum PopupActivationMode
    {
        /// <summary>
        /// Indicates that the message shows with a single left-click
        /// </summary>
        LeftClick = 0,
        
        /// <summary>
        /// Indicates that the message shows with a single right-click
        /// </summary>
        RightClick = 1,

        /// <summary>
        /// Indicates that the message shows with a double-click left-click
        /// </summary>
        DoubleClick = 2,

        /// <summary>
        /// Indicates that the message shows with a single right- or left-click
        /// </summary>
        LeftOrRightClick = 3,

        /// <summary>
        /// Indicates that the message shows with a single left-click or a double-click
        /// </summary>
        LeftOrDoubleClick = 4,

        /// <summary>
        /// Indicates that the message shows with a single middle-click
        /// </summary>
        MiddleClick = 5,
        
        /// <summary>
        /// Indicates that the message shows for any interaction with the tray icon.
        /// </summary>
        All = 6
    }
}
