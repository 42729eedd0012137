/*
 * Drives the tray application's main window from the state that PipeServiceClient reports for the
 * fulfillment service and its entitlement list. Pipe events arrive off the UI thread, and apart
 * from Ping their handlers push UI work through Dispatcher.Invoke at Send priority, which blocks
 * the pipe thread until the UI work is done. _appState mirrors the service state:
 * InvokeAppStateChanged compares the old and new values to pick a toaster, then AppStateChanged
 * redraws the window, and CheckForPausedState keeps the pause and resume controls in line with
 * entitlement states. Minimizing hides the window to the tray, a welcome dialog gates the first
 * download, Reset restarts the service and rebuilds the pipe client, and closing drops the
 * connection and arms a forced-exit timer.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows.Threading;
using log4net;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Input;
using System.Collections;
using System.Linq;
using System.ComponentModel;
using System.ServiceModel;
using System.ServiceProcess;
using System.Threading;
using System.Windows.Controls.Primitives;
using Torritix.ClientFulfillmentApp.Splash;
using Torritix.Core;
using Torritix.Core.Localization;
using Torritix.CDA.DigitalFulfillment.Contracts;
using Torritix.Core.DawsClient;
using Microsoft.Win32;
using Torritix.NamedPipe;
using Notifications;
using H.NotifyIcon;
using Timer = System.Threading.Timer;

namespace Torritix.ClientFulfillmentApp
{
	/// <summary>
	/// Interaction logic for MainWindow.xaml
	/// </summary>
	public partial class MainWindow : Window
	{
		#region Class-Level Variables

		private static readonly ILog sLog = Logging.GetClientLogger();
		private AppState _appState;
		/// <summary>
		/// Toaster timeout for the all-done message; ShowToaster doubles it, so the balloon gets
		/// 60000 ms.
		/// </summary>
		private const int allDoneToasterTimeoutMs = 30000;
		/// <summary>
		/// Kept so DisplaySettingsChanged can rebuild a toaster that is still open when the screen
		/// layout changes.
		/// </summary>
		private ToasterBalloon _mostRecentToaster;
		/// <summary>
		/// 24 hours in milliseconds (24 × 3600 × 1000 = 86,400,000), used as the one-shot delay of
		/// the reboot reminder.
		/// </summary>
		private readonly long _rebootRequestInterval = Convert.ToInt64(TimeSpan.FromHours(24).TotalMilliseconds);

		/// <summary>
		/// Tracks the open reboot toaster so a display change can show it again.
		/// </summary>
		private ToasterBalloonAllDone _mostRecentRebootToaster;

		/// <summary>
		/// Holds the exit timer set on close, so that it is not collected before it fires.
		/// </summary>
		private static Timer sAppKillerTimer;

		/// <summary>
		/// Set when the service reports Working but has not yet sent any entitlements;
		/// SetEntitlementList then shows the welcome screen once the list arrives, and clears the
		/// flag.
		/// </summary>
		private bool WaitingForUpdatedEntListToShowWelcomeScreen;

		#endregion



		public MainWindow()
		{
			// Working is the state in which AppStateChanged also disables the close button; the
			// other settled states enable it again.
			Win32Helper.DisableCloseButton(Handle);

			#region Wire Up Events From the Pipe Service

			// Every pipe event is wired here, before InitializeComponent, so no state change sent
			// during startup is missed.
			PipeServiceClient.OnSetAppState += InvokeAppStateChanged;
			PipeServiceClient.OnShowBalloonTip += InvokeShowBalloonTip;
			PipeServiceClient.OnShutDownApp += InvokeCloseWindow;
			PipeServiceClient.OnUpdateEntitlementUiState += InvokeUpdateEntitlement;
            PipeServiceClient.OnSetWallpaper += InvokeSetWallpaper;
		    PipeServiceClient.OnSetEntitlementList += InvokeSetEntitlementList;
            // Ping answers directly without the dispatcher, so it returns true even while the UI
            // thread is busy.
            PipeServiceClient.OnPingTrayApp += Ping;

			#endregion

			// Snapshot of the service state; Window_SourceInitialized applies it to the controls
			// through AppStateChanged.
			_appState = PipeServiceClient.AppState;

			InitializeComponent();
			// Binds to the shared observable list, so the rows follow the pipe client's updates
			// without rebinding. SetEntitlementList and ShowWelcomeScreenIfNecessary rebind it.
			DownloadsListView.ItemsSource = PipeServiceClient.ObservableEntitlementList;
			trayIcon.Visibility = Visibility.Visible;

			// Right-to-left UI cultures mirror the whole window layout.
			if (System.Threading.Thread.CurrentThread.CurrentUICulture.TextInfo.IsRightToLeft)
			{
				FlowDirection = FlowDirection.RightToLeft;
			}
			Loaded += new RoutedEventHandler(MainWindow_Loaded);
		}

		/// <summary>
		/// Set by whoever creates the window, before Loaded fires; when true the window goes
		/// straight to the tray after loading.
		/// </summary>
		public bool MinimizeOnMainWindowLaunch;

		void MainWindow_Loaded(object sender, RoutedEventArgs e)
		{
			if (MinimizeOnMainWindowLaunch)
				MinimizeWindow();
		}

		#region Window Event Handlers	

		/// <summary>
		/// The HwndSource only exists once the native window is created, so the message hook can't
		/// be added in the constructor.
		/// </summary>
		private void Window_SourceInitialized(object sender, EventArgs e)
		{
			SystemEvents.DisplaySettingsChanged += DisplaySettingsChanged;
			HwndSource source = HwndSource.FromHwnd(Handle);
			if (source != null) source.AddHook(WndProc);

			// First pass of the state-driven layout, now that the native handle is available.
			AppStateChanged();
		}

		/// <summary>
		/// Minimize doesn't work by default, so here we're capturing that click and just
		/// sending the window off into the woods somewhere.
		/// </summary>
		private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
		{
			const int WM_SYSCOMMAND = 0x0112;
			const int SC_MINIMIZE = 0xF020;

			switch (msg)
			{
				case WM_SYSCOMMAND:
					// The low four bits of a WM_SYSCOMMAND wParam are used by Windows itself, so
					// they are masked off before comparing with SC_MINIMIZE.
					int command = wParam.ToInt32() & 0xfff0;
					if (command == SC_MINIMIZE)
					{
						MinimizeWindow();
						// Marking the message handled stops the default minimize, so the window is
						// hidden instead and not left on the taskbar.
						handled = true;
					}
					break;
			}
			return IntPtr.Zero;
		}

		private void MinimizeWindow()
		{
			// Hiding leaves only the tray icon. A paused entitlement takes priority over active
			// work for the notice; when nothing is paused or working, no toaster appears.
			Hide();

			if (AnyEntitlementIsPaused())
			{
				ShowToaster(5000, k.AppDisplayName, Strings.BalloonTipApplicationMinimizedPaused, BalloonTipIcon.Info);
			}
			else if (AnyEntitlementIsStillWorking()) 
			{
				ShowToaster(5000, k.AppDisplayName, Strings.BalloonTipApplicationMinimized, BalloonTipIcon.Info);
			}
		}


		private void Label_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			DragMove();
		}

		private void DisplaySettingsChanged(object sender, EventArgs e)
		{
			// A screen taller than it is wide is logged as portrait; equal sizes count as
			// landscape.
			if (SystemParameters.PrimaryScreenHeight > SystemParameters.PrimaryScreenWidth)
			{
				sLog.Info("Display settings changed (Portrait View)");
			}
			else
			{
				sLog.Info("Display settings changed (Landscape View)");
			}

			try
			{
				// Only show active balloons, not balloons that have fired and closed.
				if ((_mostRecentToaster != null) && (!_mostRecentToaster.IsClosed))
				{
					sLog.Info("Redisplaying active toaster.");

					// A fresh balloon is built from the old one's click handler, message, title
					// and icon, so it is placed again for the new screen layout.
					ToasterBalloon newToaster = new ToasterBalloon();
					newToaster.OnToasterClicked = _mostRecentToaster.OnToasterClicked;
					newToaster.Message = _mostRecentToaster.Message;
					newToaster.BalloonTitle = _mostRecentToaster.BalloonTitle;
					newToaster.BalloonIcon = _mostRecentToaster.BalloonIcon;

					_mostRecentToaster = newToaster;

					// The rebuilt balloon gets a fixed 5000 ms, whatever timeout the original had.
					trayIcon.ShowCustomBalloon(newToaster, PopupAnimation.Slide, 5000);
				}

				// Only show active balloons, not balloons that have fired and closed.
				if ((_mostRecentRebootToaster != null) && (!_mostRecentRebootToaster.IsClosed))
				{
					sLog.Info("Redisplaying active 'reboot required' toaster.");
					// Rebuilding through ShowRebootRequiredToaster also disposes any pending
					// reboot reminder.
					ShowRebootRequiredToaster();
				}
			}
			catch (Exception ex)
			{
				sLog.Error("Error redisplaying active balloon", ex);
			}
		}

		public void ShowWindow()
		{
			// http://stackoverflow.com/questions/257587/bring-a-window-to-top-in-wpf
			Show();
			// Show alone may leave the window behind others; SetForegroundWindow brings it to the
			// front.
			Win32Helper.SetForegroundWindow(Handle.ToInt32());

			TweakStatusColumnWidth();
		}

		private void TweakStatusColumnWidth()
		{
			// The status column takes whatever width the name column leaves, less 8 pixels of
			// margin. For example, a 600-pixel list with a 250-pixel name column gives 342.
			EntitlementListHeaderStatus.FixedWidth = DownloadsListView.ActualWidth - EntitlementListHeaderName.ActualWidth - 8;
		}

		/// <summary>
		/// A new WindowInteropHelper is made on each read; the handle is IntPtr.Zero until the
		/// native window exists.
		/// </summary>
		private IntPtr Handle
		{
			get { return new WindowInteropHelper(this).Handle; }
		}

		#endregion

		#region Window/App State Methods

		private bool Ping(string PingStr)
		{
			return true;
		}

		private void InvokeSetEntitlementList(List<EntitlementUiWrapper> list)
		{
			// The passed list is not used; SetEntitlementList reads
			// PipeServiceClient.ObservableEntitlementList instead.
			Dispatcher.Invoke(DispatcherPriority.Send, new Action(SetEntitlementList));
		}

		private void SetEntitlementList()
		{
			DownloadsListView.ItemsSource = PipeServiceClient.ObservableEntitlementList;
			TweakStatusColumnWidth();
			CheckForPausedState();

			// Finishes the welcome-screen path that InvokeAppStateChanged deferred because the
			// entitlement list was still empty.
			if (WaitingForUpdatedEntListToShowWelcomeScreen)
			{
				sLog.Debug("Got new entitlement list and WaitingForUpdatedEntListToShowWelcomeScreen is true.");
				WaitingForUpdatedEntListToShowWelcomeScreen = false;

				bool welcomeScreenSentUserOn = ShowWelcomeScreenIfNecessary();
				if (welcomeScreenSentUserOn)
				{
					// The user agreed, so the window is put into Working state here, because
					// InvokeAppStateChanged skipped AppStateChanged while the flag was set.
					_appState = AppState.Working;
					AppStateChanged();
					TweakStatusColumnWidth();
					ShowWindow();
				}
				else Close();
			}
		}

		private void InvokeSetWallpaper(string filename)
		{
			Dispatcher.Invoke(DispatcherPriority.Send, new Action(() => SetWallpaper(filename)));
		}

		private void SetWallpaper(string filename)
		{
			// On failure the Win32 error code is logged with the file name; nothing else is done.
			bool success = Win32Helper.SetWallpaper(filename);
			if (!success)  
				sLog.ErrorFormat("Error code {0} received when setting wallpaper: {1}.", Win32Helper.GetLastError(), filename);
		}

		private void InvokeCloseWindow()
		{
			Dispatcher.Invoke(DispatcherPriority.Send, new Action(Close));
		}

		/// <summary>
		/// Invoked by the delegate registered with the pipe service client, which gets notified 
		/// by OnShowBalloonTip events initiated within the pipe server.
		/// </summary>
		private void InvokeShowBalloonTip(int timeout, string tipTitle, string tipText, BalloonTipIcon tipIcon)
		{
			Dispatcher.Invoke(DispatcherPriority.Send, new Action(() => ShowToaster(timeout, tipTitle, tipText, tipIcon)));
		}

		public void ShowToaster(int? timeout, string tipTitle, string tipText, BalloonTipIcon tipIcon)
		{
			sLog.DebugFormat("ShowBalloon called with text: {0}", tipText);
			// An empty title means no toaster at all; the text is still logged above.
			if (string.IsNullOrEmpty(tipTitle)) return;

			string imagefile;
			// Picks one of two image sets, and within it an info or alert icon: Info gets the
			// square cloud, every other icon value gets the alert image.
			if (CyberelUtils.IsCyberel)
			{
				if (tipIcon == BalloonTipIcon.Info) imagefile = "/DeliveryTray;component/Resources/cloud_square_cyberel_32x32.png";
				else imagefile = "/DeliveryTray;component/Resources/cloud_taskbar_alert_cyberel.png";
			}
			else
			{
				if (tipIcon == BalloonTipIcon.Info) imagefile = "/DeliveryTray;component/Resources/cloud_square_32x32.png";
				else imagefile = "/DeliveryTray;component/Resources/cloud_taskbar_alert.png";
			}

			var newToaster = new ToasterBalloon();
			newToaster.OnToasterClicked += InvokeShowWindow;
			newToaster.Message = tipText;
			newToaster.BalloonTitle = tipTitle;
			newToaster.BalloonIcon = imagefile;
			
			// Recorded before showing, so a later display change can rebuild this balloon.
			_mostRecentToaster = newToaster;
			
			// The timeout is doubled, so 5000 gives 10000 ms; a null timeout stays null and is
			// passed on as is, the same value the reboot toaster uses.
			trayIcon.ShowCustomBalloon(newToaster, PopupAnimation.Slide, timeout * 2);
		}

		public void ShowRebootRequiredToaster()
		{
			ToasterBalloonAllDone newToaster = new ToasterBalloonAllDone();

			// A reminder still pending from an earlier "later" click is disposed, so it can't pop
			// a second copy of this toaster.
			if (_rebootReminderTimer != null) _rebootReminderTimer.Dispose();

			newToaster.OnToasterClicked += InvokeShowWindow;
			// Choosing "later" arms a single reminder through SetRebootReminder.
			newToaster.OnRebootLaterClicked += SetRebootReminder;

			newToaster.BalloonTitle = k.AppDisplayName;
			newToaster.Message = Strings.MessageBoxAllDone + Environment.NewLine + Environment.NewLine + Strings.MessageBoxAllDoneRebootRequired;

			if (CyberelUtils.IsCyberel) newToaster.BalloonIcon = "/DeliveryTray;component/Resources/cloud_square_cyberel_32x32.png";
			else newToaster.BalloonIcon = "/DeliveryTray;component/Resources/cloud_square_32x32.png";

			_mostRecentRebootToaster = newToaster;

			trayIcon.ShowCustomBalloon(newToaster, PopupAnimation.Slide, null);
		}

		private void InvokeUpdateEntitlement(int entitlementId, EntitlementUiState state, ulong bytesDownloaded, ulong bytesTotal)
		{
			// The id, state and byte counts are not used; only the paused-state check is rerun
			// over the whole list.
			Dispatcher.Invoke(DispatcherPriority.Send, new Action(() => UpdateEntitlement()));
		}

		private void UpdateEntitlement()
		{
			CheckForPausedState();
		}

		private bool AnyEntitlementIsPaused()
		{
			return PipeServiceClient.ObservableEntitlementList.Any(ent => ent.State == EntitlementUiState.Paused);
		}

		/// <summary>
		/// Counts downloading, installing, personalizing and InstallingAgent as still working.
		/// MinimizeWindow uses this to decide whether to tell the user that work goes on in the
		/// tray.
		/// </summary>
		private bool AnyEntitlementIsStillWorking()
		{
			foreach (EntitlementUiWrapper ent in PipeServiceClient.ObservableEntitlementList)
			{
				if (ent.State == EntitlementUiState.Downloading ||
					ent.State == EntitlementUiState.Installing ||
					ent.State == EntitlementUiState.Personalizing ||
					ent.State == EntitlementUiState.InstallingAgent 
					) return true;
			}
			return false;
		}

		/// <summary>
		/// Downloading or Installing decides whether pausing is offered; personalizing or
		/// InstallingAgent entries alone leave both pause and resume hidden.
		/// </summary>
		private bool AnyEntitlementIsStillDownloading()
		{
			foreach (EntitlementUiWrapper ent in PipeServiceClient.ObservableEntitlementList)
			{
				if (ent.State == EntitlementUiState.Downloading ||
					ent.State == EntitlementUiState.Installing) return true;
			}
			return false;
		}

		/// <summary>
		/// Only InstallingAgent counts here; AdvancedButton_PreviewMouseDown uses this to disable
		/// Reset while it is true.
		/// </summary>
		private bool AnyEntitlementIsStillInstalling()
		{
			foreach (EntitlementUiWrapper ent in PipeServiceClient.ObservableEntitlementList)
			{
				sLog.DebugFormat("Checking entitlement:  {0}", ent.Name);
				if (ent.State == EntitlementUiState.InstallingAgent) return true;
			}
			return false;
		}

		private void CheckForPausedState()
		{
			if (_appState != AppState.Working) return; // The global start/pause buttons are grayed out in most app states.

			// Any single paused entitlement is enough to offer Resume, even if others are still
			// downloading.
			var pausedEntitlements = PipeServiceClient.ObservableEntitlementList.Where(ent => ent.State == EntitlementUiState.Paused).ToList();
			if (pausedEntitlements.Any())
			{
				PauseAllButton.Visibility = Visibility.Hidden;
				ResumeAllButton.Visibility = Visibility.Visible;
				SystemTrayContextMenuPause.Visibility = Visibility.Collapsed;
				SystemTrayContextMenuResume.Visibility = Visibility.Visible;
			}
			else  // Not paused
			{
				if (AnyEntitlementIsStillDownloading())
				{
					PauseAllButton.Visibility = Visibility.Visible;
					ResumeAllButton.Visibility = Visibility.Hidden;
					SystemTrayContextMenuPause.Visibility = Visibility.Visible;
					SystemTrayContextMenuResume.Visibility = Visibility.Collapsed;
				}
				else
				{
					// Install only or entire set complete - hide pause and resume buttons.
					PauseAllButton.Visibility = Visibility.Hidden;
					ResumeAllButton.Visibility = Visibility.Hidden;
					SystemTrayContextMenuPause.Visibility = Visibility.Collapsed;
					SystemTrayContextMenuResume.Visibility = Visibility.Collapsed;
				}
			}
		}

		private void InvokeAppStateChanged(AppState newState)
		{
			// _appState is updated on the calling pipe thread before any UI work is dispatched;
			// only the transitions out of Working or NoEntitlements handled below show extra UI.
			AppState oldState = _appState;			
			_appState = newState;

			if (oldState == AppState.Working &&
				newState == AppState.DoneNoErrors)
			{
				string message = Strings.MessageBoxAllDone;

				// One download-only entitlement is enough to add the extra-steps note; the loop
				// stops at the first one.
				foreach (var entitlement in PipeServiceClient.EntitlementList)
				{
					if (entitlement.Category == DownloadCategory.DDDownloadOnly)
					{
						message = message + Environment.NewLine + Environment.NewLine +
									Strings.MessageBoxAllDoneAdditionalStepsRequired;
						break;
					}
				}				
				
				Dispatcher.Invoke(DispatcherPriority.Send, new Action(() => ShowToaster(allDoneToasterTimeoutMs, k.AppDisplayName, message, BalloonTipIcon.Info)));
			}

			if (oldState == AppState.Working &&
				newState == AppState.RebootRequested)
			{
				Dispatcher.Invoke(DispatcherPriority.Send, new Action(ShowRebootRequiredToaster));
			}

			if (oldState == AppState.Working &&
				newState == AppState.WaitingForUserAction)
			{
				// A null timeout is passed to ShowToaster for the error toaster, unlike the 30000
				// ms used for the all-done toaster.
				Dispatcher.Invoke(DispatcherPriority.Send, new Action(() => ShowToaster(null, k.AppDisplayName, Strings.MessageBoxAllDoneWithError, BalloonTipIcon.Error)));
			}

			if (oldState == AppState.NoEntitlements &&
				newState == AppState.Working)
			{
				Dispatcher.Invoke(DispatcherPriority.Send, new Action(() =>
				{
					// The service can report Working before the list arrives; in that case the
					// welcome screen waits for SetEntitlementList.
					if (PipeServiceClient.EntitlementList.Count == 0)
					{
						sLog.Debug("Setting WaitingForUpdatedEntListToShowWelcomeScreen to true...");
						WaitingForUpdatedEntListToShowWelcomeScreen = true;
					}
					else
					{
						bool welcomeScreenSentUserOn = ShowWelcomeScreenIfNecessary();
						if (welcomeScreenSentUserOn)
						{
							TweakStatusColumnWidth();
							ShowWindow();
						}
						else Close();
					}
				}));
			}

			// Dispatcher.Invoke is synchronous, so the flag set inside the lambda above is already
			// visible here. While it is set, the redraw is left to SetEntitlementList.
			if (!WaitingForUpdatedEntListToShowWelcomeScreen)
				Dispatcher.Invoke(DispatcherPriority.Send, new Action(AppStateChanged));
		}

		private bool ShowWelcomeScreenIfNecessary()
		{

			// The setting defaults to "0" when missing and is parsed with int.Parse; EnumHelper is
			// given UserDownloadChoice.None as the fallback value.
			string settingValue = RegistryHelper.GetSetting(k.ConfigKey.UserAgreedToStartDownloading, "0");
			var userChoice = EnumHelper.FromValue<UserDownloadChoice, int>(int.Parse(settingValue), UserDownloadChoice.None);

			if (userChoice != UserDownloadChoice.UserAgreed)
			{
				// The main window and the tray icon are both hidden while the modal welcome dialog
				// is up, so the dialog is the only visible UI.
				Hide();

				trayIcon.Visibility = Visibility.Hidden;

				var frmWelcome = new WelcomeWindow
				{
					EntitlementList = PipeServiceClient.EntitlementList
				};

				// UseAsynchronousEnableEntitlementCall is set to true before the dialog is shown.
				frmWelcome.UseAsynchronousEnableEntitlementCall = true;

				// ShowDialog blocks until the dialog closes; the user's choice is then sent to the
				// service whatever it is.
				frmWelcome.ShowDialog();
				userChoice = frmWelcome.UserChoice;
				PipeServiceClient.SetUserDownloadChoice(userChoice);

				if (userChoice == UserDownloadChoice.UserAgreed)
				{
					sLog.Info("User agreed to start downloading.");
					ShowWindow();
					trayIcon.Visibility = Visibility.Visible;
					DownloadsListView.ItemsSource = PipeServiceClient.ObservableEntitlementList;
					return true;
				}
				sLog.Info("User did not agree to start downloading.");
				return false;
			}
			else // Entitlement list shown for the first time, but welcome screen already seen
			{
				// The user agreed earlier, so only the list binding is refreshed and no dialog is
				// shown.
				DownloadsListView.ItemsSource = PipeServiceClient.ObservableEntitlementList;
				return true;
			}
		}

		/// <summary>
		/// Call ShowWindow over the dispatcher
		/// </summary>
		private void InvokeShowWindow()
		{
			Dispatcher.Invoke(DispatcherPriority.Send, new Action(ShowWindow));
		}

		/// <summary>
		/// Kept in a field so ShowRebootRequiredToaster can dispose a pending reminder before it
		/// fires.
		/// </summary>
		private Timer _rebootReminderTimer;
		private void SetRebootReminder()
		{
			// An infinite period makes the timer fire once, 24 hours after "later" is clicked. The
			// callback runs on a thread-pool thread, not the UI thread.
			_rebootReminderTimer = new Timer(PopupRebootRequest, null, _rebootRequestInterval, Timeout.Infinite);
		}

		private void PopupRebootRequest(object obj)
		{
			// The timer fires on a thread-pool thread, so the toaster is built through the
			// dispatcher.
			Dispatcher.Invoke(DispatcherPriority.Send, new Action(ShowRebootRequiredToaster));
		}

		
		private void AppStateChanged()
		{
			// Only Working, the three done states and NoEntitlements change the window; any other
			// state leaves the controls as they are.
			switch (_appState)
			{
				#region Working

				case AppState.Working:
					Win32Helper.DisableCloseButton(Handle);
					BannerText.Text = Strings.BannerTextInProgress;
					DownloadsListView.Visibility = Visibility.Visible;
					NoDownloadsTextBlock.Visibility = Visibility.Hidden;
					AllDoneCloseWindowButton.Visibility = Visibility.Hidden;
					// The status column is reset to 320 here; TweakStatusColumnWidth widens it
					// again when the window is shown.
					EntitlementListHeaderStatus.Width = 320;
					EntitlementListHeaderStatus.FixedWidth = 320;
					// Working is the only state in which the pause and resume controls depend on
					// entitlement states.
					CheckForPausedState();
					break;

				#endregion

				#region All Done (No Errors), Reboot Requested or Waiting For User Action

				case AppState.DoneNoErrors:
				case AppState.RebootRequested: // Same logic wrt showing main window.
				case AppState.WaitingForUserAction: // allows the user to see the progress of the downloads. no action is required.
					// In the done states the user may close the window; pause and resume are
					// hidden because nothing is left to pause.
					Win32Helper.EnableCloseButton(Handle);
					BannerText.Text = Strings.BannerTextAllWorkComplete;
					DownloadsListView.Visibility = Visibility.Visible;
					NoDownloadsTextBlock.Visibility = Visibility.Hidden;
					PauseAllButton.Visibility = Visibility.Hidden;
					ResumeAllButton.Visibility = Visibility.Hidden;
					SystemTrayContextMenuPause.Visibility = Visibility.Collapsed;
					SystemTrayContextMenuResume.Visibility = Visibility.Collapsed;
					AllDoneCloseWindowButton.Visibility = Visibility.Visible;
					break;

				#endregion

				#region No Entitlements

				case AppState.NoEntitlements: // No entitlements available
					// With no entitlements the list is replaced by a message and the window can be
					// closed.
					Win32Helper.EnableCloseButton(Handle);
					BannerText.Text = Strings.BannerTextNoEntitlements;
					DownloadsListView.Visibility = Visibility.Hidden;
					NoDownloadsTextBlock.Visibility = Visibility.Visible;
					NoDownloadsTextBlock.Text = Strings.MessageNoEntitlements;
					PauseAllButton.Visibility = Visibility.Hidden;
					ResumeAllButton.Visibility = Visibility.Hidden;
					SystemTrayContextMenuPause.Visibility = Visibility.Collapsed;
					SystemTrayContextMenuResume.Visibility = Visibility.Collapsed;
					AllDoneCloseWindowButton.Visibility = Visibility.Visible;
					break;

					#endregion
			}
		}

		private void icwLink_Click(object sender, RoutedEventArgs e)
		{
			// New shell allows network config to happen without a reboot, new method launches it.
			const string controlPanelExe = @"C:\Windows\system32\control.exe";
			try
			{
				// The canonical name opens Network and Sharing Center; a failure to start it is
				// logged and does not reach the user.
				Process.Start(controlPanelExe, "/name Microsoft.NetworkAndSharingCenter");
			}
			catch (Exception ex)
			{
				sLog.Error("Error Launching Network and Sharing Center", ex);
			}
		}

		private void MenuOpen_Click(object sender, RoutedEventArgs e)
		{
			ShowWindow();			
		}

		private void MenuExit_Click(object sender, RoutedEventArgs e)
		{
			Close();			
		}

		private void MenuItemPause_Click(object sender, RoutedEventArgs e)
		{
			PauseAllDownloads();
		}

		private void MenuItemResume_Click(object sender, RoutedEventArgs e)
		{
			ResumeAllDownloads();
		}

		private void trayIcon_TrayBalloonTipClicked(object sender, RoutedEventArgs e)
		{
			ShowWindow();
		}

		private void trayIcon_TrayLeftMouseDown(object sender, RoutedEventArgs e)
		{
			ShowWindow();
		}

		private void PauseAllButton_Click(object sender, RoutedEventArgs e)
		{
			PauseAllDownloads();
		}

		private void ResumeAllButton_Click(object sender, RoutedEventArgs e)
		{
			ResumeAllDownloads();
		}

		private void CheckForNewPurchasesButton_Click(object sender, RoutedEventArgs e)
		{
			// Polling is allowed only outside Working, the same rule that enables the menu entry
			// in AdvancedButton_PreviewMouseDown.
			if (_appState != AppState.Working)
			{
				PipeServiceClient.PollEntitlementService();
			}
		}
		
		private void PauseAllDownloads()
		{
			PipeServiceClient.PauseAllOperations();
			// Only the window buttons are switched here, right after the request is sent; the tray
			// menu items follow the next time CheckForPausedState runs.
			PauseAllButton.Visibility = Visibility.Hidden;
			ResumeAllButton.Visibility = Visibility.Visible;
		}

		private void ResumeAllDownloads()
		{
			PipeServiceClient.ResumeAllOperations();
			ResumeAllButton.Visibility = Visibility.Hidden;
			PauseAllButton.Visibility = Visibility.Visible;
		}

		private void ResetButton_Click(object sender, RoutedEventArgs e)
		{
			// Counted before the reset, so the code further down can tell whether the reset moved
			// the machine from no entitlements to some, which calls for the welcome screen.
			int entitlementCount = PipeServiceClient.EntitlementList.Count;

			var response = MessageBox.Show(Strings.MessageBoxConfirmReset, Strings.MessageBoxConfirmResetCaption, MessageBoxButton.YesNo, MessageBoxImage.Question);
			if (response == MessageBoxResult.Yes)
			{
				#region Shut Down Service

				// Hide the main window while all this is doing on.
				Hide();
				ISplashScreen splashScreen = SplashScreenManager.CreateSplashScreen();

				try
				{
					sLog.Info("Sending ArchiveAndResetSettings command to service.");
					splashScreen.Progress = 2;

					// Asks the service to archive and reset its settings; the old connection is
					// then closed, and a failure to close it is ignored.
					PipeServiceClient.ArchiveAndResetSettings();
					try { PipeServiceClient.CloseConnection(); }
					catch
					{
						// Not much we can do here.
					}
					// Wait for up to twenty seconds for the service to stop.
					int retryCount = 40;
					// 40 checks × 500 ms gives at most about 20 seconds of waiting for the service
					// to stop.
					while (retryCount > 0)
					{
						ServiceControllerStatus status;
						// If the status can't be read, the loop stops early and the steps below
						// run as they would after a stop.
						try { status = WinServiceUtils.GetServiceStatus(k.WinSvcName); }
						catch
						{
							// odd.  appears we had a problem connecting to the service post-reset; kick out of this loop and let the system attempt to reconnect.
							break;
						}

						if (status == ServiceControllerStatus.Stopped)
						{
							sLog.Info("Service stopped.");
							break;
						}
						Thread.Sleep(500);
						retryCount--;
					}

					using (ServiceController sc = new ServiceController())
					{
						sc.MachineName = ".";
						sc.ServiceName = k.WinSvcName;

						// wait until Service has a Status of Running or 20 seconds elapse.
						try { sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(20)); }
						catch (System.ServiceProcess.TimeoutException)
						{
							// Still not running after 20 seconds: go on to the status and connection
							// checks below.
						}

						if (sc.Status == ServiceControllerStatus.Running)
						{
							sLog.InfoFormat("Windows Service has restarted successfully.  Pausing to allow for startup routines to finish.");

							// The windows service has another delay after the reset is complete, and while it probably can't fulfill an entitlement list inventory
							// request the tray app has the bad habit of saying that "Digital and Physical Thing is setting up your thing."  So, just wait.
							// This is a bit kludgy - but DIDN'T want to handle this in the little bits of logic that checks the first letter of the downloaded thing,
							// and what if this is for CPP OEM's.
							Wait(5);
							sLog.InfoFormat("Wait complete.");
						}
					}

					#endregion



					#region Create and Verify Pipe Service Client
					sLog.Info("Creating Pipe Service Client.");
					// A new client replaces the closed connection; the check below reads
					// PipeServiceClient's static channel state.
					PipeServiceClient pipeService = new PipeServiceClient();
					if (PipeServiceClient.CommChannelState != CommunicationState.Opened)
					{
						splashScreen.Dispose();
						sLog.Error("The pipe service could not make a connection; closing application.");
						System.Windows.Forms.DisappearingMessageBox.Show(Strings.MessageNoConnection,
							Strings.ApplicationName, System.Windows.Forms.MessageBoxButtons.OK,
								System.Windows.Forms.MessageBoxIcon.Information, 15000);
						Close();
						return;
					}
					sLog.Info("Pipe Service Client connection created.");
					splashScreen.Progress = 3;

					// Initialize is called only after the connection check above has passed.
					pipeService.Initialize();

					sLog.Info("Waiting for service to fully initialize.");

					// wait for the service to get to the welcome screen, or give up
					int retry = 0;
					// Polls once a second until the service leaves Loading; the 180th try gives up
					// after about 180 seconds and closes the app.
					while (true)
					{
						retry++;
						Wait(1); // this tends to spiral out of control really quickly without a little back-off

						if (PipeServiceClient.AppState != AppState.Loading) break;

						if (retry == 180)
						{
							splashScreen.Dispose();
							sLog.ErrorFormat("The tray app waited 180 seconds for the windows service to initialize; closing application.  Last known AppState: {0}", PipeServiceClient.AppState);
							System.Windows.Forms.DisappearingMessageBox.Show(Strings.MessageNoConnection,
								Strings.ApplicationName, System.Windows.Forms.MessageBoxButtons.OK,
								System.Windows.Forms.MessageBoxIcon.Information, 15000);
							Close();
							return;
						}
					}
					splashScreen.Progress = 4;

					// The welcome screen is shown only when the reset took the machine from no
					// entitlements to some; in every other case the window is simply shown again.
					if (entitlementCount == 0 && PipeServiceClient.EntitlementList.Count > 0)
					{
						Dispatcher.Invoke(DispatcherPriority.Send,
							new Action(() =>
							{
								bool welcomeScreenSentUserOn = ShowWelcomeScreenIfNecessary();
								if (welcomeScreenSentUserOn)
								{
									TweakStatusColumnWidth();
									ShowWindow();

								}
								else Close();
							}));
					}
					else
					{
						ShowWindow();
					}

					splashScreen.Dispose();
					#endregion
				}
				finally
				{
					// Runs on every exit path, including the early returns and exceptions, so the
					// splash screen never stays on screen.
					if (splashScreen != null) splashScreen.Dispose();
				}
			}
		}



		private void Wait(double seconds)
		{
			// A nested dispatcher frame keeps the UI thread processing messages while waiting; a
			// short-lived thread ends the frame after the delay. Each call starts its own thread.
			DispatcherFrame frame = new DispatcherFrame();
			new Thread(() =>
			{
				Thread.Sleep(TimeSpan.FromSeconds(seconds));
				frame.Continue = false;
			}).Start();
			Dispatcher.PushFrame(frame);
		}

		private void HelpButton_Click(object sender, RoutedEventArgs e)
		{
			// Used a background worker for launching the help button.  Saw in testing that in some environments it does take a few seconds for the help doc to load 
			// (reports were of 4+ second waits).  Important to show to the user that something did happen - and this way the tray app BUSY pointer doesn't
			// occur in windows 7.
			BackgroundWorker bwPage = new BackgroundWorker();
			bwPage.DoWork += FileUtils.DisplayHelp;
			bwPage.RunWorkerAsync();
		}

		private void ReinstallMenuItem_Click(object sender, RoutedEventArgs e)
		{
			
			EntitlementUiWrapper uiWrapper = (EntitlementUiWrapper)((MenuItem)sender).CommandParameter;

			MiscUtils.LogEventToDaws(new Event { EventType = EventType.docGeneralEvent, ItemName = "Install this application again" }, false);
			sLog.Info("User clicked 'Install this application again' from the Info Menu Button.");

			// The state is set locally before the request, so the row and the Reset check reflect
			// it at once.
			uiWrapper.State = EntitlementUiState.InstallingAgent;
			PipeServiceClient.ReInstallEntitlement(uiWrapper.ID, true);
		}

		private void CancelDownloadMenuItem_OnClick(object sender, RoutedEventArgs e)
		{
			MiscUtils.LogEventToDaws(new Event { EventType = EventType.docGeneralEvent, ItemName = "Cancel Download" }, false);
			sLog.Info("User clicked 'Cancel Download' from the Info Menu Button.");

			EntitlementUiWrapper uiWrapper = (EntitlementUiWrapper)((MenuItem)sender).CommandParameter;
			// Cancel applies only while the entitlement is downloading, installing, paused or
			// personalizing; in other states the click does nothing beyond the logging.
			if (uiWrapper.State == EntitlementUiState.Downloading ||
					uiWrapper.State == EntitlementUiState.Installing ||
					uiWrapper.State == EntitlementUiState.Paused ||
					uiWrapper.State == EntitlementUiState.Personalizing)
			{
				IList<KeyValuePair<int, bool>> ids = new List<KeyValuePair<int, bool>>();
				// The false in the pair is the value sent for cancel; DownloadButton_Click sends
				// the same id with true to start.
				ids.Add(new KeyValuePair<int, bool>(uiWrapper.ID, false));
				PipeServiceClient.EnableEntitlementsAsync(ids);
			}
		}

		private void RedeemPurchaseMenuItem_Click(object sender, RoutedEventArgs e)
		{
			MiscUtils.LogEventToDaws(new Event { EventType = EventType.docGeneralEvent, ItemName = "Redeem subscription" }, false);
			sLog.Info("User clicked 'Redeem subscription' from the Info Menu Button.");

			EntitlementUiWrapper uiWrapper = (EntitlementUiWrapper)((MenuItem)sender).CommandParameter;
			
			string redeemCodeURL = string.Empty;
			// The first link-type instruction gives the URL, with "{$SerialKey}" replaced by the
			// license key; if there is no such instruction, an empty string goes to LaunchUrl.
			foreach (DDInstallInstruction installInstruction in uiWrapper.InstallInstructions)
			{
				if (installInstruction.InstructionType == InstructType.WINDOWS_DD_INSTALL_INSTRUCTIONS_LINK)
				{
					redeemCodeURL = installInstruction.InstructionValue.Replace("{$SerialKey}", uiWrapper.LicenseKey);
					break;
				}
			}

			// Used a background worker for launching the key webpage.  Saw in testing that in some environments it does take a few seconds for the help doc to load 
			// (reports were of 4+ second waits).  Important to show to the user that something did happen - and this way the tray app BUSY pointer doesn't
			// occur in windows 7.
			BackgroundWorker bwPage = new BackgroundWorker();
			bwPage.DoWork += FileUtils.LaunchUrl;
			bwPage.RunWorkerAsync(redeemCodeURL);
		}

		private void HelpButton_MouseEnter(object sender, MouseEventArgs e)
		{
			HelpButton.Cursor = Cursors.Hand;
		}

		private void HelpButton_MouseLeave(object sender, MouseEventArgs e)
		{
			HelpButton.Cursor = Cursors.Arrow;
		}

		private void OptionsButton_MouseEnter(object sender, MouseEventArgs e)
		{
			AdvancedButton.Cursor = Cursors.Hand;
		}

		private void OptionsButton_MouseLeave(object sender, MouseEventArgs e)
		{
			AdvancedButton.Cursor = Cursors.Arrow;
		}

		private void AllDoneCloseWindowButton_Click(object sender, RoutedEventArgs e)
		{
			Close();
		}

		#endregion

		#region Entitlement Methods and Event Handlers

		private void AdvancedButton_PreviewMouseDown(object sender, MouseButtonEventArgs e)
		{
			// Decide which options the options menu should support based on the operating state 

			if (_appState == AppState.Working)
			{
				CheckForNewPurchasesButton.IsEnabled = false;
			}
			else
			{
				CheckForNewPurchasesButton.IsEnabled = true;
			}

			//Reset is disabled if an install only is in progress
			if (AnyEntitlementIsStillInstalling()) ResetButton.IsEnabled = false;
			else ResetButton.IsEnabled = true;
		}

		private void MenuItemAbout_Click(object sender, RoutedEventArgs e)
		{
			var aboutWindow = new AboutWindow();
			aboutWindow.Owner = this;
			aboutWindow.WindowStartupLocation = WindowStartupLocation.CenterOwner;
			aboutWindow.ShowDialog();
		}

		private void DownloadsListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			//Try to dis-select any selected fields
			try
			{
				// Clearing the selection keeps rows from staying highlighted; the extra
				// SelectionChanged this causes sets -1 again, and that changes nothing.
				DownloadsListView.SelectedIndex = -1;
			}
			catch { }


		}
		#endregion


		private void ContextMenu_Opened(object sender, RoutedEventArgs e)
		{
			// Opening a context menu also brings the main window up.
			ShowWindow();
		}

		private void ViewKeyMenuItem_Click(object sender, RoutedEventArgs e)
		{
			EntitlementUiWrapper uiWrapper = (EntitlementUiWrapper)((MenuItem)sender).CommandParameter;
			var keyWindow = new KeyWindow();
			keyWindow.Owner = this;
			keyWindow.WindowStartupLocation = WindowStartupLocation.CenterOwner;
			keyWindow.Ent = uiWrapper;
			keyWindow.ShowDialog();
		}

		private void EntitlementInfoButton_PreviewMouseDown(object sender, MouseButtonEventArgs e)
		{
			DropDownButton btn = (DropDownButton)sender;
			EntitlementUiWrapper uiWrapper = (EntitlementUiWrapper)btn.CommandParameter;

			// Item 1's header and visibility come from the key data: the validation header when
			// POL is required, the view-key header otherwise, and hidden when there is no license
			// key.
			if (uiWrapper.IsPolRequired)
				((MenuItem)btn.DropDown.Items[1]).Header = Strings.MenuInfoValidateLicenseKey;
			else
				((MenuItem)btn.DropDown.Items[1]).Header = Strings.MenuInfoViewKey;

			if (!string.IsNullOrEmpty(uiWrapper.LicenseKey))
				((MenuItem)btn.DropDown.Items[1]).Visibility = Visibility.Visible;
			else
				((MenuItem)btn.DropDown.Items[1]).Visibility = Visibility.Collapsed;

			// Item 2 shows only for Installed or InstallError entries.
			if (uiWrapper.State == EntitlementUiState.Installed || uiWrapper.State == EntitlementUiState.InstallError)
				((MenuItem)btn.DropDown.Items[2]).Visibility = Visibility.Visible;
			else
				((MenuItem)btn.DropDown.Items[2]).Visibility = Visibility.Collapsed;

			//If not download only, hide the redeem purchase menu item.
			if (uiWrapper.Category == DownloadCategory.DDDownloadOnly)
			{
				((MenuItem)btn.DropDown.Items[1]).Header = Strings.MenuInfoViewRedemptionCode;
				((MenuItem)btn.DropDown.Items[0]).Visibility = Visibility.Visible;
				((MenuItem)btn.DropDown.Items[2]).Visibility = Visibility.Collapsed;
			}
			else
				((MenuItem)btn.DropDown.Items[0]).Visibility = Visibility.Collapsed;

			//Show cancel download option as long as the install hasn't started yet
			if (uiWrapper.State == EntitlementUiState.Downloading || uiWrapper.State == EntitlementUiState.Installing ||
				uiWrapper.State == EntitlementUiState.Paused || uiWrapper.State == EntitlementUiState.Personalizing)
				((MenuItem)btn.DropDown.Items[3]).Visibility = Visibility.Visible;
			else
				((MenuItem)btn.DropDown.Items[3]).Visibility = Visibility.Collapsed;
		}

		private void EntitlementInfoButton_MouseEnter(object sender, MouseEventArgs e)
		{
			DropDownButton btn = (DropDownButton)sender;
			btn.Cursor = Cursors.Hand;
		}

		private void EntitlementInfoButton_MouseLeave(object sender, MouseEventArgs e)
		{
			DropDownButton btn = (DropDownButton)sender;
			btn.Cursor = Cursors.Arrow;
		}

		private void DeliveredTextBlock_MouseEnter(object sender, MouseEventArgs e)
		{
			TextBlock textControl = (TextBlock)sender;
			textControl.Cursor = Cursors.Hand;
		}

		private void DeliveredTextBlock_MouseLeave(object sender, MouseEventArgs e)
		{
			TextBlock textControl = (TextBlock)sender;
			textControl.Cursor = Cursors.Arrow;
		}

		private void ContextMenu_MouseLeave(object sender, MouseEventArgs e)
		{
		}

		private void DownloadButton_Click(object sender, RoutedEventArgs e)
		{
			Button button = (Button)sender;
			// Here the CommandParameter is the entitlement id itself, unlike the menu items, which
			// carry the whole wrapper.
			int uiWrapperID = (int)button.CommandParameter;
			IList<KeyValuePair<int, bool>> ids = new List<KeyValuePair<int, bool>>();
			ids.Add(new KeyValuePair<int, bool>(uiWrapperID, true));
	
			PipeServiceClient.EnableEntitlementsAsync(ids);
		}

		private void DeliveredTextBlock_MouseDown(object sender, MouseButtonEventArgs e)
		{
			TextBlockWithEnt ent = (TextBlockWithEnt)sender;
			EntitlementUiWrapper uiWrapper = ent.Entitlement;
			string redeemCodeURL = string.Empty;
			// Builds the URL the same way as RedeemPurchaseMenuItem_Click, with the same
			// empty-string result when no link instruction is found.
			foreach (DDInstallInstruction installInstruction in uiWrapper.InstallInstructions)
			{
				if (installInstruction.InstructionType == InstructType.WINDOWS_DD_INSTALL_INSTRUCTIONS_LINK)
				{
					redeemCodeURL = installInstruction.InstructionValue.Replace("{$SerialKey}", uiWrapper.LicenseKey);
					break;
				}
			}

			// Used a background worker for launching the key webpage.  Saw in testing that in some environments it does take a few seconds for the help doc to load 
			// (reports were of 4+ second waits).  Important to show to the user that something did happen - and this way the tray app BUSY pointer doesn't
			// occur in windows 7.
			BackgroundWorker bwPage = new BackgroundWorker();
			bwPage.DoWork += FileUtils.LaunchUrl;
			bwPage.RunWorkerAsync(redeemCodeURL);
		}

		private void Window_Closed(object sender, EventArgs e)
		{
			sLog.Info("MainWindow closed event");

			try
			{
				// Don't tie up the pipe when the tray app goes away.

				sLog.Info("Attempting to close WCF connection from main window.");
				// The connection is closed only if it is still open; any error is logged as a
				// warning and closing goes on.
				if (PipeServiceClient.ConnectionIsOpen()) PipeServiceClient.CloseConnection();
				sLog.Info("WCF Connection Closed.");
			}
			catch (Exception ex)
			{
				sLog.WarnFormat("Error closing wcf connection (this is not a big deal): {0}", ex.Message);
			}

			// catch-all - sometimes the tray app stays running in the task manager.
			sLog.Info("Setting app killer timer...");
			// One-shot timer, 5 seconds after close; keeping it in the static field holds it until
			// it fires.
			sAppKillerTimer = new Timer(SelfDestruct, null, TimeSpan.FromSeconds(5), Timeout.InfiniteTimeSpan);
		}

		/// <summary>
		/// Runs on a thread-pool thread if the process is still alive; Environment.Exit(0) ends it
		/// whatever threads are still running.
		/// </summary>
		static void SelfDestruct(object obj)
		{
			sLog.Warn("App has not exited within allotted time; Calling Environment.Exit(0)");
			Environment.Exit(0);
		}
	}
}
