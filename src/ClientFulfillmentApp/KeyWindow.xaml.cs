/*
 * Shows one entitlement's license key or redemption code. The caller must set Ent before the
 * window loads, because the Loaded handler reads it to build the heading, fill and focus the key
 * box, and load the product icon. The copy button puts the box's text on the clipboard and
 * confirms with a message worded for the entitlement's category.
 */
using System;
using System.Windows;
using System.Windows.Media.Imaging;
using Torritix.CDA.DigitalFulfillment.Contracts;
using Torritix.NamedPipe;
using log4net;

namespace Torritix.ClientFulfillmentApp
{
    public partial class KeyWindow : Window
    {
        private static readonly ILog sLog = Core.Logging.GetClientLogger();

        /// <summary>
        /// Stays null until the caller assigns it, yet the Loaded and copy handlers dereference it
        /// without a check.
        /// </summary>
        public EntitlementUiWrapper Ent;

        public KeyWindow()
        {
            InitializeComponent();

            if (System.Threading.Thread.CurrentThread.CurrentUICulture.TextInfo.IsRightToLeft) FlowDirection = FlowDirection.RightToLeft;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {           
            // Only the RedemptionCode category gets the redemption wording; every other category
            // is labelled as a license key.
            if (Ent.Category == DownloadCategory.RedemptionCode)
                KeyNameTextBlock.Text = Ent.Description + Environment.NewLine + Core.Localization.Strings.RedemptionCode;
            else
                KeyNameTextBlock.Text = Ent.Description + Environment.NewLine + Core.Localization.Strings.LicenseKey;

            KeyTextBox.Text = Ent.LicenseKey;

            /*
             * Get the image for this product.
             */
            try
            {
                // A bad or null IconUrl makes the Uri or BitmapImage constructor throw; the error
                // is logged and the window stays usable without an icon.
                EntitlementIcon.Source = new BitmapImage(new Uri(Ent.IconUrl, UriKind.RelativeOrAbsolute));
            }
            catch (Exception ex)
            {
                sLog.Error("BitmapImage had the following exception: ", ex);
            }

            CloseButton.Content = Core.Localization.Strings.ButtonTextClose;

            KeyTextBox.Focus();
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void CopyKeyButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Copies the text box content rather than Ent.LicenseKey, so an edit made in the
                // box is what gets copied. Any clipboard failure is logged and no confirmation
                // appears.
                Clipboard.SetText(KeyTextBox.Text);

                var messageString = Ent.Category == DownloadCategory.RedemptionCode ? Core.Localization.Strings.MessageRedemptionCodeCopiedToClipboard : Core.Localization.Strings.MessageLicenseKeyCopiedToClipboard;

                MessageBox.Show(messageString, Core.Localization.Strings.ApplicationName, MessageBoxButton.OK, MessageBoxImage.Asterisk);
            }
            catch (Exception ex)
            {
                sLog.Error("Error copying to clipboard.", ex);
            }
        }
    }
}
