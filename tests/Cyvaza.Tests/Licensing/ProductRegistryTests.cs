using System;
using Cyvaza.Licensing;
using Microsoft.Win32;
using Xunit;

namespace Cyvaza.Tests.Licensing
{
    public class ProductRegistryTests
    {
        [Theory]
        [InlineData(LicensedProducts.Genesis, LicenseProfiles.Normal, "10.2")]
        [InlineData(LicensedProducts.FoodProcessor, LicenseProfiles.Demo, "9.0")]
        [InlineData(LicensedProducts.Security, LicenseProfiles.Normal, "3.1")]
        public void KeyForProductProfileAndVersionMapsBack(LicensedProducts product, LicenseProfiles profile, string version)
        {
            var key = ProductRegistry.GetKeyForProduct(product, profile, Version.Parse(version));

            Assert.NotNull(key);
            Assert.Equal(product, ProductRegistry.GetProductFromKey(key));
            Assert.Equal(profile, ProductRegistry.GetProfileFromKey(key));
        }

        [Theory]
        [InlineData("9.0", true)]
        [InlineData("11.9", true)]
        [InlineData("8.5", false)]
        [InlineData("12.0", false)]
        public void VersionRange(string version, bool covered)
        {
            if (covered)
                Assert.NotNull(ProductRegistry.GetKeyForProduct(LicensedProducts.Genesis, LicenseProfiles.Normal, Version.Parse(version)));
            else
                Assert.Throws<InvalidOperationException>(() => ProductRegistry.GetKeyForProduct(LicensedProducts.Genesis, LicenseProfiles.Normal, Version.Parse(version)));
        }

        [Fact]
        public void ProductNameSettingsFileAndRegistryLocation()
        {
            Assert.Equal(LicensedProducts.FoodProcessor, ProductRegistry.GetProductFromName(" genesisfoodprocessor "));
            Assert.Null(ProductRegistry.GetProductFromName("NoSuchProduct"));
            Assert.Equal(LicensedProducts.Genesis, ProductRegistry.GetProductFromProjectFile(@"C:\src\GenesisDietetics\GenesisDietetics.ProductKeys.csproj"));
            Assert.Equal(LicensedProducts.FoodProcessor, ProductRegistry.GetProductFromProjectFile("/src/GENESISFOODPROCESSOR.productkeys.CSPROJ"));
            Assert.Throws<ArgumentException>(() => ProductRegistry.GetProductFromProjectFile(@"C:\src\Other.csproj"));
            Assert.Equal(@"GenesisDietetics\settings\DemoServerSettings.cs",
                ProductRegistry.GetServerSettingsFileForProduct(LicensedProducts.Genesis, LicenseProfiles.Demo, new Version(10, 0)));
            Assert.Equal(new Version(11, ushort.MaxValue, 0, 0), ProductRegistry.GetHighestMajorVersionForProduct(LicensedProducts.Genesis));

            var storage = ProductRegistry.GetDefaultRegistryStorage(LicensedProducts.Genesis, RegistryHive.CurrentUser);
            Assert.Equal(@"SOFTWARE\CYVAZA Research\GenesisDM/LicenseData", storage.RegistryKey);
            Assert.Equal(new[] { Registry.CurrentUser }, storage.Hives);
        }
    }
}
