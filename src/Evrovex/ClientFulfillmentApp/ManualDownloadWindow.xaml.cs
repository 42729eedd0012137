/*
 * Gives the user what they need to download and install an entitlement by hand: its download URL,
 * local path and license key, each with a copy button. Ent must be set before the window loads.
 * Fields with no local path or license key are disabled together with their label and copy button.
 * Each copy handler puts the text box's contents on the clipboard and confirms with a message box.
 * Clipboard failures are only logged.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Interop;
using Torritix.Core;
using Torritix.Core.Localization;
using Torritix.NamedPipe;
using Torritix.Evrovex.WebApps.Fulfillment.Client;
using log4net;

namespace Torritix.Evrovex.ClientFulfillmentApp
{
    /// <summary>
    /// Interaction logic for ManualDownloadWindow.xaml
    /// </summary>
    public partial class ManualDownloadWindow : Window
    {
        private static readonly ILog sLog = Torritix.Core.Logging.GetClientLogger();
        /// <summary>
        /// Callers assign this before showing the window. Window_Loaded reads it without a null
        /// check.
        /// </summary>
        public EntitlementUiWrapper Ent;

        public ManualDownloadWindow()
        {
            InitializeComponent();

            //if this process is running RTL, flip the window.
            if (Thread.CurrentThread.CurrentUICulture.TextInfo.IsRightToLeft)
                FlowDirection = System.Windows.FlowDirection.RightToLeft;

            Title = Torritix.Core.k.AppDisplayName;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // The manual-download instructions go under the entitlement name, in the same text
            // block.
            this.EntNameTextBlock.Text = Ent.Description + System.Environment.NewLine + Strings.TextManualDownloadInstructions;

            this.UrlTextBox.Text = Ent.DownloadUrl;
            this.LocalPathTextBox.Text = Ent.LocalPath;
            this.LicenseKeyTextBox.Text = Ent.LicenseKey;

            //disable fields that have no value
            if (string.IsNullOrEmpty(Ent.LocalPath))
            {
                LocalPathTextBox.IsEnabled = false;
                LocalPathTextBoxLabel.IsEnabled = false;
                CopyLocalPathButton.IsEnabled = false;
            }
            // The license key row follows the same rule as the local path row.
            if (string.IsNullOrEmpty(Ent.LicenseKey))
            {
                LicenseKeyTextBox.IsEnabled = false;
                LicenseKeyTextBoxLabel.IsEnabled = false;
                CopyLicenseKeyButton.IsEnabled = false;
            }

            EntitlementIcon.Source = new BitmapImage(new Uri(Ent.IconUrl, UriKind.RelativeOrAbsolute));

            CloseButton.Content = Strings.ButtonTextClose;
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void CopyUrlButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Clipboard access can throw, for example when another process holds the clipboard
                // open. In that case the confirmation box is skipped and the error is logged.
                Clipboard.SetText(UrlTextBox.Text);
                MessageBox.Show(Strings.MessageDownloadLinkCopiedToClipboard, Strings.ApplicationName, MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                sLog.Error("Error copying to clipboard.", ex);
            }
        }
        private void CopyLocalPathButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // This copies whatever the text box holds now, which is the LocalPath set in
                // Window_Loaded.
                Clipboard.SetText(LocalPathTextBox.Text);
                MessageBox.Show(Strings.MessageLocalPathCopiedToClipboard, Strings.ApplicationName, MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                sLog.Error("Error copying to clipboard.", ex);
            }
        }

        private void CopyLicenseKeyButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // This copies the current contents of the license key text box, not Ent.LicenseKey
                // directly.
                Clipboard.SetText(LicenseKeyTextBox.Text);
                MessageBox.Show(Strings.MessageLicenseKeyCopiedToClipboard, Strings.ApplicationName, MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                sLog.Error("Error copying to clipboard.", ex);
            }
        }

    }
}
