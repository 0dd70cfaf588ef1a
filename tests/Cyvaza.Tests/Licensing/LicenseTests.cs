using System;
using Cyvaza.Licensing;
using Xunit;
using static Cyvaza.Tests.Licensing.LicensingTestData;

namespace Cyvaza.Tests.Licensing
{
    public class LicenseTests
    {
        [Fact]
        public void SerialIsRefusedByTheActivationService()
        {
            using (var license = new License(LicensedProducts.Genesis, LicenseProfiles.Normal, new Version(10, 0)))
            {
                license.SetLicenseTextOrSerial(Serial);

                Assert.Throws<SerialValidationFailedException>(() => license.IsValid());
                Assert.Equal(InvalidStatus.ActivationFailed, license.InvalidStatus);
                Assert.False(license.IsValid());
                Assert.Equal(LicensedProducts.Genesis, license.ForProduct);
                Assert.Equal(Serial, license.Serial);
            }
            // Licence text with its serial: the text's own serial must match, and unverified text has none.
            Assert.Throws<LicenseStorageException>(() => new License(LicenseText, Serial, GenesisKey));
        }

        [Theory]
        [InlineData("ABCDE-12345-FGHIJ-67890-KLMNO-PQRZ", true)]      // 34 characters
        [InlineData("ABCDE-12345-FGHIJ-67890-KLMNO-PQRSTUVWZ", true)] // 39 characters
        [InlineData("ABCDE-12345-FGHIJ-67890-KLMNO-PQRSTUVWXZ", false)] // 40 characters
        [InlineData("ABCDE-12345-FGHIJ-67890-KLMNO-Z", false)]       // 31 characters
        [InlineData("  abcde-12345-fghij-67890-klmno-pqrz  ", true)] // trimmed, lower-case z
        [InlineData("ABCDE-12345-FGHIJ-67890-KLMNO-PQRY", false)]    // no trailing Z
        [InlineData("   ", false)]
        public void SerialFormat(string value, bool isSerial)
        {
            Assert.Equal(isSerial, License.IsSerial(value));
        }

        [Theory]
        [InlineData("ABCDE-12345-FGHIJ-67890-KLMNO-PQ?9Z", InvalidStatus.SerialCodeMalformed, typeof(InvalidOperationException))]
        [InlineData(LicenseText, InvalidStatus.CryptographicValidationFailed, null)]
        public void StatusTranslation(string serialOrText, InvalidStatus expected, Type thrown)
        {
            using (var license = new License(serialOrText, GenesisKey))
            {
                if (thrown != null)
                    Assert.Throws(thrown, () => license.IsValid());
                Assert.Equal(expected, license.InvalidStatus);
                Assert.False(license.IsValidWithFeature(FeatureDomain.UnitedStates, FeatureName.StandardLabel));
                Assert.False(license.IsValidWithFeatures(new FeatureSet()));
                Assert.False(license.IsFeaturePresent(FeatureDomain.Canada, FeatureName.DataLink));
            }
        }

        [Theory]
        [InlineData("short")]
        [InlineData("   ")]
        public void TooShortOrEmptyInputIsRejected(string value)
        {
            using (var license = new License(GenesisKey))
                Assert.Throws<ArgumentException>(() => license.SetLicenseTextOrSerial(value));
        }

        [Fact]
        public void CustomerNumberAndVersionRangeStandBehindTheLicenceCheck()
        {
            using (var license = new License(LicenseText, GenesisKey))
            {
                license.CustomerNumber = " 12345 ";

                Assert.Equal("12345", license.CustomerNumber);
                Assert.Equal(new Version(9, 0), license.MinVersion);
                Assert.Equal(new Version(11, ushort.MaxValue), license.MaxVersion);
                Assert.False(license.IsValidWithUserData("12345", new Version(10, 0)));
                Assert.Equal(InvalidStatus.CryptographicValidationFailed, license.InvalidStatus);
                Assert.Throws<ArgumentNullException>(() => license.IsValidWithUserData(null, new Version(10, 0)));
            }
        }

        [Fact]
        public void ActivationServerUpdateAndServiceStateAreRefused()
        {
            using (var license = new License(Serial, GenesisKey))
            {
                Assert.True(license.IsLicenseDisabledInService);
                Assert.False(license.UpdateFromActivationServer());
                Assert.False(license.RecordUsage());
            }
        }
    }
}
