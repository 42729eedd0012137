/*
 * Shows progress as a row of four dots, r1 to r4, where finished steps are solid and the current
 * step pulses. Setting ProgressVal runs the static change callback, which passes the new value to
 * SetProgressVal. That method reuses the single "PulseDot" storyboard resource, pointing it at
 * each earlier dot to stop it and make it fully opaque, then at the current dot to start its
 * pulse. For example, 2 leaves r1 and r2 solid, pulses r3 and leaves r4 alone. A value of 4 leaves
 * all four solid with none pulsing, and values outside 0 to 4 change nothing.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace Torritix.ClientFulfillmentApp
{
	public partial class ProgressDots : UserControl
	{
		public int ProgressVal
		{
			get { return (int)GetValue(ProgressValProperty); }
			set { SetValue(ProgressValProperty, value); }
		}

		#region Statics
		/// <summary>
		/// The default is 0, and the callback runs only when the value changes, so setting 0 again
		/// does not restart the pulse on r1.
		/// </summary>
		public static readonly DependencyProperty ProgressValProperty =
			DependencyProperty.Register("ProgressVal",
			typeof(int), typeof(ProgressDots),
			new UIPropertyMetadata(0, OnProgressValChanged));

		private static void OnProgressValChanged(
			DependencyObject source,
			DependencyPropertyChangedEventArgs e)
		{
			ProgressDots ctrl = source as ProgressDots;
			int newVal = (int)e.NewValue;
			ctrl.SetProgressVal(newVal);
		}
		#endregion

		public void SetProgressVal(int val)
		{
			// One storyboard is shared by all dots, so each Stop or Begin must come right after
			// the SetTarget that picks the dot it should act on.
			Storyboard sb = this.FindResource("PulseDot") as Storyboard;
			switch (val)
			{
				case 0:
					Storyboard.SetTarget(sb, r1);
					sb.Begin();
					break;
				case 1:
					Storyboard.SetTarget(sb, r1);
					sb.Stop();
					// Opacity is set after Stop so a finished dot is drawn solid rather than at
					// whatever level the pulse had reached.
					r1.Opacity = 1;

					Storyboard.SetTarget(sb, r2);
					sb.Begin();
					break;
				case 2:
					Storyboard.SetTarget(sb, r1);
					sb.Stop();
					Storyboard.SetTarget(sb, r2);
					sb.Stop();
					r1.Opacity = 1;
					r2.Opacity = 1;

					Storyboard.SetTarget(sb, r3);
					sb.Begin();
					break;
				case 3:
					Storyboard.SetTarget(sb, r1);
					sb.Stop();
					Storyboard.SetTarget(sb, r2);
					sb.Stop();
					Storyboard.SetTarget(sb, r3);
					sb.Stop();
					r1.Opacity = 1;
					r2.Opacity = 1;
					r3.Opacity = 1;

					Storyboard.SetTarget(sb, r4);
					sb.Begin();
					break;
				case 4:
					Storyboard.SetTarget(sb, r1);
					sb.Stop();
					Storyboard.SetTarget(sb, r2);
					sb.Stop();
					Storyboard.SetTarget(sb, r3);
					sb.Stop();
					Storyboard.SetTarget(sb, r4);
					sb.Stop();
					r1.Opacity = 1;
					r2.Opacity = 1;
					r3.Opacity = 1;
					r4.Opacity = 1;
					break;
			}
		}
		 

		public ProgressDots()
		{
			this.InitializeComponent();
			
		}

		void UserControl_Loaded(object sender, RoutedEventArgs e)
		{
		}
	}
}
