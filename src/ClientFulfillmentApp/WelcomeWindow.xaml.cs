/*
 * Modal dialog that lists the entitlements handed in by Program and records the user's download
 * decision in UserChoice. The constructor first runs a blocking speed test. Its measured rate, or
 * a default when the test fails, feeds the per-row time estimates built once the window loads. The
 * start button sends each entitlement ID with its checked state to the service through
 * PipeServiceClient before closing; the postpone and decline buttons only log a daws event and set
 * the choice. A window-procedure hook also closes the window and the pipe connection when Windows
 * ends the session.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;

using Torritix.Core;
using Torritix.Core.Localization;
using Torritix.NamedPipe;
using Notifications;

namespace Torritix.ClientFulfillmentApp
{
    public partial class WelcomeWindow : Window
    {
        #region Constructors

        /// <summary>
        /// UserChoice starts as UserUndecided, so any close path that does not set it reports that
        /// value. The speed test runs synchronously before InitializeComponent, so creating the
        /// window waits until the test file has finished downloading or the test has failed.
        /// </summary>
        public WelcomeWindow()
        {
            UserChoice = UserDownloadChoice.UserUndecided;

            TestDownloadSpeed();

            InitializeComponent();

            if (Thread.CurrentThread.CurrentUICulture.TextInfo.IsRightToLeft)
            {
                // Right-to-left cultures mirror the whole window layout.
                FlowDirection = FlowDirection.RightToLeft;
            }

            // WPF allows ItemsSource to be set only while Items is empty. The list itself is
            // filled in OnWindowLoaded, because the caller assigns EntitlementList after
            // construction.
            EntitlementListView.Items.Clear();
        }

        #endregion

        #region Event Handlers

        /// <summary>
        /// By the time this runs, the caller has set EntitlementList. Each wrapper becomes an
        /// Entitlement row with Download preset to true, IsPreloaded true for any state other than
        /// Ready, and a time text from DownloadTimeEstimate.
        /// </summary>
        private void OnWindowLoaded(object sender, RoutedEventArgs e)
        {
            LocalizeStrings();
            List<Entitlement> entlist = new List<Entitlement>();

            foreach (EntitlementUiWrapper ent in this.EntitlementList)
            {
                string downloadTime = DownloadTimeEstimate(ent);
                entlist.Add(new Entitlement(ent.Description, true, ent.ID, ent.TotalPackageBytes, ent.State != EntitlementUiState.Ready, downloadTime));
            }

            EntitlementListView.ItemsSource = entlist;

            // Show Win8 Toast
            try
            {
                // The toast appears only when IsMetroUIVisible or IsMetroAppVisible reports true,
                // and the shortcut name passed depends on CyberelUtils.IsCyberel. Any failure is
                // logged and the window still opens.
                ToastNotifications _tn = new ToastNotifications();
                if (_tn.IsMetroUIVisible() || _tn.IsMetroAppVisible())
                {
                    sLog.Info("Displaying notification toast.");
                    string[] toastMessage = { Torritix.Core.Localization.Strings.ApplicationName, Torritix.Core.Localization.Strings.BannerTextEULA };
                    if (CyberelUtils.IsCyberel)
                    {
                        _tn.SendToast(toastMessage, "Cyberel Digital Delivery.lnk");
                    }
                    else
                    {
                        _tn.SendToast(toastMessage, "Torritix Digital Delivery.lnk");
                    }
                }
            }
            catch (Exception ex)
            {
                sLog.ErrorFormat("Got exception trying to show Win8 notification toast: {0}", ex.Message);
            }

        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);

            // WndProc is hooked into the window's Win32 message handling here, because the
            // HwndSource does not exist before OnSourceInitialized.
            HwndSource source = PresentationSource.FromVisual(this) as HwndSource;
            source.AddHook(WndProc);
        }

        #endregion

        #region control methods

        /// <summary>
        /// Uses the singular intro when exactly one entitlement is listed. Otherwise the count is
        /// formatted into the plural intro and into a second paragraph chosen by whether
        /// Win32Helper.OS reports "WIN7". With zero entitlements, the plural texts are used with a
        /// count of 0.
        /// </summary>
        private void LocalizeStrings()
        {
            if (EntitlementList.Count == 1)
            {
                WelcomeWindowIntro.Text = Torritix.Core.Localization.Strings.TextWelcomeWindowIntroSingle + Environment.NewLine + Environment.NewLine;
            }
            else
            {
                WelcomeWindowIntro.Text = String.Format(Torritix.Core.Localization.Strings.TextWelcomeWindowIntroMultiple, this.EntitlementList.Count) + Environment.NewLine + Environment.NewLine;
                if (Win32Helper.OS != "WIN7")   // Windows 8 / 8.1 / 10
                {
                    WelcomeWindowIntro2.Text = String.Format(Torritix.Core.Localization.Strings.TextWelcomeWindowIntro2MultipleWin8, this.EntitlementList.Count) + Environment.NewLine + Environment.NewLine;
                }
                else                            // Windows 7
                {
                    WelcomeWindowIntro2.Text = String.Format(Torritix.Core.Localization.Strings.TextWelcomeWindowIntro2Multiple, this.EntitlementList.Count) + Environment.NewLine + Environment.NewLine;
                }
            }
        }

        /// <summary>
        /// Reads a test file to its end, times the read loop and stores the rate in
        /// downloadSpeedInBps as bits per second. For example, 2,097,152 bytes read in 4 s gives
        /// 16,777,216 bits / 4 = 4,194,304 bps, logged as 4.00 Mbps after dividing by 1024 twice.
        /// Any exception leaves the default rate in place.
        /// </summary>
        private void TestDownloadSpeed()
        {
            sLog.Info("Testing internet connection speed...");
            Stream inputStream = null;

            try
            {
                string url = "https://downloads-staging.example/noauth/client/cirrus_speed_test.bin";
                var request = (HttpWebRequest)WebRequest.Create(url);
                var response = (HttpWebResponse)request.GetResponse();

                if (request.ContentLength > 0)
                    response.ContentLength = request.ContentLength;

                const int bufferSize = 65536;
                byte[] buffer = new byte[bufferSize];
                int bytesRead = 0;
                int totalBytesRead = 0;
                // The stopwatch starts after GetResponse has returned, so setting up the
                // connection is not part of the measured time.
                Stopwatch _stopWatch = Stopwatch.StartNew();

                inputStream = response.GetResponseStream();

                // Reading continues until Read returns 0, which marks the end of the stream.
                do
                {
                    bytesRead = inputStream.Read(buffer, 0, bufferSize);
                    totalBytesRead += bytesRead;
                } while (bytesRead > 0);

                _stopWatch.Stop();
                float totalSeconds = (_stopWatch.ElapsedMilliseconds / 1000f);
                downloadSpeedInBps = (totalBytesRead * 8) / totalSeconds;
                // InvariantCulture keeps a period as the decimal separator in both the log and the
                // reported event.
                string formattedDownloadSpeedInMbps = (downloadSpeedInBps / 1024f / 1024f).ToString("F", CultureInfo.InvariantCulture);
                sLog.InfoFormat("Downloaded {0}KB file in {1} seconds", totalBytesRead / 1024, totalSeconds);
                sLog.InfoFormat("Download speed calculated at {0} mbps.", formattedDownloadSpeedInMbps);

                // daws event: CirrusSpeedTest -- Report results of the single download test (#15)
                Torritix.Core.MiscUtils.LogEventToDaws(new Core.DawsClient.Event()
                {
                    EventType = Core.DawsClient.EventType.Info,
                    Url = "http://downloads.example/noauth/client/cirrus_speed_test.bin",
                    FileSize = totalBytesRead,
                    AdditionalData1 = totalSeconds.ToString(CultureInfo.InvariantCulture),
                    AdditionalData2 = formattedDownloadSpeedInMbps
                });

                // The response is closed only on success; after an exception, the finally block
                // closes just the stream.
                if (response != null)
                    response.Close();

                if (request != null)
                    request.Abort();

            }
            catch
            {
                // A failed speed test is not fatal; the default speed is used instead.
            }
            finally
            {
                if (inputStream != null)
                {
                    inputStream.Close();
                }
            }
        }

        /// <summary>
        /// Every row is sent with its Download flag, so unchecked entitlements are reported as
        /// false rather than left out. The space-separated IDs of checked rows go into the logged
        /// event. For example, rows 3 (checked) and 7 (unchecked) send {3,true},{7,false} and log
        /// "3 ".
        /// </summary>
        private void StartDownloadingButtonClick(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            UserChoice = UserDownloadChoice.UserAgreed;

            string entitlementIDs = string.Empty;
            List<KeyValuePair<int, bool>> entitlementsToEnable = new List<KeyValuePair<int, bool>>();
            foreach (Entitlement item in EntitlementListView.Items)
            {
                entitlementsToEnable.Add(new KeyValuePair<int, bool>(item.ID, item.Download));
                if (item.Download)
                    entitlementIDs += item.ID + " ";
            }

            // daws event: Welcome Window -- Download Now Click (#18)
            MiscUtils.LogEventToDawsAndWait(new Core.DawsClient.Event()
            {
                EventType = Core.DawsClient.EventType.Custom,
                ItemName = "Welcome Window: Download Now",
                AdditionalData1 = entitlementIDs
            });

            // UseAsynchronousEnableEntitlementCall is false unless the caller sets it; Program
            // does not set it, so the synchronous call is used there.
            if (UseAsynchronousEnableEntitlementCall)
            {
                sLog.Info("Enabling entitlements asynchronously.");
                PipeServiceClient.EnableEntitlementsAsync(entitlementsToEnable);
            }
            else
            {
                sLog.Info("Enabling entitlements.");
                PipeServiceClient.EnableEntitlements(entitlementsToEnable); 
            }

            //  Sleep so that the app doesn't close before it has a chance to send
            //  the pipe call.
            sLog.Info("Sleeping for 150ms before closing...");
            System.Threading.Thread.Sleep(150);

            sLog.Info("Closing welcome window.");
            Close();
        }

        /// <summary>
        /// Leaves UserChoice as UserUndecided, which makes Program show the postponed-download
        /// message.
        /// </summary>
        private void PostponeDownloadingButtonClick(object sender, RoutedEventArgs e)
        {
            // daws event: Welcome Window -- Download Later Click (#18)
            MiscUtils.LogEventToDawsAndWait(new Core.DawsClient.Event()
            {
                EventType = Core.DawsClient.EventType.Custom,
                ItemName = "Welcome Window: Download Later"
            });

            DialogResult = false;
            UserChoice = UserDownloadChoice.UserUndecided;
            Close();
        }

        /// <summary>
        /// Program answers UserDoesNotWantDownload by showing the do-not-download message and
        /// exiting.
        /// </summary>
        private void DoNotDownloadButtonClick(object sender, RoutedEventArgs e)
        {
            // daws event: Welcome Window -- Do Not Download Click (#18)
            MiscUtils.LogEventToDawsAndWait(new Core.DawsClient.Event()
            {
                EventType = Core.DawsClient.EventType.Custom,
                ItemName = "Welcome Window: Do Not Download"
            });

            DialogResult = false;
            UserChoice = UserDownloadChoice.UserDoesNotWantDownload;
            Close();
        }

        /// <summary>
        /// Rows not in the Ready state show the downloaded text. Otherwise, size in bits divided by
        /// the speed gives seconds, which are rounded to whole minutes. For example, 300 MiB is
        /// 2,516,582,400 bits, which at the 1,048,576 bps default takes 2,400 s, or 40 minutes.
        /// Estimates above 600 minutes show as unknown, and those below 5 show as under five
        /// minutes.
        /// </summary>
        private string DownloadTimeEstimate(EntitlementUiWrapper ent)
        {
            if (ent.State != EntitlementUiState.Ready)
            {
                return Strings.Downloaded;
            }
            else
            {
                const int howManyMinutesToDisplayAsIndefinite = 600;
                const int fiveMinutes = 5;
                ulong entSizeInBits = ent.TotalPackageBytes * 8;
                float estimatedDownloadTimeInSeconds = entSizeInBits / downloadSpeedInBps;
                // Convert.ToInt32 rounds to the nearest minute.
                int estimatedDownloadTimeInMinutes = Convert.ToInt32(TimeSpan.FromSeconds(estimatedDownloadTimeInSeconds).TotalMinutes);

                // Do not display the time estimate if the estimate is more than 10 hours.
                if (estimatedDownloadTimeInMinutes > howManyMinutesToDisplayAsIndefinite)
                {
                    return Strings.Unknown;
                }
                else
                {
                    /*
                     * Don't display an estimate that is less than 5 minutes.  The speed test
                     * file is too small to estimate such short downloads reliably, so these
                     * are shown as taking less than five minutes.
                     */
                    if (estimatedDownloadTimeInMinutes < fiveMinutes)
                    {
                        // The value 5 is formatted into the same minutes text, with a "<" prefix.
                        return String.Format("<" + Strings.DownloadMinutes, fiveMinutes);
                    }
                    else
                    {
                        return String.Format(Strings.DownloadMinutes, estimatedDownloadTimeInMinutes);
                    }
                }
            }
        }

        /// <summary>
        /// Any checked row means at least one entitlement is selected, so the start button is
        /// enabled.
        /// </summary>
        private void CheckBox_Checked(object sender, RoutedEventArgs e)
        {
            this.StartDownloadingButton.IsEnabled = true;
            this.StartDownloadingButton.Focus();
        }

        /// <summary>
        /// Scans all rows, because other rows may still be checked. The start button stays enabled
        /// while any row has Download set; otherwise it is disabled and focus moves to the decline
        /// button. The scan depends on the row's Download flag already reflecting the uncheck.
        /// </summary>
        private void CheckBox_Unchecked(object sender, RoutedEventArgs e)
        {
            bool checkedExists = false;

            // Disable download button when no any check exists
            foreach (Entitlement entitlement in EntitlementListView.Items)
            {
                if (entitlement.Download)
                {
                    checkedExists = true;
                    this.StartDownloadingButton.IsEnabled = true;
                    this.StartDownloadingButton.Focus();
                    break;
                }
            }

            if (!checkedExists)
            {
                this.StartDownloadingButton.IsEnabled = false;
                this.DoNotDownloadButton.Focus();
            }
        }

        private void EntitlementInfoButton_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {            
        }

        /// <summary>
        /// Shows a hand cursor while the pointer is over an info button; MouseLeave restores the
        /// arrow.
        /// </summary>
        private void EntitlementInfoButton_MouseEnter(object sender, MouseEventArgs e)
        {
            Button btn = (Button)sender;
            btn.Cursor = System.Windows.Input.Cursors.Hand;
        }

        private void EntitlementInfoButton_MouseLeave(object sender, MouseEventArgs e)
        {
            Button btn = (Button)sender;
            btn.Cursor = System.Windows.Input.Cursors.Arrow;
        }

        /// <summary>
        /// The button's CommandParameter carries the row's Entitlement, and its ID is matched back
        /// to the full wrapper in EntitlementList for the manual download window. If no ID matches,
        /// a new empty wrapper is passed instead.
        /// </summary>
        private void infoButton_Click(object sender, RoutedEventArgs e)
        {
            Button btn = (Button)sender;
            var entitlement = (Entitlement)btn.CommandParameter;

            EntitlementUiWrapper pkg = new EntitlementUiWrapper();
            foreach (EntitlementUiWrapper pkg1 in EntitlementList)
            {
                if (pkg1.ID == entitlement.ID)
                {
                    pkg = pkg1;
                    break;
                }
            }
                       
        	// The manual download window is owned by this window and centered over it; ShowDialog
        	// blocks until it closes.
        	ManualDownloadWindow manualDownloadWindow = new ManualDownloadWindow();
        	manualDownloadWindow.Owner = this;
        	manualDownloadWindow.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        	manualDownloadWindow.Ent = pkg;
        	manualDownloadWindow.ShowDialog();
        }
        #endregion

        #region Window Closing

        /// <summary>
        /// Closing this way sets neither DialogResult nor UserChoice, so Program sees
        /// UserUndecided.
        /// </summary>
        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// Lets the user drag the borderless area of the window by this label while the left button
        /// is held.
        /// </summary>
        private void Label_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            this.DragMove();
        }

        const int WM_QUERYENDSESSION = 0x0011;
        const int WM_ENDSESSION = 0x0016;

        /// <summary>
        /// Handles both end-session messages the same way: it closes the pipe connection, then
        /// closes the window with UserUndecided. handled is never set and IntPtr.Zero is returned,
        /// so the messages still go on to normal processing.
        /// </summary>
        private IntPtr WndProc(IntPtr hwnd, int msg,
            IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            switch (msg)
            {
                case WM_QUERYENDSESSION:
                case WM_ENDSESSION:
                    sLog.InfoFormat("WndProc received ENDSESSION msg: {0}", msg.ToString());
                    sLog.Info("Closing connection to service");
                    PipeServiceClient.CloseConnection();
                    DialogResult = false;
                    UserChoice = UserDownloadChoice.UserUndecided;
                    Close();
                    break;
            }
            return IntPtr.Zero;
        }

        #endregion

        #region Properties

        private static readonly log4net.ILog sLog = Logging.GetClientLogger();

        /// <summary>
        /// Program reads this after ShowDialog returns.
        /// </summary>
        public UserDownloadChoice UserChoice { get; set; }
        
		public bool UseAsynchronousEnableEntitlementCall = false;
        /// <summary>
        /// Program assigns this through an object initializer before the window is shown;
        /// OnWindowLoaded, LocalizeStrings and infoButton_Click read it.
        /// </summary>
        public List<EntitlementUiWrapper> EntitlementList = new List<EntitlementUiWrapper>();
        
        /// <summary>
        /// This is the divisor in DownloadTimeEstimate, and TestDownloadSpeed overwrites it when
        /// its test completes.
        /// </summary>
        private float downloadSpeedInBps = (1 * 1024) * 1024;     //< 1 mbps.  a default in case speed test fails.

        #endregion

    }
}
