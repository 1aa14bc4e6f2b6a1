using System.ServiceModel;
using System.Threading.Tasks;
using Xunit;

namespace Microsoft.Crm.Sdk.Samples
{
    public class LicenseServiceTests
    {
        [Fact]
        public async Task CallsThroughTheContractComeBackRefused()
        {
            string address = LicenseServiceStandIn.FreeLoopbackAddress();
            using (new LicenseServiceStandIn(address))
            {
                ChannelFactory<DCRMPluginLicenseIService> factory = new ChannelFactory<DCRMPluginLicenseIService>(new BasicHttpBinding(), new EndpointAddress(address));
                DCRMPluginLicenseIService licenseservice = factory.CreateChannel();

                FaultException refused = Assert.Throws<FaultException>(() => licenseservice.GetLicenseKey("Ada", "Lovelace", "ada@contoso.com", "contoso", "dynamiccrm-custom-auto-numbering", "trial", "zone1"));
                Assert.StartsWith("GetLicenseKey refused", refused.Message);
                refused = await Assert.ThrowsAsync<FaultException>(() => licenseservice.AddPluginLicenseKeyAsync("", "", "zone1"));
                Assert.StartsWith("AddPluginLicenseKey refused", refused.Message);
                // Abort drops the channel before the using block closes the listener.
                factory.Abort();
            }
        }
    }
}
