using System;
using System.IO;
using Cyvaza.Licensing;
using Microsoft.Win32;
using Xunit;
using static Cyvaza.Tests.Licensing.LicensingTestData;

namespace Cyvaza.Tests.Licensing
{
    public class LicenseStorageTests
    {
        [Fact]
        public void FileStorageSavesLoadsAndRemoves()
        {
            var path = Path.Combine(Path.GetTempPath(), "cyvaza-licence-" + Guid.NewGuid() + ".lic");
            using (var license = new License(LicenseText, GenesisKey))
                Assert.True(license.SaveToFile(path));

            var storage = new FileLicenseStorage(path);
            var loaded = storage.Load();

            Assert.Equal(LicenseText, loaded.LicenseText);
            Assert.Equal(GenesisKey, loaded.ValidationKey);
            Assert.Equal(LicensedProducts.Genesis, loaded.ForProduct);
            Assert.False(loaded.IsValid());
            Assert.True(storage.Remove());
            Assert.Null(storage.Load());
        }

        [Fact]
        public void StreamStorageKeepsOnlyTheLastSaveAndRemoves()
        {
            var storage = new StreamLicenseStorage();
            using (var first = new License(LicenseText, GenesisKey))
                storage.Save(first);
            using (var second = new License(LicenseText + "AB", GenesisKey))
                storage.Save(second);

            Assert.Equal(LicenseText + "AB", storage.Load().LicenseText);
            Assert.True(storage.Remove());
            Assert.Null(storage.Load());
        }

        [Fact]
        public void RegistryStorageSavesLoadsAndRemoves()
        {
            var subKey = @"Software\CyvazaTests\" + Guid.NewGuid().ToString("N");
            var key = @"CurrentUser\" + subKey;
            using (var license = new License(LicenseText, GenesisKey))
                Assert.True(license.SaveToRegistry(key));

            var storage = new RegistryLicenseStorage(key, false);
            Assert.Equal(LicenseText, storage.Load().LicenseText);
            Assert.True(storage.Remove());
            Assert.Null(storage.Load());
            Registry.CurrentUser.DeleteSubKeyTree(subKey, false);
        }

        [Fact]
        public void SerialWithoutLicenceTextIsNotSaved()
        {
            var storage = new StreamLicenseStorage();
            using (var license = new License(Serial, GenesisKey))
                Assert.False(license.Save(storage));
            Assert.Throws<ArgumentNullException>(() => storage.Save(null));
        }
    }
}
