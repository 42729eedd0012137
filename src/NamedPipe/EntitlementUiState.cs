namespace Torritix.NamedPipe
{
    /// <summary>
    /// Where one entitlement stands, as the service reports it.
    /// </summary>
    public enum EntitlementUiState
    {
        Ready,
        Queued,
        Downloading,
        DownloadPaused,
        DownloadTempError,
        DownloadFailed,
        Extraction,
        Personalizing,
        PersonalizingPaused,
        Installing,
        InstallingAgent,
        Installed,
        InstallError,
        InstallationFailed,
        Paused,
        Disabled
    }
}
