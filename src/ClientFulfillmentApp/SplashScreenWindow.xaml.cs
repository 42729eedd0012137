using System;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;


namespace Torritix.ClientFulfillmentApp
{
	public partial class SplashScreenWindow : Window
	{
		/// <summary>
		/// Stays false until the fade-out storyboard completes, and lets the second Close go
		/// through.
		/// </summary>
		private bool fadedOut;

		public SplashScreenWindow()
		{
			this.InitializeComponent();
		}

		private void Window_Loaded(object sender, RoutedEventArgs e)
		{
			var ver = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
			VersionText.Text = "v" + ver.Major  + "." + ver.Minor;

            AppName.Text = Core.Localization.Strings.ApplicationName;

			DoFadeIn();
		}

		void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			// The first close waits for the fade-out, which closes the window again when it ends.
			if (fadedOut) return;
			e.Cancel = true;
			DoFadeOut();
		}

		public void DoFadeIn()
		{
			Storyboard sb = this.FindResource("FadeInStoryboard") as Storyboard;
			Storyboard.SetTarget(sb, this);
			sb.Begin();
		}

		public void DoFadeOut()
		{
			Storyboard sb = this.FindResource("FadeOutStoryboard") as Storyboard;
			Storyboard.SetTarget(sb, this);
			// The flag is set before Close so Window_Closing does not cancel again and restart the
			// fade.
			sb.Completed += (s, e) => { fadedOut = true; Close(); };
			sb.Begin();
		}
	}
}
