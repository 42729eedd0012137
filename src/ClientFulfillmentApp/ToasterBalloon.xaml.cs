/*
 * Custom balloon content shown by an H.NotifyIcon TaskbarIcon, with Message, BalloonTitle and
 * BalloonIcon as empty-default dependency properties for its XAML to bind. The constructor
 * registers for the icon's balloon-closing routed event. When that event fires, the isClosing and
 * isClosed flags latch to true, and hovering no longer resets the close timer. After the fade-out,
 * OnFadeOutCompleted closes the hosting popup. The close image and clicks almost anywhere ask the
 * parent TaskbarIcon to close the balloon; a general click first invokes OnToasterClicked.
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
using Torritix.CDA.DigitalFulfillment.Contracts;

namespace Torritix.ClientFulfillmentApp
{
    /// <summary>
    /// Interaction logic for ToasterBalloon.xaml
    /// </summary>
    public partial class ToasterBalloon : UserControl
    {
        #region Public Properties

        public static readonly DependencyProperty MessageProperty =
             DependencyProperty.Register("Message", typeof(string), typeof(ToasterBalloon),
             new FrameworkPropertyMetadata(""));

        public static readonly DependencyProperty BalloonTitleProperty =
             DependencyProperty.Register("BalloonTitle", typeof(string), typeof(ToasterBalloon),
             new FrameworkPropertyMetadata(""));

        public static readonly DependencyProperty BalloonIconProperty =
             DependencyProperty.Register("BalloonIcon", typeof(string), typeof(ToasterBalloon),
             new FrameworkPropertyMetadata(""));
        public delegate void ToasterClickedDelegate();
        /// <summary>
        /// A public delegate field, so any holder can assign or replace it. While it is null,
        /// clicks only close the balloon.
        /// </summary>
        public ToasterClickedDelegate OnToasterClicked;

        /// <summary>
        /// The null check means that invoking with no handler assigned is a no-op rather than a
        /// NullReferenceException.
        /// </summary>
        public void ToasterClicked()
        {
            if (OnToasterClicked != null)
                OnToasterClicked();
        }

        /// <summary>
        /// Both flags only ever go from false to true here; nothing in this class resets them.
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

        public ToasterBalloon()
        {
            this.InitializeComponent();

            // Mirrors the layout for right-to-left UI cultures; it is read once, at construction.
            if (System.Threading.Thread.CurrentThread.CurrentUICulture.TextInfo.IsRightToLeft)
                this.FlowDirection = FlowDirection.RightToLeft;

            // Subscribe to balloon's closing event
            TaskbarIcon.AddBalloonClosingHandler(this, OnBalloonClosing);
        }

        private void OnBalloonClosing(object sender, RoutedEventArgs e)
        {
            e.Handled = true; //suppresses taskbar icon image balloon events
            // Once set, this stops grid_MouseEnter from resetting the close timer while the
            // balloon fades out.
            isClosing = true;
            isClosed = true;
            return;
        }

        private void imgClose_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Closing goes through the owning TaskbarIcon rather than the popup, so the closing
            // event and fade-out run first.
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
            // Restarts the icon's close countdown each time the pointer enters, so hovering keeps
            // the balloon up.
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
            // The click callback runs before the close request.
            ToasterClicked();
            TaskbarIcon tb = TaskbarIcon.GetParentTaskbarIcon(this);
            tb.CloseBalloon();
        }
    }
}
