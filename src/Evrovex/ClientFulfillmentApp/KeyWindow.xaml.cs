/*
 * Displays one entitlement's description, license key and icon in a small dialog. The caller must
 * set Ent before the window loads, because the Loaded handler reads from it directly.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Interop;
using Torritix.Core;
using Torritix.NamedPipe;

namespace Torritix.Evrovex.ClientFulfillmentApp
{
    /// <summary>
    /// Interaction logic for KeyWindow.xaml
    /// </summary>
    public partial class KeyWindow : Window
    {
        /// <summary>
        /// This must be assigned before Show. Window_Loaded dereferences it with no null check.
        /// </summary>
        public EntitlementUiWrapper Ent;

        public KeyWindow()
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

            // Because the kind is RelativeOrAbsolute, IconUrl may be either a full URI or a
            // relative one.
            EntitlementIcon.Source = new BitmapImage(new Uri(Ent.IconUrl, UriKind.RelativeOrAbsolute));

            CloseButton.Content = Torritix.Core.Localization.Strings.ButtonTextClose;
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

    }
}
