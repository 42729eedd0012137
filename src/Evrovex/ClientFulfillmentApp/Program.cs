/*
 * Starts a tray client and decides whether to run its main window. Main sets the UI culture, moves
 * to the executable's folder, and stops early for a guest user or when a named mutex shows another
 * instance. It checks the Windows service, which may involve a EULA executable and a
 * service-starting executable. It then opens the pipe client and polls for the entitlement list.
 * The stored or newly chosen UserDownloadChoice, kept in the static userChoice, selects between a
 * closing message and running App. A finally block closes the pipe connection on every path that
 * enters the try.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.ServiceProcess;
using System.Threading;
using System.Windows.Forms;
using Torritix.Evrovex.ClientFulfillmentApp.Splash;
using Torritix.Evrovex.Core;
using log4net;
using Localization = Torritix.Evrovex.Core.Localization;

namespace Torritix.Evrovex.ClientFulfillmentApp
{
    static class Program
    {
        private static readonly ILog Log = Logging.GetClientLogger();
        /// <summary>
        /// Shared download choice: Main first loads it from the stored setting, then may overwrite
        /// it with the welcome window's result; ShowWelcomeScreenIfNecessary reads and writes the
        /// same field.
        /// </summary>
        private static UserDownloadChoice userChoice;

        [STAThread]
        private static void Main(string[] args)
        {
            // Runs before anything else, so a culture given with /c is already set on this thread
            // for every later step.
            SetUICulture(args);
            Log.Info("Starting tray application.");

            // make sure we're running in the installation folder so that we
            // can start up other existing installation executables/components
            Directory.SetCurrentDirectory(Path.GetDirectoryName(Application.ExecutablePath));

            // This check sits outside the try, so a guest user exits without creating the mutex or
            // splash and without the finally block's pipe close.
            if (CurrentUserUtils.CurrentUserIsGuest())
            {
                Log.Info("User is guest; closing application.");
                return;
            }

            try
            {
                // Created without ownership; the zero-timeout wait in AnotherInstanceIsRunning
                // takes ownership for this process, and it is held until the using block disposes
                // the mutex.
                using (var mutex = new Mutex(false, "df75aa0d-cbb5-411a-ad3f-c0d481bef068"))
                {
                    if (AnotherInstanceIsRunning(mutex))
                    {
                        Log.Debug("Found another open instance of the app; closing this instance.");
                        return;
                    }

                    // The splash is also disposed directly on several paths below before a dialog
                    // is shown, so the end of this using block can call Dispose a second time.
                    using (ISplashScreen splashScreen = SplashScreenManager.CreateSplashScreen())
                    {
                        // Progress goes 1 to 4 as startup passes the service check, the pipe
                        // connection, the Initialize call and the choice step.
                        splashScreen.Progress = 1;

                        // This call can show dialogs, run other executables and wait up to about
                        // 25 s while the splash is still visible.
                        if (!WindowsServiceIsRunning())
                        {
                            Log.Info("Windows Service is not running; closing application.");
                            return;
                        }

                        // Service must be started prior to starting desktop client or will get errors during install
                        Log.Info("Creating Pipe Service Client.");
                        var _pipeServiceClient = new NamedPipe.PipeServiceClient();

                        splashScreen.Progress = 2;

                        // The connection state is read from a static property right after the
                        // client is constructed; anything other than Opened ends startup.
                        if (NamedPipe.PipeServiceClient.CommChannelState != System.ServiceModel.CommunicationState.Opened)
                        {
                            // Disposed first so the warning dialog is not covered by the splash.
                            splashScreen.Dispose();
                            Log.Error("The pipe service could not make a connection; closing application.");
                            DisappearingMessageBox.Show(
                                                        Localization.Strings.MessageNoConnection, 
                                                        Localization.Strings.ApplicationName, 
                                                        MessageBoxButtons.OK, 
                                                        MessageBoxIcon.Warning, 
                                                        15000);
                            FileUtils.DisplayHelp(null, null);
                            return;
                        }

                        // Initialize will call GetAllUserDownloads() on the client so that the value is ready when the WelcomeWindow is displayed.
                        _pipeServiceClient.Initialize();

                        splashScreen.Progress = 3;

                        // check to see if the service has called GetAllUserDownloads() yet
                        int attempts = 0;
                        // The loop checks up to 30 times, every 2000 ms: 30 × 2 s = 60 s, which
                        // matches the log text. The sleep comes before the check, so even a list
                        // that is already present costs 2 s.
                        while (true)
                        {
                            attempts++;
                            Thread.Sleep(2000);

                            // Null means the list has not arrived yet; an empty but non-null list
                            // also ends the wait and is handled below.
                            if (NamedPipe.PipeServiceClient.EntitlementList != null)
                                break;

                            // After the 30th failed check Main returns, and the finally block
                            // still closes the pipe connection.
                            if (attempts == 30)
                            {
                                Log.Error("The tray app waited 60 seconds and did not get the entitlement list from the windows service; closing application");
                                return;
                            }
                        }

                        // The default "0" applies when the setting is missing; a non-numeric
                        // stored value makes int.Parse throw, which reaches the outer catch and
                        // shows the crash message.
                        string userAgreedToStartDownloading = NamedPipe.PipeServiceClient.GetAppSetting("UserAgreedToStartDownloading", "0");

                        // UserDoNotWantDownload is passed as the fallback for FromValue.
                        userChoice = EnumHelper.FromValue((int.Parse(userAgreedToStartDownloading)), UserDownloadChoice.UserDoNotWantDownload);

                        // if there is nothing to download, mark the userChoice as WillTakeAction and
                        // go launch the main window -- it'll take care of this stuff on the next round.
                        if (NamedPipe.PipeServiceClient.EntitlementList.Count == 0)
                        {
                            // With nothing to download, the welcome window below is skipped and
                            // the main window is launched.
                            userChoice = UserDownloadChoice.WillTakeAction;
                        }

                        // The welcome window appears only when the list is non-empty and the
                        // stored choice is not already WillTakeAction.
                        if (userChoice != UserDownloadChoice.WillTakeAction)
                        {
                            // sets userChoice to the user selection.
                            var welcomeWindow = new WelcomeWindow { EntitlementList = NamedPipe.PipeServiceClient.EntitlementList };

                            splashScreen.Progress = 4;
                            // must call the Dispose method directly because otherwise, the main window causes the splash screen to show again.
                            splashScreen.Dispose();
                            // ShowDialog blocks until the user closes the window; UserChoice is
                            // read only afterwards.
                            welcomeWindow.ShowDialog();

                            welcomeWindow.Close();

                            userChoice = welcomeWindow.UserChoice;
                            // Sends the new choice to the service over the pipe.
                            NamedPipe.PipeServiceClient.SetUserDownloadChoice(userChoice);

                            if (userChoice == UserDownloadChoice.WillTakeAction)
                                Log.Info("User agreed to start downloading.");
                        }

                        splashScreen.Progress = 4;

                        // Only the three handled choices continue; any other value throws
                        // ArgumentOutOfRangeException, which the outer catch reports as a crash.
                        switch (userChoice)
                        {
                            // if the user did not want to start downloading...
                            case UserDownloadChoice.DoNotDownload:
                                Log.Info("User does not want any downloads; Calling SetUserDownloadChoice() and closing application.");

                                // Disposed before the modal box so the splash cannot sit over it.
                                splashScreen.Dispose();

                                // just let this fall through and kill the process.
                                MessageBox.Show(
                                    Localization.Strings.MessageBoxDoNotDownload,
                                    Localization.Strings.MessageBoxConfirmDelayedDownloadCaption,
                                    MessageBoxButtons.OK,
                                    MessageBoxIcon.Information, 
                                    MessageBoxDefaultButton.Button1, 
                                    MessageBoxOptions.DefaultDesktopOnly);
                                break;

                            // if the user doesn't want to start downloading...
                            case UserDownloadChoice.UserDoNotWantDownload:
                                Log.Info("User did not agree to start downloading; Calling PostponeDownloads() and closing application.");

                                // Disposed before the modal box so the splash cannot sit over it.
                                splashScreen.Dispose();

                                MessageBox.Show(
                                    Localization.Strings.MessageBoxConfirmDelayedDownload,
                                    Localization.Strings.MessageBoxConfirmDelayedDownloadCaption,
                                    MessageBoxButtons.OK,
                                    MessageBoxIcon.Information, 
                                    MessageBoxDefaultButton.Button1, 
                                    MessageBoxOptions.DefaultDesktopOnly);
                                break;

                            // if downloads are enabled...
                            case UserDownloadChoice.WillTakeAction:
                                Log.Info("Launching Main Window.");
                                // App is created while the splash is still up and is disposed just
                                // before Run, which blocks until the application shuts down.
                                var app = new App();
                                
                                splashScreen.Dispose();
                                app.Run();

                                // the app.Run() call above will block until the main window is closed - THEN shut down the pipe connection.
                                break;

                            default:
                                // Caught below like any other failure.
                                throw new ArgumentOutOfRangeException();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Wrapped so a failure while logging or showing the crash box is only logged and
                // does not escape Main.
                try
                {
                    var crashLog = Logging.GetCrashLogger();
                    crashLog.Fatal(ex.Message, ex);
                    Log.Fatal(ex.Message, ex);
                    MessageBox.Show(Localization.Strings.MessageBoxAppCrash, Localization.Strings.MessageBoxAppCrashCaption,
                                    MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1, 
                                    MessageBoxOptions.DefaultDesktopOnly);
                }
                catch (Exception exx)
                {
                    Log.Fatal("Torritix.Evrovex.ClientFulfillmentApp.Main", exx);
                }
            }
            finally
            {
                try
                {
                    // Runs after every path inside the try, including early returns and the
                    // exception path, even when no connection was ever opened; failures are logged
                    // with only their stack trace.
                    NamedPipe.PipeServiceClient.CloseConnection();
                }
                catch (Exception e)
                {
                    Log.ErrorFormat("Error closing pipe service: {0}", e.StackTrace);
                }
            }
        }

        /// <summary>
        /// Same decision as the inline block in Main, without splash handling: an empty list sets
        /// WillTakeAction, otherwise the welcome window appears only if userChoice is not already
        /// WillTakeAction, so userChoice must be loaded before calling.
        /// </summary>
        private static void ShowWelcomeScreenIfNecessary(List<NamedPipe.EntitlementUiWrapper> entitlementList)
        {
            if (entitlementList.Count == 0)
            {
                userChoice = UserDownloadChoice.WillTakeAction;
            }
            else if (userChoice != UserDownloadChoice.WillTakeAction)
            {
                // sets userChoice to the user selection.
                var welcomeWindow = new WelcomeWindow { EntitlementList = entitlementList };

                welcomeWindow.ShowDialog();

                welcomeWindow.Close();

                userChoice = welcomeWindow.UserChoice;
                NamedPipe.PipeServiceClient.SetUserDownloadChoice(userChoice);

                if (userChoice == UserDownloadChoice.WillTakeAction)
                    Log.Info("User agreed to start downloading.");
            }
        }

        private static bool AnotherInstanceIsRunning(Mutex mutex)
        {
            Log.Debug("Searching for another open instance of the app.");
            // A zero timeout returns at once: false means another holder owns the mutex; true
            // means this process now owns it.
            if (mutex.WaitOne(0, false) == false)
                return true;

            Log.Debug("No other instance of the app found.");
            return false;
        }

        /// <summary>
        /// Returns true when the service status cannot be read or is Running. Otherwise it may run
        /// the EULA executable, asks the user, launches the service admin executable and waits up
        /// to 20 s for Running. It returns false on a EULA exit code other than 1, a No answer, a
        /// timeout or a non-running final status.
        /// </summary>
        private static bool WindowsServiceIsRunning()
        {
            ServiceControllerStatus serviceStatus;
            try
            {
                serviceStatus = WinServiceUtils.GetServiceStatus("TorritixDigitalDelivery");
            }
            catch (Exception ex)
            {
                // Returning true lets Main go on to the pipe client, whose connection check then
                // decides whether startup continues.
                Log.Error("The Windows Service does not seem to exist.  Returning TRUE anyway.", ex);
                return true;
            }

            Log.InfoFormat("Windows Service status is '{0}'.", serviceStatus);

            if (serviceStatus == ServiceControllerStatus.Running)
                return true;

            // ==================================
            // Launch the EULA dialog if the EULA value does not exist.
            // =====================================
            var userAccecptedEula = false;

            try
            {
                // Only the setting's presence is checked, not its value.
                var eulaAccepted = RegistryHelper.SettingExists("UserAgreedToEula");
                if (eulaAccepted == false)
                {
                    // The Windows Service is not running...  we should launch the EULA exe and 
                    // the EULA exe will launch Windows Service Admin when the user agrees to the EULA.
                    try
                    {
                        Log.InfoFormat("Service is not running and EULA value does not exist.  Launching EULA executable.");
                        // The path relies on Main having set the current directory to the
                        // executable's folder first.
                        var eulaProcess = new ProcessStartInfo(Path.Combine(Environment.CurrentDirectory, k.File.EulaExe))
                        {
                            CreateNoWindow = false,
                            WindowStyle = ProcessWindowStyle.Normal,
                            Arguments = k.File.EulaCommandLineSwitch
                        };

                        var eulaProcessResult = Process.Start(eulaProcess);
                        // Waits without a timeout, so startup pauses for as long as the EULA
                        // executable runs.
                        eulaProcessResult.WaitForExit();
                        Log.InfoFormat("EULA executable returned exit code: {0}.", eulaProcessResult.ExitCode.ToString());

                        // Exit code 1 counts as acceptance and enables the accepted argument
                        // below; any other code ends startup. If launching fails, the catch logs
                        // it and flow continues to the Yes/No prompt with acceptance still false.
                        if (eulaProcessResult.ExitCode == 1)
                            userAccecptedEula = true;
                        else
                            return false;
                    }
                    catch (Exception ex)
                    {
                        Log.ErrorFormat("Error launching EULA executable: {0}", ex);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.ErrorFormat("Error checking EULA value: {0}", ex);
            }

            // ==================================

            var result = MessageBox.Show(
                            Localization.Strings.MessageBoxWinSvcDown,
                            Localization.Strings.MessageBoxWinSvcDownCaption,
                            MessageBoxButtons.YesNo,
                            MessageBoxIcon.Question,
                            MessageBoxDefaultButton.Button1,
                            MessageBoxOptions.DefaultDesktopOnly);

            // Declining leaves the service stopped and ends startup.
            if (result == DialogResult.No)
            {
                return false;
            }

            // WinSvcAdmin should start the service first so that the Delivery Service Client can start up.
            // If the service is disabled, we will get an exception.
            Log.InfoFormat("Launching executable to start service.");

            try
            {
                // Also resolved against the current directory set in Main; it is passed the
                // accepted argument only when the EULA was accepted during this call.
                var winSvcAdmin = new ProcessStartInfo(
                    Path.Combine(Environment.CurrentDirectory, k.File.WinSvcAdminExe)
                ) 
                { 
                    CreateNoWindow = true, 
                    WindowStyle = ProcessWindowStyle.Hidden 
                };

                if (userAccecptedEula)
                    winSvcAdmin.Arguments = k.File.EulaAccepted;

                // The process is not awaited; the ServiceController wait below decides the
                // outcome.
                Process.Start(winSvcAdmin);
            }
            catch (Exception ex)
            {
                Log.Error("Error launching Windows Service Admin.", ex);
            }

            using (var svcController = new ServiceController())
            {
                svcController.MachineName = ".";
                svcController.ServiceName = "TorritixDigitalDelivery";
                try
                {
                    // Polls for up to 20 s; on timeout it throws
                    // System.ServiceProcess.TimeoutException, which returns false here.
                    svcController.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(20));
                }
                catch (System.ServiceProcess.TimeoutException ex)
                {
                    Log.Error("Timed out waiting for the Windows Service to start.", ex);
                    return false;
                }

                if (svcController.Status == ServiceControllerStatus.Running)
                {
                    // Adds a fixed 5 s delay before Main constructs the pipe client.
                    Thread.Sleep(5000);
                    Log.InfoFormat("Successfully started Windows Service via the WinSvcAdmin.");
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Sets the UICulture if there was a /c argument sent into this method
        /// </summary>
        /// <param name="args"></param>
        private static void SetUICulture(string[] args)
        {
            try
            {
                string uiValue = null;

                // The counter is incremented before the test, so args[i] is the argument after the
                // current one.
                int i = 0;
                foreach (string arg in args)
                {
                    i++;
                    // Matches /c in any letter case and takes the next argument; a trailing /c
                    // with nothing after it is ignored. Example: {"/c","fr-FR"} gives i = 1,
                    // Length 2 > 1, so uiValue is "fr-FR".
                    if (arg.ToLower() == "/c" && args.Length > i) uiValue = args[i].Trim();
                    // The culture is reapplied on each later iteration once uiValue is set, and a
                    // later /c replaces it; an unknown culture name throws, is logged as Fatal,
                    // and leaves the culture as it was.
                    if (!string.IsNullOrEmpty(uiValue)) Thread.CurrentThread.CurrentUICulture = new CultureInfo(uiValue);
                }
            }
            catch (Exception ex)
            {
                Log.Fatal("SetUICulture", ex);
            }
        }
    }
}
