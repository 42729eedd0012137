/*
 * Shows an entitlement's description, license key and large icon together with the machine's
 * service tag. The caller fills Ent before showing the window, and the Loaded handler copies its
 * values into the controls.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Interop;
using Torritix.Core;
using Torritix.NamedPipe;
using Torritix.Evrovex.WebApps.Fulfillment.Client;
using log4net;

namespace Torritix.Evrovex.ClientFulfillmentApp
{
    /// <summary>
    /// Interaction logic for KeyWindowLargeIcon.xaml
    /// </summary>
    public partial class KeyWindowLargeIcon : Window
    {

        /// <summary>
        /// This must be set before the window loads. Window_Loaded reads Description, LicenseKey
        /// and LargeIconUrl from it with no null check.
        /// </summary>
        public EntitlementUiWrapper Ent;



        public KeyWindowLargeIcon()
        {
            InitializeComponent();

            //if this process is running RTL, flip the window.
            if (Thread.CurrentThread.CurrentUICulture.TextInfo.IsRightToLeft)
                FlowDirection = System.Windows.FlowDirection.RightToLeft;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            this.KeyNameTextBlock.Text = Ent.Description;

            KeyTextBox.Text = Ent.LicenseKey;

            // The tag is appended to the label text defined in the XAML, separated by a space.
            this.ServiceTagTextBlock.Text += " " + ServiceTagWrapper.GetServiceTag();

            EntitlementIconLarge.Source = new BitmapImage(new Uri(Ent.LargeIconUrl, UriKind.RelativeOrAbsolute));

            CloseButton.Content = Torritix.Core.Localization.Strings.ButtonTextClose;
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

    }
}
