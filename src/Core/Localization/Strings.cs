/*
 * Exposes each localized text of the program as a read-only property that looks up a resource of
 * the same name on every read. Nothing is cached in this class, so a change to a thread's UI
 * culture shows on the next read from that thread. A name missing from a culture's resources falls
 * back through parent cultures to the neutral resources in this assembly.
 */
using System.Globalization;
using System.Resources;

namespace Torritix.Core.Localization
{
    /// <summary>
    /// The program's text, read from Strings.resx in the current UI culture (English is the
    /// fallback for every culture).
    /// </summary>
    public static class Strings
    {
        /// <summary>
        /// The base name must equal the embedded .resources name, namespace plus file name without
        /// extension; when it doesn't, the first lookup throws MissingManifestResourceException
        /// instead of returning a text. Satellite assemblies for other cultures are searched for
        /// relative to this assembly.
        /// </summary>
        private static readonly ResourceManager resourceManager =
            new ResourceManager("Torritix.Core.Localization.Strings", typeof(Strings).Assembly);

        /// <summary>
        /// Every property funnels through here, and it reads the calling thread's current UI
        /// culture at call time. The same property can therefore give different languages on
        /// threads with different cultures; the splash thread is given its creator's culture, so
        /// both threads show one language. A name absent from every culture yields null.
        /// </summary>
        private static string Get(string name)
        {
            return resourceManager.GetString(name, CultureInfo.CurrentUICulture);
        }

        /// <summary>
        /// Each property passes its own name as a literal key, and the compiler never checks that
        /// key against the resx. A renamed property or a mistyped key therefore reads null at run
        /// time instead of failing the build. ResourceManager keeps the resource sets it has
        /// loaded, so repeated reads don't load the file again.
        /// </summary>
        public static string ApplicationName { get { return Get("ApplicationName"); } }
        public static string BalloonTipApplicationMinimized { get { return Get("BalloonTipApplicationMinimized"); } }
        public static string BalloonTipApplicationMinimizedPaused { get { return Get("BalloonTipApplicationMinimizedPaused"); } }
        public static string BannerTextAllWorkComplete { get { return Get("BannerTextAllWorkComplete"); } }
        public static string BannerTextEULA { get { return Get("BannerTextEULA"); } }
        public static string BannerTextInProgress { get { return Get("BannerTextInProgress"); } }
        public static string BannerTextNoEntitlements { get { return Get("BannerTextNoEntitlements"); } }
        public static string ButtonTextClose { get { return Get("ButtonTextClose"); } }
        public static string DownloadMinutes { get { return Get("DownloadMinutes"); } }
        public static string Downloaded { get { return Get("Downloaded"); } }
        public static string LabelRedemptionCode { get { return Get("LabelRedemptionCode"); } }
        public static string LabelRedemptionUrl { get { return Get("LabelRedemptionUrl"); } }
        public static string LicenseKey { get { return Get("LicenseKey"); } }
        public static string MenuInfoValidateLicenseKey { get { return Get("MenuInfoValidateLicenseKey"); } }
        public static string MenuInfoViewKey { get { return Get("MenuInfoViewKey"); } }
        public static string MenuInfoViewRedemptionCode { get { return Get("MenuInfoViewRedemptionCode"); } }
        public static string MessageBoxAllDone { get { return Get("MessageBoxAllDone"); } }
        public static string MessageBoxAllDoneAdditionalStepsRequired { get { return Get("MessageBoxAllDoneAdditionalStepsRequired"); } }
        public static string MessageBoxAllDoneRebootRequired { get { return Get("MessageBoxAllDoneRebootRequired"); } }
        public static string MessageBoxAllDoneWithError { get { return Get("MessageBoxAllDoneWithError"); } }
        public static string MessageBoxAppCrash { get { return Get("MessageBoxAppCrash"); } }
        public static string MessageBoxAppCrashCaption { get { return Get("MessageBoxAppCrashCaption"); } }
        public static string MessageBoxConfirmDelayedDownload { get { return Get("MessageBoxConfirmDelayedDownload"); } }
        public static string MessageBoxConfirmDelayedDownloadCaption { get { return Get("MessageBoxConfirmDelayedDownloadCaption"); } }
        public static string MessageBoxConfirmReset { get { return Get("MessageBoxConfirmReset"); } }
        public static string MessageBoxConfirmResetCaption { get { return Get("MessageBoxConfirmResetCaption"); } }
        public static string MessageBoxDoNotDownload { get { return Get("MessageBoxDoNotDownload"); } }
        public static string MessageBoxDontShutdown { get { return Get("MessageBoxDontShutdown"); } }
        public static string MessageBoxUpgradingInProgress { get { return Get("MessageBoxUpgradingInProgress"); } }
        public static string MessageDownloadLinkCopiedToClipboard { get { return Get("MessageDownloadLinkCopiedToClipboard"); } }
        public static string MessageLicenseKeyCopiedToClipboard { get { return Get("MessageLicenseKeyCopiedToClipboard"); } }
        public static string MessageLocalPathCopiedToClipboard { get { return Get("MessageLocalPathCopiedToClipboard"); } }
        public static string MessageNoConnection { get { return Get("MessageNoConnection"); } }
        public static string MessageNoEntitlements { get { return Get("MessageNoEntitlements"); } }
        public static string MessageRedemptionCodeCopiedToClipboard { get { return Get("MessageRedemptionCodeCopiedToClipboard"); } }
        public static string MessageRedemptionLinkCopiedToClipboard { get { return Get("MessageRedemptionLinkCopiedToClipboard"); } }
        public static string RedemptionCode { get { return Get("RedemptionCode"); } }
        public static string TextApacheNotice { get { return Get("TextApacheNotice"); } }
        public static string TextManualDownloadInstructions { get { return Get("TextManualDownloadInstructions"); } }
        public static string TextManualRedemptionInstructions { get { return Get("TextManualRedemptionInstructions"); } }
        /// <summary>
        /// The Win8 and plain variants are separate entries; Get takes no account of the operating
        /// system, so the caller picks one.
        /// </summary>
        public static string TextWelcomeWindowIntro2Multiple { get { return Get("TextWelcomeWindowIntro2Multiple"); } }
        public static string TextWelcomeWindowIntro2MultipleWin8 { get { return Get("TextWelcomeWindowIntro2MultipleWin8"); } }
        public static string TextWelcomeWindowIntroMultiple { get { return Get("TextWelcomeWindowIntroMultiple"); } }
        public static string TextWelcomeWindowIntroSingle { get { return Get("TextWelcomeWindowIntroSingle"); } }
        /// <summary>
        /// Unknown, like every property here, returns null rather than throwing when the resx has
        /// no entry by that name.
        /// </summary>
        public static string Unknown { get { return Get("Unknown"); } }
    }
}
