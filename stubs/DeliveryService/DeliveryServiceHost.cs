// STAND-IN host for the Windows delivery service: see DeliveryService.cs. It serves the service
// at the tray app's PipeServiceUrl setting and, when the DawsUrl setting is a loopback http://
// address, receives the tray app's analytics (DAWS) events there and records them.
using System;
using System.Collections.Generic;
using System.Net;
using System.Runtime.Serialization.Json;
using System.ServiceModel;
using System.Threading;
using Torritix.Core;
using Torritix.Core.DawsClient;
using Torritix.Core.Service;
using Torritix.NamedPipe;

namespace Torritix.Stubs.DeliveryService
{
    public class DeliveryServiceHost : IDisposable
    {
        private readonly ServiceHost host;
        private readonly HttpListener dawsListener;
        private readonly List<Event> dawsEvents = new List<Event>();

        public DeliveryService Service { get; private set; }

        /// <summary>
        /// Opens the service at the PipeServiceUrl setting, then loads dataFile.
        /// </summary>
        public DeliveryServiceHost(string dataFile)
        {
            string url = RegistryHelper.GetSetting(k.ConfigKey.PipeServiceUrl, k.DefaultPipeServiceUrl);
            Service = new DeliveryService(dataFile);
            host = new ServiceHost(Service);
            host.AddServiceEndpoint(typeof(IPipeService), PipeServiceClient.CreateBinding(url), url);
            host.Open();
            Console.WriteLine("Delivery service listening at {0}", url);

            string dawsUrl = RegistryHelper.GetSetting(k.ConfigKey.DawsUrl, k.DefaultDawsUrl);
            Uri daws = new Uri(dawsUrl);
            if (daws.Scheme == Uri.UriSchemeHttp && daws.IsLoopback)
            {
                dawsListener = new HttpListener();
                dawsListener.Prefixes.Add(dawsUrl.EndsWith("/") ? dawsUrl : dawsUrl + "/");
                dawsListener.Start();
                new Thread(ReceiveDawsEvents) { IsBackground = true }.Start();
                Console.WriteLine("Receiving DAWS events at {0}", dawsUrl);
            }

            Service.Load();
        }

        /// <summary>
        /// The DAWS events received so far, oldest first.
        /// </summary>
        public List<Event> DawsEvents
        {
            get
            {
                lock (dawsEvents)
                {
                    return new List<Event>(dawsEvents);
                }
            }
        }

        private void ReceiveDawsEvents()
        {
            var serializer = new DataContractJsonSerializer(typeof(Event));
            while (dawsListener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = dawsListener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                try
                {
                    var evt = (Event)serializer.ReadObject(context.Request.InputStream);
                    lock (dawsEvents)
                    {
                        dawsEvents.Add(evt);
                    }
                    Console.WriteLine("DAWS event: {0} {1}", evt.EventType, evt.ItemName);
                    context.Response.StatusCode = 200;
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Bad DAWS event: {0}", ex.Message);
                    context.Response.StatusCode = 400;
                }
                context.Response.Close();
            }
        }

        /// <summary>
        /// Tells the tray apps to shut down, then stops listening.
        /// </summary>
        public void Dispose()
        {
            Service.Dispose();
            if (dawsListener != null) dawsListener.Close();
            try
            {
                host.Close(TimeSpan.FromSeconds(2));
            }
            catch (Exception)
            {
                host.Abort();
            }
        }
    }
}
