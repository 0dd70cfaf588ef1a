using System;
using Cyvaza.Licensing;
using Cyvaza.Licensing.Config;
using Xunit;

namespace Cyvaza.Tests.Licensing
{
    public class LicensingMachineTests
    {
        [Fact]
        public void ConfiguredMachineIdFallsBackToTheUserDomainWithoutNetapi()
        {
            // Default settings: AutoSelect, no explicit id; off Azure and IIS that is the standard local id.
            var id = LicensingConfig.Current().GetMachineUniqueId();

            Assert.Equal(MachineUniqueIdProvider.GetStandardLocal(), id);
            Assert.Equal(32, id.GetBytes().Length);
            Assert.Equal(id, new MachineUniqueId(id.ToString()));
        }

        [Fact]
        public void EachProviderMethodGivesItsOwnId()
        {
            var local = MachineUniqueIdProvider.GetStandardLocal();

            Assert.NotEqual(local, MachineUniqueIdProvider.GetPerDomain());
            Assert.NotEqual(local, MachineUniqueIdProvider.GetForIisAppPool());
            Assert.Throws<ArgumentException>(() => new MachineUniqueId("not base64!"));
        }
    }
}
