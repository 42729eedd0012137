using System.Collections.Generic;
using System.ServiceModel;
using Torritix.NamedPipe;

namespace Torritix.Core.Service
{
    /// <summary>
    /// What the tray app asks of the delivery service. Each tray app holds one session, through
    /// which the service calls back on IPipeServiceCallback.
    /// </summary>
    [ServiceContract(Namespace = "http://torritix.example/DigitalDelivery", SessionMode = SessionMode.Required, CallbackContract = typeof(IPipeServiceCallback))]
    public interface IPipeService
    {
        /// <summary>
        /// Subscribes this session to the service's callbacks.
        /// </summary>
        [OperationContract]
        void Register();

        [OperationContract]
        AppState GetAppState();

        [OperationContract]
        List<EntitlementUiWrapper> GetEntitlementList();

        [OperationContract]
        string GetAppSetting(string name, string defaultValue);

        [OperationContract]
        void SetAppSetting(string name, string value);

        [OperationContract]
        void SetUserDownloadChoice(UserDownloadChoice choice);

        /// <summary>
        /// Each pair is an entitlement ID and whether to deliver it (true) or disable it (false).
        /// </summary>
        [OperationContract]
        void EnableEntitlements(List<KeyValuePair<int, bool>> entitlements);

        [OperationContract]
        void PauseAllOperations();

        [OperationContract]
        void ResumeAllOperations();

        /// <summary>
        /// Asks the entitlement service for new purchases.
        /// </summary>
        [OperationContract]
        void PollEntitlementService();

        [OperationContract]
        void ReInstallEntitlement(int entitlementId, bool userInitiated);

        [OperationContract]
        void RebootMachine();

        /// <summary>
        /// Keeps a copy of the settings, then clears them and starts the entitlements over.
        /// </summary>
        [OperationContract]
        void ArchiveAndResetSettings();
    }

    /// <summary>
    /// What the service pushes to the tray app.
    /// </summary>
    public interface IPipeServiceCallback
    {
        [OperationContract(IsOneWay = true)]
        void SetAppState(AppState state);

        [OperationContract(IsOneWay = true)]
        void ShowBalloonTip(int timeout, string tipTitle, string tipText, BalloonTipIcon tipIcon);

        [OperationContract(IsOneWay = true)]
        void ShutDownApp();

        [OperationContract(IsOneWay = true)]
        void UpdateEntitlementUiState(int entitlementId, EntitlementUiState state, ulong bytesDownloaded, ulong bytesTotal);

        [OperationContract(IsOneWay = true)]
        void SetWallpaper(string filename);

        [OperationContract(IsOneWay = true)]
        void SetEntitlementList(List<EntitlementUiWrapper> list);

        /// <summary>
        /// True while the tray app is alive.
        /// </summary>
        [OperationContract]
        bool PingTrayApp(string pingStr);
    }
}
