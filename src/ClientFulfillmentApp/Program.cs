/*
 * Starts the tray client. It sets the UI culture from the command line and exits for guest users
 * or when another instance already holds the named mutex. It then makes sure the Windows service
 * is running, connects to it through PipeServiceClient and waits until the service leaves its
 * initializing state. The stored download choice decides what happens next: without prior
 * agreement, the WelcomeWindow is shown modally and its result is sent back to the service. After
 * that, either the main App runs or a message explains that downloads were postponed or declined.
 * A splash screen tracks progress steps 1 to 4, and the pipe connection is closed in a finally
 * block on every exit once the mutex exists.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.ServiceModel;
using System.ServiceProcess;
using System.Threading;
using System.Windows.Input;
using System.Windows.Forms;
using Torritix.ClientFulfillmentApp.Splash;
using Torritix.Core;
using Torritix.Core.DawsClient;
using Torritix.Core.Localization;
using Torritix.NamedPipe;
using log4net;

namespace Torritix.ClientFulfillmentApp
{
    static class Program
    {
        /// <summary>
        /// Holds the download decision read from the service settings, which the welcome window may
        /// replace; the final switch branches on it.
        /// </summary>
        private static UserDownloadChoice userChoice;
        private static readonly log4net.ILog Log = Logging.GetClientLogger();

        /// <summary>
        ///     The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            AppDomain currentDomain = AppDomain.CurrentDomain;
            // This is registered before any other startup work, so exceptions on any thread reach
            // the handler, which only writes a log line.
            currentDomain.UnhandledException += new UnhandledExceptionEventHandler(CurrentDomain_UnhandledException);

            // Runs before any window is built, so the culture chosen with /c is already in place
            // for all UI that follows.
            SetUICulture(args);
            Log.Info("Starting tray application.");

            // Later code resolves files relative to the current directory (WindowsServiceIsRunning
            // combines Environment.CurrentDirectory with the admin executable name). Setting the
            // working directory to the executable's folder keeps that lookup independent of how
            // the app was launched.
            Directory.SetCurrentDirectory(Path.GetDirectoryName(Application.ExecutablePath));

            // Make sure we're not running in guest mode.
            if (CurrentUserUtils.CurrentUserIsGuest())
            {
                Log.Info("User is guest; closing application.");
                return;
            }

            // The system-wide mutex is named by the application GUID and is created without
            // initial ownership; ownership is taken only in AnotherInstanceIsRunning. The using
            // block keeps the handle open for the whole run, so a second launch finds the mutex
            // held.
            using (Mutex mutex = new Mutex(false, k.AppGuid))
            {
                try
                {
                    // Make sure there are no other open running instances
                    if (AnotherInstanceIsRunning(mutex))
                    {
                        Log.Debug("Found another open instance of the app; closing this instance.");
                        return;
                    }

                    // Runs before the splash or any WPF window exists, so tablet devices are taken
                    // out of WPF's stylus handling before input starts.
                    DisableWpfRealTimeStylusSupport();

                    // Branches that show a dialog or start the App dispose the splash first; the
                    // using block covers every other exit.
                    using (ISplashScreen splash = SplashScreenManager.CreateSplashScreen())
                    {
                        splash.Progress = 1;

                        // Make sure that the Windows Service is running
                        if (!WindowsServiceIsRunning())
                        {
                            Log.Info("Windows Service is not running; closing application.");
                            return;
                        }

                        // Create a connection to the Windows Service
                        Log.Info("Creating Pipe Service Client.");
                        // Whether the connection succeeded is read afterwards from the static
                        // CommChannelState, not from this instance. AppState, EntitlementList and
                        // the settings calls below are likewise static members of
                        // PipeServiceClient.
                        PipeServiceClient client = new PipeServiceClient();

                        splash.Progress = 2;

                        // Make sure that the connection worked
                        if (PipeServiceClient.CommChannelState != CommunicationState.Opened)
                        {
                            // The splash is closed before either message box appears.
                            splash.Dispose();
                            Log.Error("The pipe service could not make a connection; closing application.");

                            // A missing setting defaults to "0", so only an explicit "1" counts as
                            // an upgrade in progress.
                            Boolean isUpgrading = RegistryHelper.GetSetting(k.ConfigKey.IsUpgrading, "0") == "1";

                            if (isUpgrading == true)
                            {
                                Log.Info("The application is in the process of upgrading itself, according to the registry.");
                                DisappearingMessageBox.Show(Strings.MessageBoxUpgradingInProgress,
                                    Strings.ApplicationName,
                                    MessageBoxButtons.OK,
                                    MessageBoxIcon.Exclamation,
                                    15000);
                            }
                            else
                            {
                                DisappearingMessageBox.Show(Strings.MessageNoConnection,
                                    Strings.ApplicationName,
                                    MessageBoxButtons.OK,
                                    MessageBoxIcon.Exclamation,
                                    15000);

                                //show the help URL, since client <---> Service not working
                                FileUtils.DisplayHelp(null, null);
                            }

                            // Returning here still runs the finally block below, which calls
                            // CloseConnection even though the channel never opened.
                            return;
                        }

                        // Initialize the Pipe Client
                        client.Initialize();

                        // Initialize is called only after the channel is confirmed open; the
                        // service's AppState is polled after that.
                        splash.Progress = 3;

                        // Wait for the AppState to initialize fully or log if it hangs unexpectedly
                        int timeoutCounter = 0;
                        Log.InfoFormat("PipeServiceClient.AppState: {0}", PipeServiceClient.AppState);
                        // The loop polls once per second, and the counter reaches 180 after about
                        // 180 seconds of sleeping (three minutes). At that point the user is told
                        // there is no connection and the app exits. If AppState is not
                        // Initializing at the first check, the loop body never runs.
                        while (PipeServiceClient.AppState == AppState.Initializing)
                        {
                            timeoutCounter += 1;

                            System.Threading.Thread.Sleep(1000);

                            if (timeoutCounter == 180)
                            {
                                Log.ErrorFormat("The tray app waited 180 seconds for the windows service to initialize; closing application.  Last known AppState: {0}", PipeServiceClient.AppState);
                                DisappearingMessageBox.Show(Strings.MessageNoConnection,
                                    Strings.ApplicationName,
                                    MessageBoxButtons.OK,
                                    MessageBoxIcon.Asterisk,
                                    15000);
                                return;
                            }
                        }

                        // The setting is stored as a string and defaults to "0" when absent.
                        // int.Parse throws on a non-numeric value, which lands in the outer catch.
                        // A numeric value is mapped through EnumHelper.FromValue, with
                        // UserUndecided passed as the fallback.
                        string isUserAgreedToStartDownloading = PipeServiceClient.GetAppSetting(k.ConfigKey.UserAgreedToStartDownloading, "0");
                        userChoice = EnumHelper.FromValue<UserDownloadChoice, int>(int.Parse(isUserAgreedToStartDownloading), UserDownloadChoice.UserUndecided);

                        // With no entitlements there is nothing to agree to, so the welcome window
                        // is skipped and the main window starts directly.
                        if (PipeServiceClient.EntitlementList.Count == 0)
                        {
                            userChoice = UserDownloadChoice.UserAgreed;
                        }

                        // This is always false here and is only passed to the App constructor.
                        bool autostartMainWindow = false;


                        // Check if we need to show the eula and first download window
                        if (userChoice != UserDownloadChoice.UserAgreed)
                        {
                            //end user has yet to approve download, so show a download welcome message.
                            WelcomeWindow ww = new WelcomeWindow()
                            {
                                EntitlementList = PipeServiceClient.EntitlementList
                            };
                            
                            splash.Progress = 4;
                            splash.Dispose();

                            // ShowDialog blocks until a button, the close button or an end-session
                            // message closes the window.
                            ww.ShowDialog();

                            ww.Close();

                            // The window starts as UserUndecided and only its three decision
                            // buttons and the end-session hook set a choice. Closing it any other
                            // way, such as with its close button, yields UserUndecided.
                            userChoice = ww.UserChoice;

                            if (userChoice == UserDownloadChoice.UserAgreed)
                            {
                                Log.Info("User agreed to start downloading.");
                            }

                            // The choice is reported to the service in every case, not only when
                            // the user agreed.
                            PipeServiceClient.SetUserDownloadChoice(userChoice);
                        }
                        
                        // This line is reached with or without the welcome window, so progress is
                        // 4 on every path into the switch.
                        splash.Progress = 4;

                        // Show the correct window
                        switch (userChoice)
                        {
                            // This is the only branch that keeps the process alive: app.Run blocks
                            // until the WPF application shuts down.
                            case UserDownloadChoice.UserAgreed:
                                Log.Info("Launching Main Window.");
                                App app = new App(autostartMainWindow);
                                // App_DispatcherUnhandledException marks each UI-thread exception
                                // as handled, so such errors are logged and the app keeps running.
                                app.DispatcherUnhandledException += new System.Windows.Threading.DispatcherUnhandledExceptionEventHandler(App_DispatcherUnhandledException);
                                splash.Dispose();
                                app.Run();
                                break;

                            // Reached when the user chose to decide later or closed the welcome
                            // window without choosing; in this run the window was always shown,
                            // because only UserAgreed skips it.
                            case UserDownloadChoice.UserUndecided:

                                // The daws event uses the waiting variant, so it is sent before
                                // the confirmation box appears.
                                Log.Info("User did not agree to start downloading; Calling PostponeDownloads() and closing application.");
                                splash.Dispose();

                                // daws event: Welcome Window -- Continue running after first UI cancelled (#18)          
                                Torritix.Core.MiscUtils.LogEventToDawsAndWait(new Core.DawsClient.Event()
                                {
                                    EventType = Core.DawsClient.EventType.Custom,
                                    ItemName = "Welcome Window: Remind Me Later"
                                });

                                MessageBox.Show(Strings.MessageBoxConfirmDelayedDownload,
                                    Strings.MessageBoxConfirmDelayedDownloadCaption,
                                    MessageBoxButtons.OK,
                                    MessageBoxIcon.Information,
                                    MessageBoxDefaultButton.Button1, MessageBoxOptions.DefaultDesktopOnly);

                                break;

                            // Reached only after the welcome window returned this choice, which
                            // has already been passed to the service above; here the splash is
                            // closed and a message is shown.
                            case UserDownloadChoice.UserDoesNotWantDownload:

                                Log.Info("User does not want any downloads; Calling SetUserDownloadChoice() and closing application.");
                                splash.Dispose();

                                MessageBox.Show(Strings.MessageBoxDoNotDownload,
                                    Strings.MessageBoxConfirmDelayedDownloadCaption,
                                    MessageBoxButtons.OK,
                                    MessageBoxIcon.Information,
                                    MessageBoxDefaultButton.Button1, MessageBoxOptions.DefaultDesktopOnly);

                                break;

                            default:

                                // Any other UserDownloadChoice value throws here and is handled by
                                // the catch below like any other failure.
                                throw new ArgumentOutOfRangeException();
                        }
                    }
                }
                catch (Exception ex)
                {
                    // The exception is written to both the crash log and the client log before the
                    // crash message box appears. The inner try keeps a failure while logging or
                    // showing the box from escaping Main; that failure is only logged.
                    try
                    {

                        var crashLog = Logging.GetCrashLogger();
                        crashLog.Fatal(ex.Message, ex);
                        Log.Fatal(ex.Message, ex);

                        MessageBox.Show(Strings.MessageBoxAppCrash,
                        Strings.MessageBoxAppCrashCaption,
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Error,
                        MessageBoxDefaultButton.Button1, MessageBoxOptions.DefaultDesktopOnly);
                    }
                    catch (Exception ee)
                    {
                        Log.Fatal("Torritix.ClientFulfillmentApp.Main", ee);
                    }
                }
                finally
                {
                    try
                    {
                        // Runs on every exit from the try, including the early returns. A failure
                        // here is logged and does not stop the final log line.
                        PipeServiceClient.CloseConnection();
                    }
                    catch (Exception ex)
                    {
                        Log.ErrorFormat("Error closing pipe service: {0}", ex.StackTrace);
                    }

                    Log.Info("App ending gracefully.");
                }
            }
        }

        /// <summary>
        /// WaitOne with a zero timeout tests the mutex without blocking and returns false when
        /// another process already owns it. When it returns true, this process takes ownership and
        /// holds it while Main keeps the handle open.
        /// </summary>
        private static bool AnotherInstanceIsRunning(Mutex mutex)
        {
            Log.Debug("Searching for another open instance of the app.");

            if (!mutex.WaitOne(0, false))
                return true;

            Log.Debug("No other instance of the app found.");
            return false;
        }

        /// <summary>
        /// Uses reflection to read InputManager's non-public StylusLogic member and call its
        /// non-public OnTabletRemoved with index 0. The call repeats while Tablet.TabletDevices
        /// still reports a device. Any failure, for example when those internal members are absent,
        /// is logged as a warning and startup continues.
        /// </summary>
        public static void DisableWpfRealTimeStylusSupport()
        {
            try
            {
                Log.Info("Disabling WPF RealTimeStylus Support");
                var tablets = Tablet.TabletDevices;
                if (tablets.Count > 0)
                {
                    Type inputManagerType = typeof(InputManager);
                    Object stylusLogic =
                        inputManagerType.InvokeMember("StylusLogic",
                            BindingFlags.Instance | BindingFlags.NonPublic |
                            BindingFlags.GetProperty, null, InputManager.Current, null);
                    if (stylusLogic != null)
                    {
                        Type stylusLogicType = stylusLogic.GetType();

                        while (tablets.Count > 0)
                        {
                            stylusLogicType.InvokeMember("OnTabletRemoved",
                                BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.InvokeMethod,
                                null, stylusLogic, new object[] { (uint)0 });
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Warn("Error disabling WPF RealTimeStylus support.", ex);
            }
        }

        // Make sure that windows service is running
        private static bool WindowsServiceIsRunning()
        {
            // Returns true at once when the service is already running. Otherwise it launches the
            // admin executable from the current directory with the accepted-EULA argument and
            // waits up to 20 seconds for the Running state; on success it pauses 5 more seconds.
            // It returns false when the wait fails or times out, but true when the status query
            // itself throws.
            ServiceControllerStatus status;

            try
            {
                status = WinServiceUtils.GetServiceStatus(k.WinSvcName);
            }
            catch (Exception ex)
            {
                Log.Error("The Windows Service does not seem to exist.  Returning TRUE anyway.", ex);
                // A failed status lookup is treated as running, so startup moves on to the pipe
                // connection check, which reports the problem if the service is really missing.
                return true;
            }

            Log.InfoFormat("Windows Service status is '{0}'.", status);

            if (status == ServiceControllerStatus.Running)
                return true;

            Log.InfoFormat("Launching executable to start service.");
            try
            {
                // Relies on Main having set the working directory to the executable's folder.
                var startInfo = new ProcessStartInfo(Path.Combine(Environment.CurrentDirectory, k.File.WinSvcAdminExe))
                {
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden
                };

                startInfo.Arguments = k.File.EulaAccepted;
                // A failure to start is only logged; the wait below still runs and decides the
                // result.
                Process.Start(startInfo);
            }
            catch (Exception ex)
            {
                Log.Error("Error launching Windows Service Admin.", ex);
            }
            
            try
            {
                using (ServiceController sc = new ServiceController())
                {
                    sc.MachineName = ".";
                    sc.ServiceName = k.WinSvcName;
                    // WaitForStatus throws System.ServiceProcess.TimeoutException after 20 seconds
                    // without Running; the catch below logs it and the method returns false.
                    sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(20));

                    if (sc.Status == ServiceControllerStatus.Running)
                    {
                        Log.InfoFormat("Successfully started Windows Service via the WinSvcAdmin.  Pausing to allow for startup routines to finish.");
                        System.Threading.Thread.Sleep(5000);        //< This allows for any startup code to run before continuing.  For example, the databinding that took place before results
                                                                    //  in Entitlement Count == 0 when the app launches for the first time.
                        Log.InfoFormat("Wait complete.");
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.ErrorFormat("Error waiting for service to start: {0}", ex.Message);
            }

            return false;
        }

        /// <summary>
        /// Looks for a "/c" switch in any letter case and takes the next argument, trimmed, as the
        /// UI culture name. For example, args { "/C", "fr-FR" } sets fr-FR, while a trailing "/c"
        /// with nothing after it is ignored. An unknown culture name makes CultureInfo throw; that
        /// is logged and stops the scan, so any culture already set stays in place. A later valid
        /// /c overrides an earlier one.
        /// </summary>
        static void SetUICulture(string[] args)
        {
            try
            {
                string culture = null;

                var i = 0;

                foreach (string arg in args)
                {
                    i++;

                    // i is one past the index of the current argument, so args[i] is the argument
                    // that follows "/c".
                    if (arg.ToLower() == "/c" && args.Length > i)
                        culture = args[i].Trim();

                    if (!string.IsNullOrEmpty(culture))
                        Thread.CurrentThread.CurrentUICulture = new CultureInfo(culture);
                }
            }
            catch (Exception ex)
            {
                Log.Fatal("SetUICulture", ex);
            }

        }

        /// <summary>
        /// Marks every dispatcher exception as handled, so the WPF application keeps running after
        /// logging it.
        /// </summary>
        private static void App_DispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            Log.Info("App_DispatcherUnhandledException: IGNORING Unhandled Exception", e.Exception);
            e.Handled = true;
        }

        /// <summary>
        /// Only writes a fixed log line; neither the exception object nor its termination flag is
        /// recorded.
        /// </summary>
        private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            Log.Info("CurrentDomain_UnhandledException: IGNORING Unhandled Exception");
        }
    }
}
