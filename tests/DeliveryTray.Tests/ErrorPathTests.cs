using System.ServiceModel;
using Microsoft.Win32;
using Torritix.Core;
using Torritix.NamedPipe;
using Xunit;

namespace Torritix.Tests
{
    /// <summary>
    /// The failures that Program's start rests on.
    /// </summary>
    public class ErrorPathTests
    {
        [Fact]
        public void NoService_LeavesTheChannelNotOpened()
        {
            using (new StandIn(StandIn.NoPurchases))
            {
                // Rewritten after StandIn is constructed, so the PipeServiceClient created next
                // reads this URL.
                Registry.SetValue(@"HKEY_LOCAL_MACHINE\" + k.RegistryKey, k.ConfigKey.PipeServiceUrl, "net.tcp://127.0.0.1:" + StandIn.FreePorts(1)[0] + "/DeliveryService");

                new PipeServiceClient();

                Assert.NotEqual(CommunicationState.Opened, PipeServiceClient.CommChannelState);
                Assert.False(PipeServiceClient.ConnectionIsOpen());
            }
        }

        [Fact]
        public void UnknownStoredChoice_FallsBackToTheCallersDefault()
        {
            using (new StandIn(StandIn.TwoPurchases))
            {
                StandIn.Connect();
                // The service writes whatever string it gets into the registry, so the value 7 is
                // stored without checking.
                PipeServiceClient.SetAppSetting(k.ConfigKey.UserAgreedToStartDownloading, "7");

                string stored = PipeServiceClient.GetAppSetting(k.ConfigKey.UserAgreedToStartDownloading, "0");

                // Both asserts get back the default they pass in, so the stored 7 matches no
                // UserDownloadChoice value.
                Assert.Equal(UserDownloadChoice.UserUndecided, EnumHelper.FromValue<UserDownloadChoice, int>(int.Parse(stored), UserDownloadChoice.UserUndecided));
                Assert.Equal(UserDownloadChoice.None, EnumHelper.FromValue<UserDownloadChoice, int>(int.Parse(stored), UserDownloadChoice.None));
            }
        }

        [Fact]
        public void MissingSetting_ReadsItsDefault()
        {
            using (new StandIn(StandIn.TwoPurchases))
            {
                StandIn.Connect();

                // Both reads, through the pipe and straight from the registry, return the default
                // passed in.
                Assert.Equal("0", PipeServiceClient.GetAppSetting(k.ConfigKey.IsUpgrading, "0"));
                Assert.Equal("0", RegistryHelper.GetSetting(k.ConfigKey.UserAgreedToStartDownloading, "0"));
            }
        }
    }
}
