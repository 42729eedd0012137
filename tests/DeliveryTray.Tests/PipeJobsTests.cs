/*
 * Drives each tray job through the static PipeServiceClient against a DeliveryServiceHost that
 * StandIn starts on a data file of the test's own. It then checks the states, events and registry
 * values that come back. Each test opens a StandIn, calls Connect, starts a job and polls with
 * WaitFor, because callbacks arrive on other threads. Handlers are attached to the client's static
 * events before the work starts and detached in finally blocks. The events outlive a test, so a
 * handler left attached would keep recording into a later test's lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using Torritix.Core;
using Torritix.Core.DawsClient;
using Torritix.NamedPipe;
using Xunit;
using static Torritix.Tests.StandIn;

namespace Torritix.Tests
{
    /// <summary>
    /// Each job the tray app carries through PipeServiceClient, run against the stand-in service.
    /// </summary>
    public class PipeJobsTests
    {
        /// <summary>
        /// Builds the enable list for both entitlements in the data, in ID order, and marks only
        /// the given IDs as enabled; Pairs(1) gives (1,true),(2,false), and Pairs() would disable
        /// both.
        /// </summary>
        private static List<KeyValuePair<int, bool>> Pairs(params int[] enabledIds)
        {
            return new[] { 1, 2 }.Select(id => new KeyValuePair<int, bool>(id, enabledIds.Contains(id))).ToList();
        }

        private static EntitlementUiWrapper Ent(int id)
        {
            // Single throws if no entitlement, or more than one, has this ID, so each lookup also
            // checks that the IDs loaded without duplicates.
            return PipeServiceClient.EntitlementList.Single(e => e.ID == id);
        }

        [Fact]
        public void ConnectAndInitialize_LoadsStateAndListAndAnswersThePing()
        {
            string pinged = null;
            // Records the argument so the test can tell the ping arrived, and returns true as the
            // answer.
            Func<string, bool> ping = s => { pinged = s; return true; };
            // Attached before Connect because the ping is sent on registration and would be missed
            // if attached later.
            PipeServiceClient.OnPingTrayApp += ping;
            try
            {
                using (new StandIn(TwoPurchases))
                {
                    Connect();

                    Assert.Equal(AppState.Working, PipeServiceClient.AppState);
                    Assert.Equal(new[] { 1, 2 }, PipeServiceClient.EntitlementList.Select(e => e.ID));
                    // Same rather than Equal: both lists must hold the very same wrapper objects,
                    // so a change made through one is seen through the other.
                    Assert.Same(PipeServiceClient.EntitlementList[0], PipeServiceClient.ObservableEntitlementList[0]);
                    // Putting the loaded license key into the instruction's template must give the
                    // expected link, which shows that both the key and the template were read from
                    // the data file.
                    Assert.Equal("https://redeem.example/?key=PS-1", Ent(1).InstallInstructions[0].InstructionValue.Replace("{$SerialKey}", Ent(1).LicenseKey));
                    // Polled rather than asserted at once, since the ping comes on another thread
                    // after registration.
                    WaitFor(() => pinged != null, "the ping on registration");
                }
            }
            finally
            {
                PipeServiceClient.OnPingTrayApp -= ping;
            }
        }

        [Fact]
        public void StoredDownloadChoice_ReadsBackAsProgramAndMainWindowReadIt()
        {
            using (new StandIn(TwoPurchases))
            {
                Connect();
                PipeServiceClient.SetUserDownloadChoice(UserDownloadChoice.UserDoesNotWantDownload);

                // Reads the same setting twice, once through the pipe and once straight from the
                // registry, both with the fallback "0".
                string viaPipe = PipeServiceClient.GetAppSetting(k.ConfigKey.UserAgreedToStartDownloading, "0");
                string viaRegistry = RegistryHelper.GetSetting(k.ConfigKey.UserAgreedToStartDownloading, "0");
                // The pipe value is parsed as an int and mapped to the enum, with UserUndecided as
                // the fallback for an unknown value, so a choice that did not round-trip fails
                // here.
                Assert.Equal(UserDownloadChoice.UserDoesNotWantDownload, EnumHelper.FromValue<UserDownloadChoice, int>(int.Parse(viaPipe), UserDownloadChoice.UserUndecided));
                Assert.Equal(viaPipe, viaRegistry);
            }
        }

        [Fact]
        public void DownloadNow_DeliversTheCheckedOnesDisablesTheRestAndEndsWithABalloonTip()
        {
            var states = new List<string>();
            var appStates = new List<AppState>();
            string tip = null;
            // Locked because updates arrive on the client's callback thread while the test thread
            // reads the list.
            Action<int, EntitlementUiState, ulong, ulong> update = (id, state, bytes, total) => { lock (states) states.Add(id + ":" + state); };
            Action<AppState> appState = s => { lock (appStates) appStates.Add(s); };
            Action<int, string, string, BalloonTipIcon> balloon = (timeout, title, text, icon) => tip = title;
            PipeServiceClient.OnUpdateEntitlementUiState += update;
            PipeServiceClient.OnSetAppState += appState;
            PipeServiceClient.OnShowBalloonTip += balloon;
            try
            {
                using (new StandIn(TwoPurchases))
                {
                    Connect();
                    int changes = 0;
                    // Counts PropertyChanged raises on entitlement 1's wrapper; it is attached
                    // after Connect, so loading does not count.
                    Ent(1).PropertyChanged += (sender, e) => changes++;

                    PipeServiceClient.EnableEntitlements(Pairs(1));

                    WaitFor(() => PipeServiceClient.AppState == AppState.DoneNoErrors, "DoneNoErrors");
                    // Distinct drops repeated reports of the same state. The stable OrderBy puts
                    // entries for ID 2 (key false) ahead of those for ID 1 and keeps each ID's
                    // arrival order. The assertion thus fixes ID 1's sequence whatever way its
                    // updates interleave with ID 2's.
                    Assert.Equal(new[] { "2:Disabled", "1:Queued", "1:Downloading", "1:Installing", "1:Installed" }, states.Distinct().OrderBy(s => s[0] == '1'));
                    Assert.Equal(EntitlementUiState.Installed, PipeServiceClient.ObservableEntitlementList[0].State);
                    Assert.Equal(EntitlementUiState.Disabled, Ent(2).State);
                    // The wrapper must raise PropertyChanged exactly four times, matching the four
                    // states entitlement 1 reports above.
                    Assert.Equal(4, changes);
                    Assert.Equal(k.AppDisplayName, tip);
                    // Last rather than Contains: DoneNoErrors must be the final app state pushed.
                    Assert.Equal(AppState.DoneNoErrors, appStates.Last());
                }
            }
            finally
            {
                PipeServiceClient.OnUpdateEntitlementUiState -= update;
                PipeServiceClient.OnSetAppState -= appState;
                PipeServiceClient.OnShowBalloonTip -= balloon;
            }
        }

        [Fact]
        public void EnableAsync_ADownloadThatNeedsARebootEndsInRebootRequestedAndPushesTheWallpaper()
        {
            string wallpaper = null;
            Action<string> setWallpaper = file => wallpaper = file;
            PipeServiceClient.OnSetWallpaper += setWallpaper;
            try
            {
                using (var standIn = new StandIn(TwoPurchases))
                {
                    Connect();

                    // Both are enabled, because entitlement 2's data carries the reboot result and
                    // the wallpaper path the checks below expect.
                    PipeServiceClient.EnableEntitlementsAsync(Pairs(1, 2));

                    WaitFor(() => PipeServiceClient.AppState == AppState.RebootRequested, "RebootRequested");
                    Assert.Equal(@"C:\wall.jpg", wallpaper);

                    PipeServiceClient.RebootMachine();
                    // Counts the requests seen by the in-process service, so the one call must
                    // reach it exactly once.
                    Assert.Equal(1, standIn.Host.Service.RebootRequests);
                }
            }
            finally
            {
                PipeServiceClient.OnSetWallpaper -= setWallpaper;
            }
        }

        [Fact]
        public void PauseAllAndResumeAll()
        {
            using (new StandIn(TwoPurchases))
            {
                Connect();
                PipeServiceClient.EnableEntitlements(Pairs(1, 2));
                // Pausing only once entitlement 1 is downloading makes sure work is under way.
                WaitFor(() => Ent(1).State == EntitlementUiState.Downloading, "a download");

                PipeServiceClient.PauseAllOperations();
                WaitFor(() => PipeServiceClient.ObservableEntitlementList.Any(e => e.State == EntitlementUiState.Paused), "Paused");
                // Gives any late state push half a second to land. The checks after it then show
                // that pausing leaves the app in Working and entitlement 2 in Paused.
                System.Threading.Thread.Sleep(500);
                Assert.Equal(AppState.Working, PipeServiceClient.AppState);
                Assert.Equal(EntitlementUiState.Paused, Ent(2).State);

                PipeServiceClient.ResumeAllOperations();
                // Entitlement 2 reaching Installed shows that resuming restarts the work the pause
                // held.
                WaitFor(() => Ent(2).State == EntitlementUiState.Installed, "Installed after resume");
            }
        }

        [Fact]
        public void CheckForNewPurchases_TurnsNoEntitlementsIntoWorkingWithTheNewList()
        {
            List<EntitlementUiWrapper> pushed = null;
            Action<List<EntitlementUiWrapper>> setList = list => pushed = list;
            PipeServiceClient.OnSetEntitlementList += setList;
            try
            {
                using (var standIn = new StandIn(NoPurchases))
                {
                    Connect();
                    Assert.Equal(AppState.NoEntitlements, PipeServiceClient.AppState);
                    // Cleared so that only the list pushed after polling is checked, not the one
                    // pushed during Connect.
                    pushed = null;

                    // Rewrites the host's data file in place, so the next poll finds the two
                    // purchases without restarting the host.
                    System.IO.File.WriteAllText(standIn.DataFile, TwoPurchases);
                    PipeServiceClient.PollEntitlementService();

                    WaitFor(() => PipeServiceClient.AppState == AppState.Working, "Working");
                    Assert.Equal(2, pushed.Count);
                    // Same checks that the pushed list is the client's own list object; the
                    // observable list only has to hold equal elements.
                    Assert.Same(pushed, PipeServiceClient.EntitlementList);
                    Assert.Equal(pushed, PipeServiceClient.ObservableEntitlementList);
                }
            }
            finally
            {
                PipeServiceClient.OnSetEntitlementList -= setList;
            }
        }

        [Fact]
        public void Reinstall_GoesThroughInstallingAgentToInstalled()
        {
            var states = new List<EntitlementUiState>();
            Action<int, EntitlementUiState, ulong, ulong> update = (id, state, bytes, total) => { lock (states) states.Add(state); };
            using (new StandIn(TwoPurchases))
            {
                Connect();
                PipeServiceClient.EnableEntitlements(Pairs(1));
                WaitFor(() => PipeServiceClient.AppState == AppState.DoneNoErrors, "DoneNoErrors");
                // Attached only after the first run is done, so the recorded states belong to the
                // reinstall alone and the exact two-step sequence can be asserted.
                PipeServiceClient.OnUpdateEntitlementUiState += update;
                try
                {
                    PipeServiceClient.ReInstallEntitlement(1, true);
                    WaitFor(() => states.Contains(EntitlementUiState.Installed), "Installed");
                    Assert.Equal(new[] { EntitlementUiState.InstallingAgent, EntitlementUiState.Installed }, states.ToArray());
                    // The app must settle back to DoneNoErrors after the reinstall as well.
                    WaitFor(() => PipeServiceClient.AppState == AppState.DoneNoErrors, "DoneNoErrors again");
                }
                finally
                {
                    PipeServiceClient.OnUpdateEntitlementUiState -= update;
                }
            }
        }

        [Fact]
        public void Reset_ArchivesAndClearsTheSettingsAndStartsThePurchasesOver()
        {
            using (new StandIn(TwoPurchases))
            {
                Connect();
                PipeServiceClient.SetUserDownloadChoice(UserDownloadChoice.UserAgreed);
                PipeServiceClient.EnableEntitlements(Pairs(1));
                WaitFor(() => PipeServiceClient.AppState == AppState.DoneNoErrors, "DoneNoErrors");

                // Resetting, closing and reconnecting act as a restart, so the checks below see
                // what a fresh Initialize loads after the reset.
                PipeServiceClient.ArchiveAndResetSettings();
                PipeServiceClient.CloseConnection();
                Connect();

                // The live value is gone, so the fallback "0" comes back. The Archive subkey under
                // the product key holds the "1" that UserAgreed stored.
                Assert.Equal("0", RegistryHelper.GetSetting(k.ConfigKey.UserAgreedToStartDownloading, "0"));
                Assert.Equal("1", Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\" + k.RegistryKey + @"\Archive", k.ConfigKey.UserAgreedToStartDownloading, null));
                Assert.Equal(AppState.Working, PipeServiceClient.AppState);
                // Entitlement 1 was installed before the reset and now loads as Ready again.
                Assert.Equal(EntitlementUiState.Ready, Ent(1).State);
            }
        }

        [Fact]
        public void SavePrefs_StoresTheServiceUrlAndTheChoiceAsTestingWindowReadsThem()
        {
            using (new StandIn(TwoPurchases))
            {
                Connect();

                // Both values are written through the pipe and read straight from the registry;
                // StandIn saved the original values and puts them back on Dispose.
                PipeServiceClient.SetAppSetting(k.ConfigKey.EntitlementServiceUrl, "https://entitlements.example/");
                PipeServiceClient.SetUserDownloadChoice(UserDownloadChoice.UserAgreed);

                Assert.Equal("https://entitlements.example/", RegistryHelper.GetSetting(k.ConfigKey.EntitlementServiceUrl, null));
                Assert.Equal("1", RegistryHelper.GetSetting(k.ConfigKey.UserAgreedToStartDownloading, "0"));
            }
        }

        [Fact]
        public void DawsEvent_ReachesTheEndpointInTheSetting()
        {
            using (var standIn = new StandIn(TwoPurchases))
            {
                // Both the waiting call and the other call go to the DawsUrl that StandIn's
                // constructor set on a loopback port.
                MiscUtils.LogEventToDawsAndWait(new Event { EventType = EventType.Custom, ItemName = "Welcome Window: Download Now", AdditionalData1 = "1 2 " });
                MiscUtils.LogEventToDaws(new Event { EventType = EventType.docGeneralEvent, ItemName = "Cancel Download" }, false);

                // Polled until both events have arrived. The first in the list must be the one
                // sent with LogEventToDawsAndWait, whose fields are checked.
                WaitFor(() => standIn.Host.DawsEvents.Count == 2, "two DAWS events");
                Event first = standIn.Host.DawsEvents[0];
                Assert.Equal(EventType.Custom, first.EventType);
                Assert.Equal("Welcome Window: Download Now", first.ItemName);
                Assert.Equal("1 2 ", first.AdditionalData1);
            }
        }

        [Fact]
        public void CloseConnection_ClosesTheChannel_AndAServiceThatStopsShutsTheAppDown()
        {
            bool shutDown = false;
            Action shutDownApp = () => shutDown = true;
            PipeServiceClient.OnShutDownApp += shutDownApp;
            try
            {
                using (var standIn = new StandIn(TwoPurchases))
                {
                    Connect();
                    // Disposing the service on the host side ends it under the client, which must
                    // react by raising OnShutDownApp.
                    standIn.Host.Service.Dispose();
                    WaitFor(() => shutDown, "ShutDownApp");

                    // After the shutdown the client can still close its channel, which then reads
                    // as Closed and not open.
                    PipeServiceClient.CloseConnection();

                    Assert.False(PipeServiceClient.ConnectionIsOpen());
                    Assert.Equal(CommunicationState.Closed, PipeServiceClient.CommChannelState);
                }
            }
            finally
            {
                PipeServiceClient.OnShutDownApp -= shutDownApp;
            }
        }
    }
}
