/*
 * Gives manual steps for one entitlement: its description with category-specific instructions,
 * plus a URL, a local path and a license key, each with a copy-to-clipboard button. The caller
 * must assign Ent before the window loads. For redemption-code entitlements, the URL box shows a
 * redemption link built from the install instructions instead of the download URL, and the labels
 * change to match. Fields whose value is null or empty are disabled along with their label and
 * copy button, and clipboard and icon failures are logged rather than shown.
 */
using System;
using System.Windows;
using System.Windows.Media.Imaging;
using Torritix.CDA.DigitalFulfillment.Contracts;
using Torritix.NamedPipe;
using log4net;
using Strings = Torritix.Core.Localization.Strings;

namespace Torritix.ClientFulfillmentApp
{
    public partial class ManualDownloadWindow : Window
    {
        private static readonly ILog sLog = Core.Logging.GetClientLogger();

        /// <summary>
        /// Stays null until assigned; Loaded and every copy handler read it.
        /// </summary>
        public EntitlementUiWrapper Ent;

        public ManualDownloadWindow()
        {
            InitializeComponent();

            if (System.Threading.Thread.CurrentThread.CurrentUICulture.TextInfo.IsRightToLeft) FlowDirection = FlowDirection.RightToLeft;
            Title = Core.k.AppDisplayName;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // The trailing newline puts the instructions appended next on their own line under the
            // description.
            EntNameTextBlock.Text = Ent.Description + Environment.NewLine;
            if (Ent.Category == DownloadCategory.RedemptionCode)
                EntNameTextBlock.Text += Strings.TextManualRedemptionInstructions;
            else
                EntNameTextBlock.Text += Strings.TextManualDownloadInstructions;

            UrlTextBox.Text = Ent.DownloadUrl;
            LocalPathTextBox.Text = Ent.LocalPath;
            LicenseKeyTextBox.Text = Ent.LicenseKey;

            // For redemption codes, the download URL set above is overwritten. The first
            // instruction of type RedemptionCode supplies a template whose {$SerialKey}
            // placeholder is replaced by the key, so a value ending in "?code={$SerialKey}" with
            // key ABC becomes "?code=ABC". If no such instruction exists, the URL box is left
            // empty.
            if (Ent.Category == DownloadCategory.RedemptionCode)
            {
                string redemptionUrl = string.Empty;
                foreach (DDInstallInstruction instruction in Ent.InstallInstructions)
                {
                    if (instruction.InstructionType == InstructType.RedemptionCode)
                    {
                        redemptionUrl = instruction.InstructionValue.Replace("{$SerialKey}", Ent.LicenseKey);
                        break;
                    }
                }

                UrlTextBox.Text = redemptionUrl;
                LicenseKeyTextBoxLabel.Content = Strings.LabelRedemptionCode;
                UrlTextBoxLabel.Content = Strings.LabelRedemptionUrl;
            } 

            // Disabling is decided from Ent's values rather than the box text, so a field with
            // nothing in it cannot be copied through its button.
            if (string.IsNullOrEmpty(Ent.LocalPath))
            {
                LocalPathTextBox.IsEnabled = false;
                LocalPathTextBoxLabel.IsEnabled = false;
                CopyLocalPathButton.IsEnabled = false;
            }

            if (string.IsNullOrEmpty(Ent.LicenseKey))
            {
                LicenseKeyTextBox.IsEnabled = false;
                LicenseKeyTextBoxLabel.IsEnabled = false;
                CopyLicenseKeyButton.IsEnabled = false;
            }

            /*
             * Get the image for this product.
             */
            try
            {
                // As in the key window, icon load errors are only logged and the rest of the
                // dialog still works.
                EntitlementIcon.Source = new BitmapImage(new Uri(Ent.IconUrl, UriKind.RelativeOrAbsolute));
            }
            catch (Exception ex)
            {
                sLog.Error("BitmapImage had the following exception: ", ex);
            }

            CloseButton.Content = Strings.ButtonTextClose;
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void CopyUrlButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Copies whatever the box holds, which for redemption codes is the built
                // redemption link, and picks the confirmation text by category.
                Clipboard.SetText(UrlTextBox.Text);
                if (Ent.Category == DownloadCategory.RedemptionCode)
                {
                    MessageBox.Show(Strings.MessageRedemptionLinkCopiedToClipboard, Strings.ApplicationName, MessageBoxButton.OK, MessageBoxImage.Asterisk);
                }
                else
                {
                    MessageBox.Show(Strings.MessageDownloadLinkCopiedToClipboard, Strings.ApplicationName, MessageBoxButton.OK, MessageBoxImage.Asterisk);
                }               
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
                // Reached only when the button is enabled, that is when Ent.LocalPath was
                // non-empty at load.
                Clipboard.SetText(LocalPathTextBox.Text);
                MessageBox.Show(Strings.MessageLocalPathCopiedToClipboard, Strings.ApplicationName, MessageBoxButton.OK, MessageBoxImage.Asterisk);                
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
                // The confirmation wording follows the category, matching the label chosen for
                // this box at load.
                Clipboard.SetText(LicenseKeyTextBox.Text);
                if (Ent.Category == DownloadCategory.RedemptionCode)
                {
                    MessageBox.Show(Strings.MessageRedemptionCodeCopiedToClipboard, Strings.ApplicationName, MessageBoxButton.OK, MessageBoxImage.Asterisk);
                }
                else
                {
                    MessageBox.Show(Strings.MessageLicenseKeyCopiedToClipboard, Strings.ApplicationName, MessageBoxButton.OK, MessageBoxImage.Asterisk);
                }                
            }
            catch (Exception ex)
            {
                sLog.Error("Error copying to clipboard.", ex);
            }
        }
    }
}
