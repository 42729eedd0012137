/*
 * Shows the application's About dialog. The constructor mirrors the layout for right-to-left UI
 * cultures, and the Loaded handler fills in the banner, the running assembly's version and the
 * localized close label, and appends a notice to the text that comes from the XAML. The Close
 * button only closes the window.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Interop;
using Torritix.Core;
using Torritix.NamedPipe;
using log4net;

namespace Torritix.Evrovex.ClientFulfillmentApp
{
    /// <summary>
    /// Interaction logic for AboutWindow.xaml
    /// </summary>
    public partial class AboutWindow : Window
    {
        public List<EntitlementUiWrapper> EntitlementList = new List<EntitlementUiWrapper>();

        public IntPtr Handle
        {
            get { return new WindowInteropHelper(this).Handle; }
        }


        public AboutWindow()
        {
            // The flow direction is set after the XAML loads so that it overrides any value in the
            // markup.
            InitializeComponent();

            //if this process is running RTL, flip the window.
            if (Thread.CurrentThread.CurrentUICulture.TextInfo.IsRightToLeft)
                FlowDirection = System.Windows.FlowDirection.RightToLeft;

        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            LocalizeStrings();

            BannerText.Text = Torritix.Core.k.AppDisplayName;
        }

        private void LocalizeStrings()
        {
            this.CloseButton.Content = Torritix.Core.Localization.Strings.ButtonTextClose;

            // The version comes from the executing assembly, so it matches the build that is
            // actually running.
            VersionTextBox.Text = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
            // The notice is appended after two line breaks, so the XAML's existing text stays in
            // front of it.
            AboutTextBlock.Text +=
                System.Environment.NewLine + System.Environment.NewLine + Torritix.Core.Localization.Strings.TextApacheNotice;
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
