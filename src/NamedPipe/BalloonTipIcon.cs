/*
 * Icon choices for a balloon tip, numbered 0 to 3 with None as zero.
 */
namespace Torritix.NamedPipe
{
    public enum BalloonTipIcon
    {
        None = 0,
        Info = 1,
        Warning = 2,
        Error = 3,
    }
}
