using System;
using System.IO;
using System.Net;
using System.Runtime.Serialization.Json;
using System.Threading;
using log4net;
using Torritix.Core.DawsClient;

namespace Torritix.Core
{
    public static class MiscUtils
    {
        private static readonly ILog sLog = Logging.GetClientLogger();

        /// <summary>
        /// Posts the event to the DAWS endpoint named by the DawsUrl setting. With wait false the
        /// post runs on a pool thread and the caller goes on at once. A failed post is only logged.
        /// </summary>
        public static void LogEventToDaws(Event evt, bool wait = false)
        {
            if (wait)
                PostEvent(evt);
            else
                ThreadPool.QueueUserWorkItem(state => PostEvent(evt));
        }

        /// <summary>
        /// Returns once the event is posted, for callers that are about to close.
        /// </summary>
        public static void LogEventToDawsAndWait(Event evt)
        {
            LogEventToDaws(evt, true);
        }

        private static void PostEvent(Event evt)
        {
            string url = RegistryHelper.GetSetting(k.ConfigKey.DawsUrl, k.DefaultDawsUrl);
            try
            {
                var request = (HttpWebRequest)WebRequest.Create(url);
                request.Method = "POST";
                request.ContentType = "application/json";
                request.Timeout = 10000;
                using (Stream body = request.GetRequestStream())
                {
                    new DataContractJsonSerializer(typeof(Event)).WriteObject(body, evt);
                }
                using (request.GetResponse())
                {
                }
            }
            catch (Exception ex)
            {
                sLog.WarnFormat("Could not send DAWS event '{0}' to {1}: {2}", evt.ItemName, url, ex.Message);
            }
        }
    }
}
