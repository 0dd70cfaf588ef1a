using System;
using System.Threading;
using System.Threading.Tasks;

namespace Cyvaza.Licensing
{
    /// <summary>
    /// Stands where no usable licence could be had: always invalid, with the status it was made
    /// with, and holding no licence text, serial, features or activations.
    /// </summary>
    public sealed class InvalidLicense : ILicense
    {
        public InvalidLicense(LicensedProducts product, Version version, InvalidStatus invalidStatus)
        {
            ForProduct = product;
            MinVersion = version;
            MaxVersion = version;
            InvalidStatus = invalidStatus;
        }

        public long Id => 0;
        public DateTime IssueDate => DateTime.MinValue;
        public DateTime? ExpirationDate => null;
        public FeatureSet Features => FeatureSet.Empty;
        public ValidationKey ValidationKey => null;
        public bool HasExpirationDate => false;
        public bool HasFeatures => false;
        public MachineUniqueId ForMachineCode => null;
        public string LicenseText => null;
        public InvalidStatus InvalidStatus { get; }
        public bool IsUserCountLimited => true;
        public LicensedProducts ForProduct { get; }
        public LicenseProfiles Profile => LicenseProfiles.None;
        public int UserCount => 0;
        public ILicenseService LicenseService => null;
        public string CustomerNumber { get; set; }
        public Version MinVersion { get; set; }
        public Version MaxVersion { get; set; }
        public bool IsLicenseDisabledInService => true;
        public string Serial => null;
        public LicenseTypes LicenseType => LicenseTypes.None;
        public string Username { get; set; }
        public bool IsMonthlySubscription => false;
        public bool IsYearlySubscription => false;
        public bool IsDemo => false;
        public Uri LicenseWebActivationsUrl => null;

        public void SetLicenseTextOrSerial(string licenseTextOrSerial)
        {
            throw new InvalidOperationException("An invalid licence takes no licence text or serial.");
        }

        public Task<DateTime?> GetPrioritySupportExpirationDateAsync() => Task.FromResult<DateTime?>(null);

        public Task<bool?> GetIsSubscriptionAutoRenewAsync(CancellationToken? cancellationToken = null) => Task.FromResult<bool?>(null);

        public Task<short?> GetActivationsPerformedAsync(CancellationToken? cancellationToken = null) => Task.FromResult<short?>(null);

        public Task<short?> GetActivationsRemainingAsync(CancellationToken? cancellationToken = null) => Task.FromResult<short?>(null);

        public Task<short?> GetActivationsTotalAsync(CancellationToken? cancellationToken = null) => Task.FromResult<short?>(null);

        public Task<bool> IsSerialValidForCustomerAsync(string customerNumber, CancellationToken? cancellationToken = null) => Task.FromResult(false);

        public bool IsValid() => false;

        public bool IsValidWithFeatures(FeatureSet featureSet) => false;

        public bool IsValidWithFeature(FeatureDomain domain, FeatureName name) => false;

        public bool IsValidWithUserData(string customerNumber, Version version) => false;

        public bool IsValidWithUserData(string customerNumber, Version requestedMinVersion, Version requestedMaxVersion) => false;

        public bool IsFeaturePresent(FeatureDomain domain, FeatureName name) => false;

        public bool IsFeaturePresent(FeatureDescriptor feature) => false;

        public bool RecordUsage() => false;

        public bool Save(LicenseStorage storage) => false;

        public bool UpdateFromActivationServer() => false;
    }
}
