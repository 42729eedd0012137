/*
 * Tray balloon content that offers a reboot choice. Like ToasterBalloon, it binds Message,
 * BalloonTitle and BalloonIcon and latches isClosing and isClosed on the icon's balloon-closing
 * event. After that event, hovering stops resetting the close timer, and the hosting popup closes
 * once the fade-out completes. Reboot now calls PipeServiceClient.RebootMachine and leaves the
 * balloon open. Reboot later and the close image both invoke OnRebootLaterClicked and then close
 * the balloon. A click elsewhere only invokes OnToasterClicked and does not close it.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Torritix.NamedPipe;
using Torritix.Core;
using H.NotifyIcon;

namespace Torritix.ClientFulfillmentApp
{
    /// <summary>
    /// Interaction logic for ToasterBalloonAllDone.xaml
    /// </summary>
    public partial class ToasterBalloonAllDone : UserControl
    {
        #region Public Properties

        public static readonly DependencyProperty MessageProperty =
             DependencyProperty.Register("Message", typeof(string), typeof(ToasterBalloonAllDone),
             new FrameworkPropertyMetadata(""));

        public static readonly DependencyProperty BalloonTitleProperty =
             DependencyProperty.Register("BalloonTitle", typeof(string), typeof(ToasterBalloonAllDone),
             new FrameworkPropertyMetadata(""));

        public static readonly DependencyProperty BalloonIconProperty =
             DependencyProperty.Register("BalloonIcon", typeof(string), typeof(ToasterBalloonAllDone),
             new FrameworkPropertyMetadata(""));
        public delegate void ToasterClickedDelegate();
        /// <summary>
        /// Both callbacks are public fields that may be null, and each is null-checked before it is
        /// invoked.
        /// </summary>
        public ToasterClickedDelegate OnToasterClicked;

        public ToasterClickedDelegate OnRebootLaterClicked;

        /// <summary>
        /// Unlike ToasterBalloon, this is private, so only this balloon's own click handlers can
        /// raise it.
        /// </summary>
        private void ToasterClicked()
        {
            if (OnToasterClicked != null)
                OnToasterClicked();
        }
        private void RebootLaterClicked()
        {
            if (OnRebootLaterClicked != null)
                OnRebootLaterClicked();
        }

        /// <summary>
        /// These only ever change from false to true; nothing here resets them.
        /// </summary>
        private bool isClosing = false;
        private bool isClosed = false;
        public bool IsClosed 
        { 
            get
            {
                return isClosed;
            }
        }
        #endregion

        #region Properties

        public string Message
        {
            get { return (string)GetValue(MessageProperty); }
            set { SetValue(MessageProperty, value); }
        }

        public string BalloonTitle
        {
            get { return (string)GetValue(BalloonTitleProperty); }
            set { SetValue(BalloonTitleProperty, value); }
        }

        public string BalloonIcon
        {
            get { return (string)GetValue(BalloonIconProperty); }
            set { SetValue(BalloonIconProperty, value); }
        }

        #endregion

        public ToasterBalloonAllDone()
        {
            this.InitializeComponent();

            // Mirrors the layout for right-to-left UI cultures, checked once when the control is
            // built.
            if (System.Threading.Thread.CurrentThread.CurrentUICulture.TextInfo.IsRightToLeft)
                this.FlowDirection = FlowDirection.RightToLeft;

            // Subscribe to balloon's closing event
            TaskbarIcon.AddBalloonClosingHandler(this, OnBalloonClosing);
        }

        private void OnBalloonClosing(object sender, RoutedEventArgs e)
        {
            e.Handled = true; //suppresses taskbar icon image balloon events
            // From here on, grid_MouseEnter returns early, so the fade-out is not interrupted by a
            // timer reset.
            isClosing = true;
            isClosed = true;
            return;
        }

        private void imgClose_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Dismissing with the close image is reported the same way as the reboot-later button.
            RebootLaterClicked();
            TaskbarIcon tb = TaskbarIcon.GetParentTaskbarIcon(this);
            tb.CloseBalloon();
        }

        private void grid_MouseEnter(object sender, MouseEventArgs e)
        {
            //if we're already running the fade-out storyboard, don't restart the close timer
            if (isClosing)
                return;
                
            //the tray icon assigned this attached property to simplify access
            TaskbarIcon taskbarIcon = TaskbarIcon.GetParentTaskbarIcon(this);
            // Restarts the icon's auto-close countdown whenever the pointer enters while the
            // balloon is still open.
            taskbarIcon.ResetBalloonCloseTimer();
        }

        //closes the popup once the fade-out animation completed
        //the animation was triggered in XAML through the attached BalloonClosing event
        private void OnFadeOutCompleted(object sender, EventArgs e)
        {
            // Assumes the direct parent is a Popup; any other parent makes this cast throw.
            Popup pp = (Popup)this.Parent;
            pp.IsOpen = false;
        }

        private void AlmostAnywhere_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Only the callback runs; no CloseBalloon call follows, so the balloon stays until it
            // times out or a button closes it.
            ToasterClicked();
        }

        private void RebootNowButton_Click(object sender, RoutedEventArgs e)
        {
            // Neither callback runs, and the balloon is not closed here; what follows depends on
            // PipeServiceClient.RebootMachine.
            PipeServiceClient.RebootMachine();
        }

        private void RebootLaterButton_Click(object sender, RoutedEventArgs e)
        {
            // The callback runs before the close request, while the balloon is still shown.
            RebootLaterClicked();
            TaskbarIcon tb = TaskbarIcon.GetParentTaskbarIcon(this);
            tb.CloseBalloon();
        }
    }
}
