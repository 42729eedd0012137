using System;
using System.Diagnostics;
using System.Net;
using System.Windows.Interop;
using System.Net.Cache;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using System.Threading;
using System.IO;
using Torritix.Core;
using Torritix.Core.Localization;
using Torritix.NamedPipe;
using log4net;
using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows.Input;

namespace Torritix.Evrovex.ClientFulfillmentApp {
    using System;
    using System.Diagnostics;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;
    using System.Windows.Documents;
    using System.Windows.Ink;
    using System.Windows.Input;
    using System.Windows.Media.Animation;
    using Torritix.NamedPipe;
    using System.Collections.Generic;
    
    
    /// <summary>
    /// WelcomeWindow.xaml 的交互逻辑
    /// </summary>
    public partial class WelcomeWindow : Window {
        
        /// <summary>
        /// Both session-end messages close the dialog the same way the Postpone button does.
        /// </summary>
        private const int WM_QUERYENDSESSION = 0x0011;
        private const int WM_ENDSESSION = 0x0016;
        
        private static readonly ILog sLog = Logging.GetClientLogger();

        private UserDownloadChoice userChoice;
        /// <summary>
        /// Indicates whether the client chose to start downloading
        /// </summary>
        public UserDownloadChoice UserChoice
        {
            get { return this.userChoice; }
            set { this.userChoice = value; }
        }

        /// <summary>
        /// This is the handle of the welcome window.
        /// </summary>
        public IntPtr Handle {
            get {
                // A new helper is created on each call. The handle is IntPtr.Zero until the
                // window's source exists.
                return new System.Windows.Interop.WindowInteropHelper(this).Handle;
            }
        }

        /// <summary>
        /// If set then EnableEntitlementsAsync or EnableEntitlements will be used in the UserDownloadChoice.
        /// </summary>
        public bool UseAsynchronousEnableEntitlementCall = false;

        /// <summary>
        /// List of all entitlements to show in the UI listview
        /// </summary>
        public List<EntitlementUiWrapper> EntitlementList = new List<EntitlementUiWrapper>();

        /// <summary>
        /// Used to show high level download times
        /// </summary>
        private float downloadSpeedInBps = (1024 * 1024); // assume 1mbps until it's calculated. That is what is used if the file can't be downloaded (proxy, DNS resolution or other).


        /// <summary>
        /// Welcome window constructor.
        /// </summary>
        public WelcomeWindow() {
            // This is the default, so a close that bypasses the buttons, such as the title bar or
            // a session end, reports a postponement.
            this.UserChoice = UserDownloadChoice.UserUndecided;
            // This runs synchronously before the window is built and blocks until the test file is
            // read or the request fails. OnWindowLoaded needs the resulting speed for its
            // estimates.
            TestDownloadSpeed();
            InitializeComponent();

            if (Thread.CurrentThread.CurrentUICulture.TextInfo.IsRightToLeft)
                this.FlowDirection = FlowDirection.RightToLeft;

            // WPF throws if ItemsSource is set while Items holds entries, so the list is emptied
            // before OnWindowLoaded assigns it.
            EntitlementListView.Items.Clear();            
        }
        
        private void OnWindowLoaded(object sender, RoutedEventArgs e) {
            LocalizeStrings();
            
            // Every row starts checked. Anything not in the Ready state is flagged as
            // preloaded and shows the Downloaded text instead of a time.
            List<Entitlement> entitlements = new List<Entitlement>();
            string downloadTime;
            foreach (EntitlementUiWrapper entitlement in EntitlementList) {
                downloadTime = DownloadTimeEstimate(entitlement);
                entitlements.Add(new Entitlement(entitlement.Description, true, entitlement.ID, entitlement.TotalPackageBytes, entitlement.State != EntitlementUiState.Ready, downloadTime));                              
            }
            
            // The checkboxes bind TwoWay into these Entitlement instances.
            // StartDownloadingButtonClick later reads them back from Items.
            this.EntitlementListView.ItemsSource = entitlements;
        }

        /// <summary>
        /// Sets up a windows message handler.
        /// </summary>
        /// <param name="e">EventArgs</param>
        protected override void OnSourceInitialized(EventArgs e) {
            base.OnSourceInitialized(e);
            System.Windows.Interop.HwndSource hwndSource = PresentationSource.FromVisual(this) as System.Windows.Interop.HwndSource;
            // The hook is added here because the HwndSource does not exist before
            // OnSourceInitialized.
            hwndSource.AddHook(new HwndSourceHook(WndProc));
        }

        /// <summary>
        /// Called when the window has a message; closes the window when the session ends.
        /// </summary>
        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled ) {
            switch ( msg )
            {
                case WM_QUERYENDSESSION:
                case WM_ENDSESSION:
                    sLog.InfoFormat( "WndProc received ENDSESSION msg: {0}", msg.ToString() );
                    sLog.Info("Closing connection to service");
                    PipeServiceClient.CloseConnection();
                    // DialogResult can be set only on a window shown with ShowDialog. False
                    // together with UserUndecided matches the Postpone button.
                    DialogResult = false;
                    UserChoice = UserDownloadChoice.UserUndecided;
                    Close();
                    break;
            }
            // This returns zero and never sets handled, so the message still gets its normal
            // processing.
            return IntPtr.Zero;
        }

        /// <summary>
        /// Localizes strings.
        /// </summary>
        private void LocalizeStrings() {
            // A single entitlement uses the singular text and leaves WelcomeWindowIntro2 empty.
            // Any other count, zero included, takes the plural branch.
            if (EntitlementList.Count == 1)
                this.WelcomeWindowIntro.Text = Strings.TextWelcomeWindowIntroSingle + Environment.NewLine + Environment.NewLine;
            else {
                this.WelcomeWindowIntro.Text = string.Format(Strings.TextWelcomeWindowIntroMultiple, this.EntitlementList.Count) + Environment.NewLine + Environment.NewLine;
                // Windows 8 gets its own second paragraph, chosen by an exact match on
                // Win32Helper.OS.
                if (Win32Helper.OS == "WIN8")
                    this.WelcomeWindowIntro2.Text = string.Format(Strings.TextWelcomeWindowIntro2MultipleWin8, this.EntitlementList.Count) + Environment.NewLine + Environment.NewLine;
                else
                    this.WelcomeWindowIntro2.Text = string.Format(Strings.TextWelcomeWindowIntro2Multiple, this.EntitlementList.Count) + Environment.NewLine + Environment.NewLine;
            }
        }

        private void TestDownloadSpeed() {
            sLog.Info("Testing internet connection speed...");
            Stream stream = null;

            int bufferSize = 64 * 1024;
            byte[] buffer = new byte[bufferSize];

            // Any failure, including one partway through the read, leaves the field at its
            // starting 1,048,576 bps, because the field is assigned only after the full read.
            try
            {
                HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create("http://speedtest.example/noauth/client/cirrus_speed_test.bin");
                HttpWebResponse response = (HttpWebResponse)webRequest.GetResponse();
                if (webRequest.ContentLength > 0)
                    response.ContentLength = webRequest.ContentLength;
                int bytesRead;
                int totalRead = 0;

                // Timing starts after GetResponse, so connection setup and headers are excluded
                // and only the body transfer is measured.
                Stopwatch s = Stopwatch.StartNew();
                stream = response.GetResponseStream();
                
                // read through the stream of data
                do
                {
                    // This reads until Read returns 0, which means the whole file. The buffer is
                    // overwritten on each pass because only the byte count is used.
                    bytesRead = stream.Read(buffer, 0, bufferSize);
                    totalRead += bytesRead;
                } while (bytesRead > 0);
                
                s.Stop();
                float elapsedSeconds = s.ElapsedMilliseconds / 1000.0f;
                // The result is in bits per second. For example, 2,097,152 bytes in 4 s gives
                // 2,097,152 × 8 / 4 = 4,194,304 bps, which is logged as 4.00 mbps after dividing
                // by 1024 twice.
                this.downloadSpeedInBps = ((totalRead * 8) / elapsedSeconds);
                sLog.InfoFormat("Downloaded {0}KB file in {1} seconds", totalRead / 1024, elapsedSeconds);
                sLog.InfoFormat("Download speed calculated at {0} mbps.", ((downloadSpeedInBps / 1024.0f) / 1024.0f).ToString("F"));
                if (response != null)
                    response.Close();
                if (webRequest != null)
                    webRequest.Abort();
            }
            catch
            {
                // any errors are just ignored and the initial assumed speed is in use.
            }
            finally
            {
                if (stream != null)
                {
                    stream.Close(); // always close the stream.
                }
            }
        }

        private void StartDownloadingButtonClick(object sender, RoutedEventArgs e) {
            // DialogResult is true only here. Postpone and Do not download both give false, so
            // callers tell those two apart by UserChoice.
            this.DialogResult = true;
            this.UserChoice = UserDownloadChoice.UserAgreed;
            // One pair is built per row, mapping ID to checkbox state. Unchecked and preloaded
            // rows are sent as well, with their current Download flag.
            List<KeyValuePair<int, bool>> entitlementsToEnable = new List<KeyValuePair<int, bool>>();
            foreach (Entitlement entitlement in this.EntitlementListView.Items) {
                entitlementsToEnable.Add(new KeyValuePair<int, bool>(entitlement.ID, entitlement.Download));
                
            }           

            if (UseAsynchronousEnableEntitlementCall) {
                sLog.Info("Enabling entitlements asynchronously.");
                PipeServiceClient.EnableEntitlementsAsync(entitlementsToEnable);
            } else {
                sLog.Info("Enabling entitlements.");
                PipeServiceClient.EnableEntitlements(entitlementsToEnable);
            }
            sLog.Info("Sleeping for 150ms before closing...");
            System.Threading.Thread.Sleep(150);
            sLog.Info("Closing welcome window.");
            this.Close();
        }

        private void PostponeDownloadingButtonClick(object sender, RoutedEventArgs e) {
            this.DialogResult = false;
            this.UserChoice = UserDownloadChoice.UserUndecided;
            this.Close();
        }

        private void DoNotDownloadButtonClick(object sender, RoutedEventArgs e) {
            this.DialogResult = false;
            this.UserChoice = UserDownloadChoice.UserDoesNotWantDownload;
            this.Close();
        }
        
        
        private string DownloadTimeEstimate(EntitlementUiWrapper ent) {
            // Rows not in the Ready state get the Downloaded text instead of a time.
            if (ent.State != EntitlementUiState.Ready)
                return Strings.Downloaded;
            ulong sizeInBits = ent.TotalPackageBytes * 8;
            // The quotient is in seconds. TimeSpan converts it to minutes, and Convert.ToInt32
            // rounds to the nearest whole minute. For example, 524,288,000 bytes at 1,048,576 bps
            // is 4,000 s, or 66.67 min, shown as 67.
            float seconds = sizeInBits / this.downloadSpeedInBps;
            int dlTime = Convert.ToInt32(TimeSpan.FromSeconds(seconds).TotalMinutes);
            // Anything above 600 minutes shows Unknown, and anything below 5 shows "<" followed by
            // the 5-minute text.
            if (dlTime > 600)
                return Strings.Unknown;
            if (dlTime < 5)
                return "<" + string.Format(Strings.DownloadMinutes, 5);
            return string.Format(Strings.DownloadMinutes, dlTime);                
        }

        /// <summary>
        /// This handles checked events.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void CheckBox_Checked(object sender, RoutedEventArgs e) {
            // Any single check is enough to enable Start, so only unchecking needs to scan all
            // rows.
            this.StartDownloadingButton.IsEnabled = true;
            this.StartDownloadingButton.Focus();
        }
        
        /// <summary>
        /// This handles unchecked events.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void CheckBox_Unchecked(object sender, RoutedEventArgs e) {
            bool downloadChecked = false;
            // Start stays enabled while any row is still checked. When none is, Start is disabled
            // and focus moves to Do not download.
            foreach (Entitlement e1 in this.EntitlementListView.Items) {
                if (e1.Download) {
                    downloadChecked = true;
                    this.StartDownloadingButton.IsEnabled = true;
                    this.StartDownloadingButton.Focus();
                    break;
                }
            }
            if (!downloadChecked) {
                this.StartDownloadingButton.IsEnabled = false;
                this.DoNotDownloadButton.Focus();
            }
        }


        /// <summary>
        /// This handles the preview mouse down event.
        /// </summary>
        /// <param name="sender">sender object</param>
        /// <param name="e">mouse down event</param>
        private void EntitlementInfoButton_PreviewMouseDown(object sender, MouseButtonEventArgs e) {
        
        }

        /// <summary>
        /// This handles the mouse enter event.
        /// </summary>
        /// <param name="sender">sender object</param>
        /// <param name="e">mouse enter event</param>
        private void EntitlementInfoButton_MouseEnter(object sender, MouseEventArgs e) {
            Button cb = (Button)sender;
            cb.Cursor = Cursors.Hand;            
        }

        /// <summary>
        /// This handles the mouse leave event.
        /// </summary>
        /// <param name="sender">sender object</param>
        /// <param name="e">mouse leave event</param>
        private void EntitlementInfoButton_MouseLeave(object sender, MouseEventArgs e) {
            Button cb = (Button)sender;
            cb.Cursor = Cursors.Arrow;
        }

        /// <summary>
        /// This gets the entitlement info.
        /// </summary>
        /// <param name="sender">sender object</param>
        /// <param name="e">routed event</param>
        private void infoButton_Click(object sender, RoutedEventArgs e) {
            Button b = (Button)sender;
            // CommandParameter is bound to the row's Entitlement, and its ID selects the matching
            // wrapper from EntitlementList.
            Entitlement ent = (Entitlement)b.CommandParameter;
            // If no wrapper has that ID, the dialog receives this empty wrapper.
            EntitlementUiWrapper temp = new EntitlementUiWrapper();
            foreach (EntitlementUiWrapper e1 in this.EntitlementList) {
                if (e1.ID == ent.ID) {
                    temp = e1;
                    break;
                }
            }

            ManualDownloadWindow mandl = new ManualDownloadWindow();
            // The dialog is owned and modal, so it stays centered on and above this window until
            // it is dismissed.
            mandl.Owner = this;
            mandl.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            mandl.Ent = temp;
            mandl.ShowDialog();
        }
    }
    
    /// <summary>
    /// This defines a class for entitlement information.
    /// </summary>
    public class Entitlement {
        /// <summary>
        /// These are plain fields with no change notification. The TwoWay binding writes Download,
        /// but values changed from code after binding do not refresh the row.
        /// </summary>
        private string entitlementName;
        private bool download;
        private int iD;
        private ulong sizeInBytes;
        private bool isPreloaded;
        private string downloadTime;
        /// <summary>
        /// This is the constructor of Entitlement.
        /// </summary>
        /// <param name="entitlementName">name of the entitlement</param>
        /// <param name="download">bool</param>
        /// <param name="id">id of entitlement</param>
        /// <param name="sizeInBytes">Size of entitlement in bytes</param>
        public Entitlement(string entitlementName, bool download, int id, ulong sizeInBytes, bool isPreloaded, string downloadTime) {
            this.EntitlementName = entitlementName;
            this.Download = download;
            this.ID = id;
            this.SizeInBytes = sizeInBytes;
            this.IsPreloaded = isPreloaded;
            this.DownloadTime = downloadTime;
        }
        /// <summary>
        /// This is the entitlement name.
        /// </summary>
        public string EntitlementName
        {
            get { return entitlementName; }
            set { entitlementName = value; }
        }
        /// <summary>
        /// Whether the entitlement should be downloaded.
        /// </summary>        
        public bool Download
        {
            get { return download; }
            set { download = value; }
        }
        /// <summary>
        /// This is the id of the entitlement.
        /// </summary>
        public int ID
        {
            get { return iD; }
            set { iD = value; }
        }

        /// <summary>
        /// Size of entitlement in bytes.
        /// </summary>
        public ulong SizeInBytes {
            get { return sizeInBytes; }
            set { sizeInBytes = value; }
        }
        
        /// <summary>
        /// Is the entitlement pre-loaded?
        /// </summary>
        public bool IsPreloaded {
            get { return isPreloaded; }
            set { isPreloaded = value; }
        }
        /// <summary>
        /// Estimated download time
        /// </summary>
        public string DownloadTime {
            get { return downloadTime; }
            set { downloadTime = value; }
        }   
    }
}
