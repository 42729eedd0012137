// STAND-IN: the Windows delivery service ("TorritixDigitalDelivery") can't be had. This class
// takes its place behind the same WCF contract (IPipeService and its callbacks), so the tray
// app's pipe client can be run here. It downloads and installs nothing: it moves the purchases
// read from its data file through the states a delivery goes through, one tick at a time, keeps
// settings in the registry values the tray app reads, records reboot requests and never reboots.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using System.Xml.Linq;
using Microsoft.Win32;
using Torritix.CDA.DigitalFulfillment.Contracts;
using Torritix.Core;
using Torritix.Core.Service;
using Torritix.NamedPipe;

namespace Torritix.Stubs.DeliveryService
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class DeliveryService : IPipeService, IDisposable
    {
        #region Class-Level Variables

        private const int TickMs = 100;
        private const int TicksPerDownload = 4;

        /// <summary>
        /// Settings a reset keeps: where the tray app and the analytics events are sent.
        /// </summary>
        private static readonly string[] ConnectionSettings = { k.ConfigKey.PipeServiceUrl, k.ConfigKey.DawsUrl };

        private readonly object sync = new object();
        private readonly string dataFile;
        private readonly List<IPipeServiceCallback> callbacks = new List<IPipeServiceCallback>();
        private readonly List<EntitlementUiWrapper> entitlements = new List<EntitlementUiWrapper>();
        private readonly Dictionary<int, Delivery> deliveries = new Dictionary<int, Delivery>();
        private readonly Timer timer;
        private AppState appState = AppState.Initializing;
        private bool paused;
        private bool workStarted;

        /// <summary>
        /// What the data file says of one purchase, and how far its delivery has got.
        /// </summary>
        private class Delivery
        {
            public string Result;
            public string Wallpaper;
            public ulong BytesDownloaded;
            public EntitlementUiState PausedFrom;
        }

        #endregion

        /// <summary>
        /// How many times the tray app asked for a reboot.
        /// </summary>
        public int RebootRequests { get; private set; }

        public DeliveryService(string dataFile)
        {
            this.dataFile = dataFile;
            timer = new Timer(state => Tick(), null, Timeout.Infinite, Timeout.Infinite);
        }

        /// <summary>
        /// Reads the data file, then leaves Initializing for Working or NoEntitlements and starts
        /// the delivery clock.
        /// </summary>
        public void Load()
        {
            lock (sync)
            {
                LoadEntitlements();
                SetState(entitlements.Count > 0 ? AppState.Working : AppState.NoEntitlements);
            }
            timer.Change(TickMs, TickMs);
        }

        #region IPipeService

        public void Register()
        {
            var callback = OperationContext.Current.GetCallbackChannel<IPipeServiceCallback>();
            var channel = (ICommunicationObject)callback;
            channel.Closed += (sender, e) => RemoveCallback(callback);
            channel.Faulted += (sender, e) => RemoveCallback(callback);
            lock (sync)
            {
                callbacks.Add(callback);
            }
            Console.WriteLine("Tray app registered.");
            Ping(callback);
        }

        public AppState GetAppState()
        {
            lock (sync)
            {
                return appState;
            }
        }

        public List<EntitlementUiWrapper> GetEntitlementList()
        {
            lock (sync)
            {
                return new List<EntitlementUiWrapper>(entitlements);
            }
        }

        public string GetAppSetting(string name, string defaultValue)
        {
            return RegistryHelper.GetSetting(name, defaultValue);
        }

        public void SetAppSetting(string name, string value)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(k.RegistryKey))
            {
                key.SetValue(name, value);
            }
        }

        public void SetUserDownloadChoice(UserDownloadChoice choice)
        {
            SetAppSetting(k.ConfigKey.UserAgreedToStartDownloading, ((int)choice).ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Queues the purchases paired with true and disables those paired with false.
        /// </summary>
        public void EnableEntitlements(List<KeyValuePair<int, bool>> enable)
        {
            lock (sync)
            {
                foreach (KeyValuePair<int, bool> pair in enable)
                {
                    EntitlementUiWrapper ent = entitlements.Find(e => e.ID == pair.Key);
                    if (ent == null) continue;
                    if (pair.Value && (ent.State == EntitlementUiState.Ready || ent.State == EntitlementUiState.Disabled))
                    {
                        deliveries[ent.ID].BytesDownloaded = 0;
                        SetEntitlementState(ent, EntitlementUiState.Queued);
                        StartWork();
                    }
                    else if (!pair.Value && ent.State != EntitlementUiState.Installed)
                    {
                        SetEntitlementState(ent, EntitlementUiState.Disabled);
                    }
                }
            }
        }

        public void PauseAllOperations()
        {
            lock (sync)
            {
                paused = true;
                foreach (EntitlementUiWrapper ent in entitlements.Where(e => IsActive(e.State)).ToList())
                {
                    deliveries[ent.ID].PausedFrom = ent.State;
                    SetEntitlementState(ent, EntitlementUiState.Paused);
                }
            }
        }

        public void ResumeAllOperations()
        {
            lock (sync)
            {
                paused = false;
                foreach (EntitlementUiWrapper ent in entitlements.Where(e => e.State == EntitlementUiState.Paused).ToList())
                {
                    SetEntitlementState(ent, deliveries[ent.ID].PausedFrom);
                }
            }
        }

        /// <summary>
        /// Reads the data file again; purchases it did not hold before are added and sent.
        /// </summary>
        public void PollEntitlementService()
        {
            lock (sync)
            {
                int before = entitlements.Count;
                LoadEntitlements();
                if (entitlements.Count == before) return;

                Broadcast(cb => cb.SetEntitlementList(new List<EntitlementUiWrapper>(entitlements)));
                if (appState == AppState.NoEntitlements) SetState(AppState.Working);
            }
        }

        public void ReInstallEntitlement(int entitlementId, bool userInitiated)
        {
            lock (sync)
            {
                EntitlementUiWrapper ent = entitlements.Find(e => e.ID == entitlementId);
                if (ent == null) return;
                Console.WriteLine("Reinstalling {0} ({1}).", ent.Name, userInitiated ? "asked by the user" : "automatic");
                SetEntitlementState(ent, EntitlementUiState.InstallingAgent);
                StartWork();
            }
        }

        public void RebootMachine()
        {
            lock (sync)
            {
                RebootRequests++;
            }
            Console.WriteLine("Reboot requested (recorded, not performed).");
        }

        /// <summary>
        /// Copies every setting to the Archive subkey, clears all but the connection settings,
        /// and starts the purchases over from the data file.
        /// </summary>
        public void ArchiveAndResetSettings()
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(k.RegistryKey))
            using (RegistryKey archive = key.CreateSubKey("Archive"))
            {
                foreach (string name in key.GetValueNames())
                {
                    archive.SetValue(name, key.GetValue(name));
                    if (!ConnectionSettings.Contains(name)) key.DeleteValue(name);
                }
            }

            lock (sync)
            {
                entitlements.Clear();
                deliveries.Clear();
                paused = false;
                workStarted = false;
                LoadEntitlements();
                Broadcast(cb => cb.SetEntitlementList(new List<EntitlementUiWrapper>(entitlements)));
                SetState(entitlements.Count > 0 ? AppState.Working : AppState.NoEntitlements);
            }
        }

        #endregion

        #region Delivery

        private static bool IsActive(EntitlementUiState state)
        {
            return state == EntitlementUiState.Queued || state == EntitlementUiState.Downloading ||
                   state == EntitlementUiState.Installing || state == EntitlementUiState.InstallingAgent;
        }

        private void StartWork()
        {
            workStarted = true;
            if (appState != AppState.Working) SetState(AppState.Working);
        }

        /// <summary>
        /// Moves the first purchase under way one step: Queued, Downloading (in TicksPerDownload
        /// parts), Installing, then Installed or InstallError as its Result says. A reinstall goes
        /// from InstallingAgent to Installed. When nothing is left, the delivery ends.
        /// </summary>
        private void Tick()
        {
            lock (sync)
            {
                if (paused) return;

                EntitlementUiWrapper ent = entitlements.Find(e => IsActive(e.State));
                if (ent == null)
                {
                    if (workStarted) FinishWork();
                    return;
                }

                Delivery delivery = deliveries[ent.ID];
                switch (ent.State)
                {
                    case EntitlementUiState.Queued:
                        SetEntitlementState(ent, EntitlementUiState.Downloading);
                        break;
                    case EntitlementUiState.Downloading:
                        delivery.BytesDownloaded = Math.Min(ent.TotalPackageBytes, delivery.BytesDownloaded + ent.TotalPackageBytes / TicksPerDownload + 1);
                        SetEntitlementState(ent, delivery.BytesDownloaded < ent.TotalPackageBytes ? EntitlementUiState.Downloading : EntitlementUiState.Installing);
                        break;
                    case EntitlementUiState.Installing:
                        SetEntitlementState(ent, delivery.Result == "InstallError" ? EntitlementUiState.InstallError : EntitlementUiState.Installed);
                        if (ent.State == EntitlementUiState.Installed && !string.IsNullOrEmpty(delivery.Wallpaper))
                            Broadcast(cb => cb.SetWallpaper(delivery.Wallpaper));
                        break;
                    case EntitlementUiState.InstallingAgent:
                        SetEntitlementState(ent, EntitlementUiState.Installed);
                        break;
                }
            }
        }

        /// <summary>
        /// Ends a delivery with a balloon tip, then WaitingForUserAction when an install failed,
        /// RebootRequested when an installed purchase needs one, DoneNoErrors otherwise.
        /// </summary>
        private void FinishWork()
        {
            workStarted = false;
            int installed = entitlements.Count(e => e.State == EntitlementUiState.Installed);
            int failed = entitlements.Count(e => e.State == EntitlementUiState.InstallError);
            bool reboot = entitlements.Any(e => e.State == EntitlementUiState.Installed && deliveries[e.ID].Result == "RebootRequired");

            string text = string.Format(CultureInfo.InvariantCulture, "{0} of {1} purchases installed.", installed, entitlements.Count);
            Broadcast(cb => cb.ShowBalloonTip(5000, k.AppDisplayName, text, failed > 0 ? BalloonTipIcon.Error : BalloonTipIcon.Info));

            if (failed > 0) SetState(AppState.WaitingForUserAction);
            else if (reboot) SetState(AppState.RebootRequested);
            else SetState(AppState.DoneNoErrors);
        }

        private void SetEntitlementState(EntitlementUiWrapper ent, EntitlementUiState state)
        {
            ent.State = state;
            ulong bytes = deliveries[ent.ID].BytesDownloaded;
            Console.WriteLine("{0}: {1} ({2}/{3} bytes)", ent.Name, state, bytes, ent.TotalPackageBytes);
            Broadcast(cb => cb.UpdateEntitlementUiState(ent.ID, state, bytes, ent.TotalPackageBytes));
        }

        private void SetState(AppState state)
        {
            appState = state;
            Console.WriteLine("AppState: {0}", state);
            Broadcast(cb => cb.SetAppState(state));
        }

        /// <summary>
        /// Adds the data file's purchases that are not held yet; a missing file holds none.
        /// </summary>
        private void LoadEntitlements()
        {
            if (!File.Exists(dataFile)) return;

            foreach (XElement element in XDocument.Load(dataFile).Root.Elements("Entitlement"))
            {
                int id = (int)element.Attribute("ID");
                if (deliveries.ContainsKey(id)) continue;

                entitlements.Add(new EntitlementUiWrapper
                {
                    ID = id,
                    Name = (string)element.Attribute("Name"),
                    Description = (string)element.Attribute("Description"),
                    Category = (DownloadCategory)Enum.Parse(typeof(DownloadCategory), (string)element.Attribute("Category")),
                    TotalPackageBytes = (ulong?)element.Attribute("TotalPackageBytes") ?? 0,
                    LicenseKey = (string)element.Attribute("LicenseKey"),
                    IconUrl = (string)element.Attribute("IconUrl"),
                    LargeIconUrl = (string)element.Attribute("LargeIconUrl"),
                    DownloadUrl = (string)element.Attribute("DownloadUrl"),
                    LocalPath = (string)element.Attribute("LocalPath"),
                    IsPolRequired = (bool?)element.Attribute("IsPolRequired") ?? false,
                    InstallInstructions = element.Elements("InstallInstruction").Select(i => new DDInstallInstruction
                    {
                        InstructionType = (InstructType)Enum.Parse(typeof(InstructType), (string)i.Attribute("Type")),
                        InstructionValue = (string)i.Attribute("Value")
                    }).ToList()
                });
                deliveries[id] = new Delivery
                {
                    Result = (string)element.Attribute("Result") ?? "Installed",
                    Wallpaper = (string)element.Attribute("Wallpaper")
                };
            }
        }

        #endregion

        #region Callbacks

        /// <summary>
        /// Pings from within Register, while the tray app waits on it: its answer is then the
        /// only message that can come in on that channel.
        /// </summary>
        private void Ping(IPipeServiceCallback callback)
        {
            try
            {
                Console.WriteLine("Tray app answered ping: {0}", callback.PingTrayApp("ping"));
            }
            catch (Exception ex)
            {
                Console.WriteLine("Ping failed: {0}", ex.Message);
                RemoveCallback(callback);
            }
        }

        /// <summary>
        /// Sends to every registered tray app; one that fails is dropped.
        /// </summary>
        private void Broadcast(Action<IPipeServiceCallback> send)
        {
            List<IPipeServiceCallback> targets;
            lock (sync)
            {
                targets = new List<IPipeServiceCallback>(callbacks);
            }
            foreach (IPipeServiceCallback callback in targets)
            {
                try
                {
                    send(callback);
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Dropping a tray app: {0}", ex.Message);
                    RemoveCallback(callback);
                }
            }
        }

        private void RemoveCallback(IPipeServiceCallback callback)
        {
            lock (sync)
            {
                callbacks.Remove(callback);
            }
        }

        /// <summary>
        /// Stops the clock and tells every tray app to shut down, as the service does when it stops.
        /// </summary>
        public void Dispose()
        {
            timer.Dispose();
            Broadcast(cb => cb.ShutDownApp());
        }

        #endregion
    }
}
