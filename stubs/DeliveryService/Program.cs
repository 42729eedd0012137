// STAND-IN for the Windows delivery service: a console program that hosts DeliveryService at the
// PipeServiceUrl setting until Ctrl+C. Usage: DeliveryService.exe [data file], by default the
// entitlements.xml beside it.
using System;
using System.IO;
using System.Threading;

namespace Torritix.Stubs.DeliveryService
{
    static class Program
    {
        static void Main(string[] args)
        {
            string dataFile = args.Length > 0 ? args[0] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "entitlements.xml");
            var stop = new ManualResetEvent(false);
            Console.CancelKeyPress += (sender, e) =>
            {
                e.Cancel = true;
                stop.Set();
            };

            using (new DeliveryServiceHost(dataFile))
            {
                Console.WriteLine("Press Ctrl+C to stop.");
                stop.WaitOne();
            }
        }
    }
}
