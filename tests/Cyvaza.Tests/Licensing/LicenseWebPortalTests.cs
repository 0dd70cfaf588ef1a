using System;
using System.Threading.Tasks;
using Cyvaza.Licensing;
using Xunit;
using static Cyvaza.Tests.Licensing.LicensingTestData;

namespace Cyvaza.Tests.Licensing
{
    public class LicenseWebPortalTests
    {
        [Fact]
        public async Task PortalQueriesEndAtTheCallerCheck()
        {
            using (var license = new License(Serial, GenesisKey))
            {
                Assert.Null(await license.GetActivationsPerformedAsync());
                Assert.Null(await license.GetActivationsRemainingAsync());
                Assert.Null(await license.GetActivationsTotalAsync());
                Assert.Null(await license.GetPrioritySupportExpirationDateAsync());
                Assert.Null(await license.GetIsSubscriptionAutoRenewAsync());
                AssertRefusedByVerifyCaller(await Record.ExceptionAsync(() => license.IsSerialValidForCustomerAsync("12345")));
                AssertRefusedByVerifyCaller(Record.Exception(() => license.LicenseWebActivationsUrl));
            }
        }

        [Fact]
        public async Task OfflineLicenceAnswersActivationCountsWithoutThePortal()
        {
            using (var license = new License(LicenseText, GenesisKey))
            {
                Assert.Equal(LicenseTypes.Offline, license.LicenseType);
                Assert.Equal((short?)1, await license.GetActivationsPerformedAsync());
                Assert.Equal((short?)0, await license.GetActivationsRemainingAsync());
                Assert.Equal((short?)1, await license.GetActivationsTotalAsync());
            }
        }
    }
}
