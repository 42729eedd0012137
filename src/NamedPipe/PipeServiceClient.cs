using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Threading;
using log4net;
using Torritix.Core;
using Torritix.Core.Service;

namespace Torritix.NamedPipe
{
    /// <summary>
    /// The tray app's WCF connection to the delivery service. Constructing one opens the duplex
    /// channel; everything else is static, so every window shares the one connection, its state
    /// and the service's callbacks. Callbacks arrive on pool threads: they update the static
    /// state, then raise the matching event, and the handlers marshal to the UI themselves.
    /// </summary>
    [CallbackBehavior(ConcurrencyMode = ConcurrencyMode.Multiple, UseSynchronizationContext = false)]
    public class PipeServiceClient : IPipeServiceCallback
    {
        #region Class-Level Variables

        private static readonly ILog sLog = Logging.GetClientLogger();
        private static readonly TimeSpan CloseTimeout = TimeSpan.FromSeconds(2);
        private static DuplexChannelFactory<IPipeService> factory;
        private static IPipeService channel;

        #endregion

        #region Events

        public static event Action<AppState> OnSetAppState;
        public static event Action<int, string, string, BalloonTipIcon> OnShowBalloonTip;
        public static event Action OnShutDownApp;
        public static event Action<int, EntitlementUiState, ulong, ulong> OnUpdateEntitlementUiState;
        public static event Action<string> OnSetWallpaper;
        public static event Action<List<EntitlementUiWrapper>> OnSetEntitlementList;
        public static event Func<string, bool> OnPingTrayApp;

        #endregion

        #region State

        public static AppState AppState { get; private set; }

        public static List<EntitlementUiWrapper> EntitlementList { get; private set; } = new List<EntitlementUiWrapper>();

        /// <summary>
        /// The same wrappers as EntitlementList, for binding. A new list from the service replaces
        /// the collection, so bound views rebind on OnSetEntitlementList.
        /// </summary>
        public static ObservableCollection<EntitlementUiWrapper> ObservableEntitlementList { get; private set; } = new ObservableCollection<EntitlementUiWrapper>();

        /// <summary>
        /// Closed until a client has been constructed.
        /// </summary>
        public static CommunicationState CommChannelState
        {
            get { return channel == null ? CommunicationState.Closed : ((ICommunicationObject)channel).State; }
        }

        #endregion

        /// <summary>
        /// Opens the duplex channel at the address in the PipeServiceUrl setting, replacing any
        /// earlier connection. A failure is logged and leaves CommChannelState other than Opened.
        /// </summary>
        public PipeServiceClient()
        {
            string url = RegistryHelper.GetSetting(k.ConfigKey.PipeServiceUrl, k.DefaultPipeServiceUrl);
            sLog.InfoFormat("Connecting to the service at {0}", url);
            CloseConnection();
            try
            {
                factory = new DuplexChannelFactory<IPipeService>(new InstanceContext(this), CreateBinding(url), new EndpointAddress(url));
                channel = factory.CreateChannel();
                ((ICommunicationObject)channel).Open();
            }
            catch (Exception ex)
            {
                sLog.Error("Could not open the connection to the service.", ex);
                Abort();
            }
        }

        /// <summary>
        /// The binding both ends use: TCP for a net.tcp address (no security, for loopback),
        /// named pipes otherwise. Neither times out an idle session.
        /// </summary>
        public static Binding CreateBinding(string url)
        {
            Binding binding;
            if (url.StartsWith("net.tcp:", StringComparison.OrdinalIgnoreCase))
                binding = new NetTcpBinding(SecurityMode.None) { MaxReceivedMessageSize = 16 * 1024 * 1024 };
            else
                binding = new NetNamedPipeBinding { MaxReceivedMessageSize = 16 * 1024 * 1024 };
            binding.ReceiveTimeout = TimeSpan.MaxValue;
            return binding;
        }

        /// <summary>
        /// Registers for callbacks and loads the service's state and list.
        /// </summary>
        public void Initialize()
        {
            channel.Register();
            AppState = channel.GetAppState();
            SetEntitlementList(channel.GetEntitlementList());
            sLog.InfoFormat("Initialized: AppState {0}, {1} entitlements.", AppState, EntitlementList.Count);
        }

        #region Requests

        public static string GetAppSetting(string name, string defaultValue)
        {
            return channel.GetAppSetting(name, defaultValue);
        }

        public static void SetAppSetting(string name, string value)
        {
            channel.SetAppSetting(name, value);
        }

        public static void SetUserDownloadChoice(UserDownloadChoice choice)
        {
            sLog.InfoFormat("Setting user download choice: {0}", choice);
            channel.SetUserDownloadChoice(choice);
        }

        public static void EnableEntitlements(IList<KeyValuePair<int, bool>> entitlements)
        {
            channel.EnableEntitlements(new List<KeyValuePair<int, bool>>(entitlements));
        }

        /// <summary>
        /// Sends EnableEntitlements from a pool thread; a failure is only logged.
        /// </summary>
        public static void EnableEntitlementsAsync(IList<KeyValuePair<int, bool>> entitlements)
        {
            ThreadPool.QueueUserWorkItem(state =>
            {
                try
                {
                    EnableEntitlements(entitlements);
                }
                catch (Exception ex)
                {
                    sLog.Error("Error enabling entitlements.", ex);
                }
            });
        }

        public static void PauseAllOperations()
        {
            channel.PauseAllOperations();
        }

        public static void ResumeAllOperations()
        {
            channel.ResumeAllOperations();
        }

        public static void PollEntitlementService()
        {
            channel.PollEntitlementService();
        }

        public static void ReInstallEntitlement(int entitlementId, bool userInitiated)
        {
            channel.ReInstallEntitlement(entitlementId, userInitiated);
        }

        public static void RebootMachine()
        {
            channel.RebootMachine();
        }

        public static void ArchiveAndResetSettings()
        {
            channel.ArchiveAndResetSettings();
        }

        #endregion

        #region Connection

        public static bool ConnectionIsOpen()
        {
            return CommChannelState == CommunicationState.Opened;
        }

        /// <summary>
        /// Closes the channel, aborting it when a close fails or takes longer than CloseTimeout.
        /// </summary>
        public static void CloseConnection()
        {
            var comm = (ICommunicationObject)channel;
            if (comm == null || comm.State != CommunicationState.Opened)
            {
                Abort();
                return;
            }
            try
            {
                comm.Close(CloseTimeout);
                factory.Close(CloseTimeout);
            }
            catch (Exception ex)
            {
                sLog.WarnFormat("Closing the connection failed ({0}); aborting it.", ex.Message);
                Abort();
            }
        }

        private static void Abort()
        {
            if (channel != null) ((ICommunicationObject)channel).Abort();
            if (factory != null) factory.Abort();
        }

        #endregion

        #region Callbacks

        private static void SetEntitlementList(List<EntitlementUiWrapper> list)
        {
            EntitlementList = list ?? new List<EntitlementUiWrapper>();
            ObservableEntitlementList = new ObservableCollection<EntitlementUiWrapper>(EntitlementList);
            Action<List<EntitlementUiWrapper>> handler = OnSetEntitlementList;
            if (handler != null) handler(EntitlementList);
        }

        void IPipeServiceCallback.SetAppState(AppState state)
        {
            sLog.InfoFormat("Service AppState: {0}", state);
            AppState = state;
            Action<AppState> handler = OnSetAppState;
            if (handler != null) handler(state);
        }

        void IPipeServiceCallback.ShowBalloonTip(int timeout, string tipTitle, string tipText, BalloonTipIcon tipIcon)
        {
            Action<int, string, string, BalloonTipIcon> handler = OnShowBalloonTip;
            if (handler != null) handler(timeout, tipTitle, tipText, tipIcon);
        }

        void IPipeServiceCallback.ShutDownApp()
        {
            sLog.Info("Service asked the tray app to shut down.");
            Action handler = OnShutDownApp;
            if (handler != null) handler();
        }

        void IPipeServiceCallback.UpdateEntitlementUiState(int entitlementId, EntitlementUiState state, ulong bytesDownloaded, ulong bytesTotal)
        {
            EntitlementUiWrapper entitlement = EntitlementList.Find(ent => ent.ID == entitlementId);
            if (entitlement != null)
            {
                entitlement.State = state;
                if (bytesTotal > 0) entitlement.TotalPackageBytes = bytesTotal;
            }
            Action<int, EntitlementUiState, ulong, ulong> handler = OnUpdateEntitlementUiState;
            if (handler != null) handler(entitlementId, state, bytesDownloaded, bytesTotal);
        }

        void IPipeServiceCallback.SetWallpaper(string filename)
        {
            Action<string> handler = OnSetWallpaper;
            if (handler != null) handler(filename);
        }

        void IPipeServiceCallback.SetEntitlementList(List<EntitlementUiWrapper> list)
        {
            SetEntitlementList(list);
        }

        /// <summary>
        /// Answers true when no window has subscribed yet: the app itself is alive.
        /// </summary>
        bool IPipeServiceCallback.PingTrayApp(string pingStr)
        {
            Func<string, bool> handler = OnPingTrayApp;
            return handler == null || handler(pingStr);
        }

        #endregion
    }
}
