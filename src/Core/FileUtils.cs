using System;
using System.ComponentModel;
using System.Diagnostics;
using log4net;

namespace Torritix.Core
{
    /// <summary>
    /// DoWorkEventHandlers for a BackgroundWorker, since opening a browser can take seconds.
    /// </summary>
    public static class FileUtils
    {
        private static readonly ILog sLog = Logging.GetClientLogger();

        /// <summary>
        /// Opens the help document. Also called directly, with null arguments.
        /// </summary>
        public static void DisplayHelp(object sender, DoWorkEventArgs e)
        {
            OpenUrl(k.HelpUrl);
        }

        /// <summary>
        /// Opens the URL passed as the worker's argument.
        /// </summary>
        public static void LaunchUrl(object sender, DoWorkEventArgs e)
        {
            OpenUrl((string)e.Argument);
        }

        private static void OpenUrl(string url)
        {
            try
            {
                sLog.InfoFormat("Opening {0}", url);
                Process.Start(url);
            }
            catch (Exception ex)
            {
                sLog.Error("Error opening " + url, ex);
            }
        }
    }
}
