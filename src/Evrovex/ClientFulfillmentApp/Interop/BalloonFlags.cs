namespace Torritix.Evrovex.ClientFulfillmentApp.Interop
{
    /// <summary>
    /// Info, Warning and Error are values 1 to 3, not separate bits. Combine only the higher flags
    /// with one of them.
    /// </summary>
    public enum BalloonFlags
    {
        None = 0x0,
        Info = 0x1,       // FlagsBalloonIcon.Info
        Warning = 0x2,    // FlagsBalloonIcon.Warning
        Error = 0x3,      // FlagsBalloonIcon.Error
        User = 0x04,      // Icon is taken from NotifyIconData.hBalloonIcon.
        NoSound = 0x10,   // Do not play a sound.
        LargeIcon = 0x20, // Windows Vista and above. Display a large version of the icon.
        RespectQuietTime = 0x80
    }
}
