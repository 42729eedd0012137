namespace Torritix.Core
{
    /// <summary>
    /// Stored as its number in the UserAgreedToStartDownloading setting; a missing setting reads
    /// as "0", UserUndecided.
    /// </summary>
    public enum UserDownloadChoice
    {
        None = -1,
        UserUndecided = 0,
        UserAgreed = 1,
        UserDoesNotWantDownload = 2
    }
}
