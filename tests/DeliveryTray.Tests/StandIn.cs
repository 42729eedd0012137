/*
 * Gives each test its own environment. The constructor saves and clears the product's registry
 * values, writes loopback endpoints on two fresh ports, writes the test's entitlement data to a
 * temp file and starts DeliveryServiceHost on it. Dispose closes the client, stops the host and
 * writes the saved values back. Tests use it in a using block together with Connect and WaitFor,
 * and run one at a time because PipeServiceClient and the registry key are shared by the whole
 * process and machine.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Microsoft.Win32;
using Torritix.Core;
using Torritix.NamedPipe;
using Torritix.Stubs.DeliveryService;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Torritix.Tests
{
    /// <summary>
    /// Points the app's settings at loopback ports and runs the stand-in delivery service in this
    /// process on a data file of the test's own. The product's registry values are put back after.
    /// </summary>
    public sealed class StandIn : IDisposable
    {
        /// <summary>
        /// Two entitlements in ID order. The first ends as Installed and has a license key and an
        /// install link template; the second ends as RebootRequired and names a wallpaper file.
        /// </summary>
        public const string TwoPurchases = @"<Entitlements>
  <Entitlement ID='1' Name='Photo Studio' Category='DDDownloadOnly' TotalPackageBytes='4000' LicenseKey='PS-1' Result='Installed'>
    <InstallInstruction Type='WINDOWS_DD_INSTALL_INSTRUCTIONS_LINK' Value='https://redeem.example/?key={$SerialKey}' />
  </Entitlement>
  <Entitlement ID='2' Name='Security Center' Category='Firmware' TotalPackageBytes='8000' Result='RebootRequired' Wallpaper='C:\wall.jpg' />
</Entitlements>";

        public const string NoPurchases = "<Entitlements />";

        /// <summary>
        /// Every value found under the product key at construction, written back by Dispose.
        /// </summary>
        private readonly Dictionary<string, object> savedSettings = new Dictionary<string, object>();

        /// <summary>
        /// GetTempFileName creates a unique empty file, so each instance has a data file of its
        /// own.
        /// </summary>
        public readonly string DataFile = Path.GetTempFileName();
        public DeliveryServiceHost Host;

        public StandIn(string data)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(k.RegistryKey))
            {
                // Each value is saved and then deleted, so the client sees only the two endpoints
                // written below.
                foreach (string name in key.GetValueNames())
                {
                    savedSettings[name] = key.GetValue(name);
                    key.DeleteValue(name);
                }
                // Two distinct ports: the first for the pipe service URL, the second for the DAWS
                // URL.
                int[] ports = FreePorts(2);
                key.SetValue(k.ConfigKey.PipeServiceUrl, "net.tcp://127.0.0.1:" + ports[0] + "/DeliveryService");
                key.SetValue(k.ConfigKey.DawsUrl, "http://127.0.0.1:" + ports[1] + "/daws/");
            }
            File.WriteAllText(DataFile, data);
            // Created only after the file is written, so the host starts from the test's data.
            Host = new DeliveryServiceHost(DataFile);
        }

        /// <summary>
        /// Connects and initializes the way Program.Main does.
        /// </summary>
        public static void Connect()
        {
            // Constructing the client must already open its channel; Initialize then loads the
            // state and the entitlements.
            var client = new PipeServiceClient();
            Assert.Equal(System.ServiceModel.CommunicationState.Opened, PipeServiceClient.CommChannelState);
            client.Initialize();
        }

        /// <summary>
        /// Loopback ports that were free and distinct a moment ago.
        /// </summary>
        public static int[] FreePorts(int count)
        {
            var listeners = new List<TcpListener>();
            for (int i = 0; i < count; i++)
            {
                // Port 0 lets the OS pick a free port. All listeners stay open until every port is
                // read, so the ports differ, and all are stopped before returning so the services
                // can bind them.
                var listener = new TcpListener(IPAddress.Loopback, 0);
                listener.Start();
                listeners.Add(listener);
            }
            int[] ports = listeners.ConvertAll(listener => ((IPEndPoint)listener.LocalEndpoint).Port).ToArray();
            listeners.ForEach(listener => listener.Stop());
            return ports;
        }

        public static void WaitFor(Func<bool> condition, string what)
        {
            Stopwatch watch = Stopwatch.StartNew();
            // The condition is checked before the first sleep, so a condition that is already true
            // returns at once. Otherwise it is polled every 20 ms, and the test fails after 15
            // seconds.
            while (!condition())
            {
                Assert.True(watch.ElapsedMilliseconds < 15000, "Timed out waiting for " + what);
                Thread.Sleep(20);
            }
        }

        public void Dispose()
        {
            // Closes the static client here too, so a test need not close it itself.
            PipeServiceClient.CloseConnection();
            Host.Dispose();
            File.Delete(DataFile);
            // Deleting the whole tree also removes subkeys that tests added, such as Archive, and
            // false keeps a missing key from throwing. The saved values are then written back into
            // a recreated key.
            Registry.LocalMachine.DeleteSubKeyTree(k.RegistryKey, false);
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(k.RegistryKey))
            {
                foreach (KeyValuePair<string, object> setting in savedSettings) key.SetValue(setting.Key, setting.Value);
            }
        }
    }
}
