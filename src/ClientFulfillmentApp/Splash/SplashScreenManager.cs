using System;
using System.Threading;
using System.Windows.Threading;

namespace Torritix.ClientFulfillmentApp.Splash
{
    public static class SplashScreenManager
    {
        /// <summary>
        /// Shows a SplashScreenWindow on a thread of its own, so that it stays live while the
        /// caller's thread blocks on start-up work.
        /// </summary>
        public static ISplashScreen CreateSplashScreen()
        {
            return new SplashScreen();
        }

        /// <summary>
        /// The splash window with its own STA thread and dispatcher. Every member marshals to that
        /// thread; Dispose closes the window and ends the thread, and later calls do nothing.
        /// </summary>
        private sealed class SplashScreen : ISplashScreen
        {
            private readonly ManualResetEvent shown = new ManualResetEvent(false);
            private SplashScreenWindow window;
            private string message;
            private int progress;
            private bool disposed;

            public SplashScreen()
            {
                var thread = new Thread(() =>
                {
                    window = new SplashScreenWindow();
                    window.Show();
                    shown.Set();
                    Dispatcher.Run();
                });
                thread.CurrentUICulture = Thread.CurrentThread.CurrentUICulture;
                thread.SetApartmentState(ApartmentState.STA);
                thread.IsBackground = true;
                thread.Start();
                shown.WaitOne();
            }

            public string Message
            {
                get { return message; }
                set
                {
                    message = value;
                    Invoke(() => window.Title = value);
                }
            }

            /// <summary>
            /// 0 to 4, shown by the window's progress dots.
            /// </summary>
            public int Progress
            {
                get { return progress; }
                set
                {
                    progress = value;
                    Invoke(() => window.ProgDots.ProgressVal = value);
                }
            }

            /// <summary>
            /// Replaces the window's content with a new instance of objectType.
            /// </summary>
            public void SetContentObject(Type objectType)
            {
                Invoke(() => window.Content = Activator.CreateInstance(objectType));
            }

            public void Dispose()
            {
                Invoke(() =>
                {
                    window.Closed += (s, e) => window.Dispatcher.InvokeShutdown();
                    window.Close();
                });
                disposed = true;
            }

            /// <summary>
            /// Runs the action on the splash thread; once disposed, does nothing.
            /// </summary>
            private void Invoke(Action action)
            {
                if (!disposed)
                    window.Dispatcher.Invoke(action);
            }
        }
    }
}
