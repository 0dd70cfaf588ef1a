using System;

namespace Cyvaza.Licensing
{
    /// <summary>
    /// Builds <see cref="License"/> instances; the factory a storage uses when none is handed in.
    /// </summary>
    public sealed class DefaultLicenseFactory : ILicenseFactory
    {
        public ILicense CreateLicenseFromLicenseText(string licenseText, string serial, ValidationKey key)
        {
            return new License(licenseText, serial, key);
        }

        public ILicense CreateLicenseFromProduct(LicensedProducts product, LicenseProfiles profile, Version version)
        {
            return new License(product, profile, version);
        }

        public ILicense CreateLicenseFromValidationKey(ValidationKey validationKey)
        {
            return new License(validationKey);
        }
    }
}
