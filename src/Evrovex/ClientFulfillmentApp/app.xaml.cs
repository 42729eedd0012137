/*
 * Application entry class. It creates and shows the main window, and it reacts to a Windows logoff
 * or shutdown. On a session end it closes the pipe connection to the service. If any entitlement
 * in the shared list is still installing, it asks the user whether to cancel. Cancelling reopens
 * the pipe connection with a new client.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using System.Windows.Resources;
using System.Windows.Threading;
using Torritix.Evrovex.Core;
using log4net;
using Torritix.Evrovex.Core.Localization;
using Torritix.Evrovex.NamedPipe;

namespace Torritix.Evrovex.ClientFulfillmentApp
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        private static readonly ILog sLog = Torritix.Evrovex.Core.Logging.GetClientLogger();

        public App()
        {
            // Handle the session logoff/ending so we can disconnect our named pipe and prompt the user to shutdown or cancel.
            this.SessionEnding += new System.Windows.SessionEndingCancelEventHandler(App_SessionEnding);

            // The SessionEnding handler is attached before the XAML and main window are created,
            // so a session end during startup is still seen.
            InitializeComponent();

            MainWindow = new MainWindow();
            ((MainWindow)MainWindow).ShowWindow();
        }

        private void App_SessionEnding(object sender, System.Windows.SessionEndingCancelEventArgs e)
        {
            sLog.InfoFormat("Received session ending reason: {0}", e.ReasonSessionEnding.ToString());
            sLog.Info("Closing connection to service");
            // The connection is closed before the user is asked, so it has to be reopened if the
            // shutdown is cancelled.
            PipeServiceClient.CloseConnection();

            //We need to warn the user if an install is in progress.
            if (AnyEntitlementIsStillInstalling())
            {
                // Yes is the default button, and choosing it cancels the session end. Any other
                // answer lets the shutdown continue with the connection already closed.
                MessageBoxResult result = MessageBox.Show(Strings.MessageBoxDontShutdown, Strings.ApplicationName, MessageBoxButton.YesNo, MessageBoxImage.Exclamation, MessageBoxResult.Yes);
                if (result == MessageBoxResult.Yes)
                {
                    sLog.Info("Canceling the shutdown and reopening connections to the service");
                    PipeServiceClient serviceClient = new PipeServiceClient();
                    serviceClient.Initialize();
                    // Setting Cancel asks Windows not to end the session. The new client has
                    // already been initialized so that the service link is live again.
                    e.Cancel = true;
                }
            }
        }

        /// <summary>
        /// Scans the shared entitlement list and returns true at the first entry in the installing
        /// state. An empty list gives false.
        /// </summary>
        private bool AnyEntitlementIsStillInstalling()
        {
            foreach (var entUi in PipeServiceClient.ObservableEntitlementList)
            {
                sLog.DebugFormat("Checking entitlement:  {0}", entUi.Name);
                if (entUi.State == EntitlementUiState.installing)
                {
                    return true;
                }
            }
            return false;
        }
    }
}
