namespace Torritix.Core
{
    /// <summary>
    /// The service's overall state, pushed to the tray app.
    /// </summary>
    public enum AppState
    {
        Initializing,
        Loading,
        Working,
        DoneNoErrors,
        RebootRequested,
        WaitingForUserAction,
        NoEntitlements
    }
}
