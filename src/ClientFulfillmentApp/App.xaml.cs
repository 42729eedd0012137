/*
 * Builds and shows the main window, then watches for the Windows session ending. When the session
 * ends, it closes the named-pipe service connection. If any entitlement in the client's observable
 * list is still installing, it asks the user whether to block the shutdown, and on Yes it opens a
 * fresh pipe client and cancels the session end.
 */
using System.Windows;
using Torritix.Core;
using Torritix.Core.Localization;
using Torritix.NamedPipe;
using log4net;

namespace Torritix.ClientFulfillmentApp
{
    public partial class App : Application
    {
        private static readonly ILog sLog = Logging.GetClientLogger();

        public App()
        {            
        }

        /// <summary>
        /// Only this overload subscribes to SessionEnding and creates and shows the main window;
        /// the parameterless constructor does neither, so the shutdown guard and the visible window
        /// depend on this one being used.
        /// </summary>
        public App(bool minimizeOnMainWindowLaunch)
        {
            SessionEnding += App_SessionEnding;
            InitializeComponent();

            MainWindow = new MainWindow();
            ((MainWindow) MainWindow).MinimizeOnMainWindowLaunch = minimizeOnMainWindowLaunch;
            ((MainWindow) MainWindow).ShowWindow();
        }

        /// <summary>
        /// The UI client receives an event whenever 
        /// Windows starts shutting down the Current User session 
        /// that is associated with this usr interface. This might happen 
        /// either because the current user logged off, or because Windows is shutting down.
        /// http://msdn.microsoft.com/en-us/library/windows/apps/xaml/system.windows.application.sessionending          
        /// </summary>      
        private void App_SessionEnding(object sender, SessionEndingCancelEventArgs e)
        {
            sLog.InfoFormat("Received session ending reason: {0}", e.ReasonSessionEnding.ToString());

            sLog.Info("Closing connection to service");
            // The connection is closed before the install check runs, so if the user then chooses
            // to keep the session, a new PipeServiceClient has to be created and initialized below
            // to reconnect.
            PipeServiceClient.CloseConnection();

            if (AnyEntitlementIsStillInstalling())
            {
                var result = MessageBox.Show(Strings.MessageBoxDontShutdown, Strings.ApplicationName, MessageBoxButton.YesNo, MessageBoxImage.Exclamation, MessageBoxResult.Yes);
                if (result == MessageBoxResult.Yes)
                {
                    sLog.Info("Canceling the shutdown and reopening connections to the service");
                    var pipeServiceClient = new PipeServiceClient();
                    pipeServiceClient.Initialize();
                    e.Cancel = true;
                }
            }            
        }        

        /// <summary>
        /// Returns true as soon as one entitlement is in the Installing state; an empty list yields
        /// false.
        /// </summary>
        private bool AnyEntitlementIsStillInstalling()
        {
            foreach (EntitlementUiWrapper entitlement in PipeServiceClient.ObservableEntitlementList)
            {
                sLog.DebugFormat("Checking entitlement:  {0}", entitlement.Name);
                if (entitlement.State == EntitlementUiState.Installing)
                {
                    return true;
                }
            }
            return false;
        }
    }
}
