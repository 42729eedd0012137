/*
 * Draws four dots, r1 to r4, over a progress bar to mark which step is current. Setting
 * ProgressVal, a dependency property whose default is 0, runs OnProgressValChanged, which hands
 * the new value to SetProgressVal. There, dots for earlier steps are made solid and the current
 * dot pulses using the "PulseDot" storyboard resource. Values outside 0 to 4 leave the dots as
 * they are.
 */
using System.Windows;
using System.Windows.Controls;

namespace Torritix.Evrovex.ClientFulfillmentApp {
    using System.Windows.Controls;
    using System.Windows.Media.Animation;
    
    
    /// <summary>
    /// This control is used to add a row of dots on top of the progress bar on the fulfillment detail window.
    /// </summary>
    public partial class ProgressDots : UserControl {
        
        /// <summary>
        /// This bind the progress value.
        /// </summary>
        public static readonly DependencyProperty ProgressValProperty = DependencyProperty.Register("ProgressVal", typeof(int), typeof(ProgressDots), new UIPropertyMetadata(0, OnProgressValChanged));

        /// <summary>
        /// This is the progess value from 0 to 4.
        /// </summary>
        public int ProgressVal {
            get { return (int)GetValue(ProgressValProperty); }
            set { SetValue(ProgressValProperty, value); }
        }

        /// <summary>
        /// WPF runs this only when the value actually changes, so the default of 0 never reaches
        /// it; r1 pulses only after ProgressVal is set to some value and then back to 0.
        /// </summary>
        private static void OnProgressValChanged(DependencyObject source, DependencyPropertyChangedEventArgs e) {
            ProgressDots pd = source as ProgressDots;
            int progressValue = (int)e.NewValue;
            pd.SetProgressVal(progressValue);        
        }

        /// <summary>
        /// This sets the progess dots.
        /// </summary>
        /// <param name="val">progress value.</param>
        public void SetProgressVal(int val) {
            // One storyboard object serves every dot, so each Stop or Begin comes right after a
            // SetTarget that names the dot it is meant for.
            Storyboard sb = FindResource("PulseDot") as Storyboard;

            switch (val) {
                case 0:
                    Storyboard.SetTarget(sb, this.r1);
                    sb.Begin();
                    break;

                // Each higher case first stops the pulse on every earlier dot, then makes those
                // dots solid, then starts the pulse on the next dot, so going from 1 to 3 leaves
                // r1 to r3 solid and r4 pulsing.
                case 1:
                    Storyboard.SetTarget(sb, this.r1);
                    sb.Stop();
                    // Opacity is set after Stop so the dot is left fully solid.
                    this.r1.Opacity = 1;
                    Storyboard.SetTarget(sb, this.r2);
                    sb.Begin();
                    break;

                case 2:
                    Storyboard.SetTarget(sb, this.r1);
                    sb.Stop();
                    Storyboard.SetTarget(sb, this.r2);
                    sb.Stop();
                    this.r1.Opacity = 1;
                    this.r2.Opacity = 1;
                    Storyboard.SetTarget(sb, this.r3);
                    sb.Begin();
                    break;

                case 3:
                    Storyboard.SetTarget(sb, this.r1);
                    sb.Stop();
                    Storyboard.SetTarget(sb, this.r2);
                    sb.Stop();
                    Storyboard.SetTarget(sb, this.r3);
                    sb.Stop();
                    this.r1.Opacity = 1;
                    this.r2.Opacity = 1;
                    this.r3.Opacity = 1;
                    Storyboard.SetTarget(sb, this.r4);
                    sb.Begin();
                    break;

                // At 4 every dot is solid and no dot pulses.
                case 4:
                    Storyboard.SetTarget(sb, this.r1);
                    sb.Stop();
                    Storyboard.SetTarget(sb, this.r2);
                    sb.Stop();
                    Storyboard.SetTarget(sb, this.r3);
                    sb.Stop();
                    Storyboard.SetTarget(sb, this.r4);
                    sb.Stop();
                    this.r1.Opacity = 1;
                    this.r2.Opacity = 1;
                    this.r3.Opacity = 1;
                    this.r4.Opacity = 1;
                    break;
            }
        }

        /// <summary>
        /// ProgressDots constructor.
        /// </summary>
        public ProgressDots() {
            InitializeComponent();
        }

        void UserControl_Loaded(object sender, RoutedEventArgs e) {

        }
    }
}
