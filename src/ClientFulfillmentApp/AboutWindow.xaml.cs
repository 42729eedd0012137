/*
 * Fills an about dialog. The constructor mirrors the layout for right-to-left UI cultures. On
 * load, the banner, close-button caption, assembly version and an appended notice are set from
 * localized strings, and the close button just dismisses the window.
 */
using System;
using System.Windows;

namespace Torritix.ClientFulfillmentApp
{
    public partial class AboutWindow : Window
    {
        public AboutWindow()
        {
            InitializeComponent();

            if (System.Threading.Thread.CurrentThread.CurrentUICulture.TextInfo.IsRightToLeft) FlowDirection = FlowDirection.RightToLeft;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            LocalizeStrings();
            BannerText.Text = Core.k.AppDisplayName;
        }

        private void LocalizeStrings()
        {
            CloseButton.Content = Core.Localization.Strings.ButtonTextClose;
            VersionTextBox.Text = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
            // Appends with += so the notice follows whatever text the XAML already put in the
            // block, after a blank line.
            AboutTextBlock.Text += Environment.NewLine + Environment.NewLine + Core.Localization.Strings.TextApacheNotice;
        }

        /// <summary>
        /// A close button that does what it says.
        /// </summary>
        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
