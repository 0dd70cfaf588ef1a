using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.Contracts;
using System.Linq;
using System.Net;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using AntiDebugging;
using Cyvaza.Licensing.Config;
using NLog;
using Semver;



#pragma warning disable 1591



namespace Cyvaza.Licensing
{



public sealed class License : IDisposable, ILicense, ILicenseImpl, ICredentialSource
{



    internal static readonly string SettingsSection;
    internal static readonly string SerialKey;
    internal static readonly string CustomerNumberKey;
    internal static readonly string MaxVersionKey;
    internal static readonly string MinVersionKey;
    internal static readonly string LicenseTypeKey;

    private static readonly LicenseStatus[] serialFailureStatuses;

    private CyvazaCryptoLicense cryptoLicense;
    private string customerNumber;
    private LicenseService licenseService;
    private FeatureSet featureSet;
    private Version requestedMinVersion;
    private Version requestedMaxVersion;
    private string serial;
    private string storedSerial;
    private bool? hasFeatures;
    private InvalidStatus? invalidStatusPerformed;
    private InvalidStatus? invalidStatusForValidity;
    private InvalidStatus? invalidStatusPrivate;
    private Logger logger;
    private SubscriptionInfo customerInfo;
    private LicensedProducts forProduct;
    private LicenseProfiles licensedProfile;



    static License ( )
    {

        SettingsSection = StringResources.GetString(22423);
        SerialKey = StringResources.GetString(22426);
        CustomerNumberKey = StringResources.GetString(22439);
        MaxVersionKey = StringResources.GetString(22452);
        MinVersionKey = StringResources.GetString(22473);
        LicenseTypeKey = StringResources.GetString(22494);

        serialFailureStatuses = new[] { LicenseStatus.SerialCodeInvalid, LicenseStatus.ActivationFailed };

        TlsSetup.Initialize();

    }



    public License ( LicensedProducts product, LicenseProfiles profile, Version version )
    {

        if ( product == LicensedProducts.None )
        {

            throw new ArgumentOutOfRangeException("product", product, "Cannot use undefined licensed product.");

        }

        if ( profile == LicenseProfiles.None )
        {

            throw new ArgumentOutOfRangeException("profile", profile, "Cannot use undefined license profile.");

        }

        var validationKey = ProductRegistry.GetKeyForProduct(product, profile, version);

        if ( validationKey == null )
        {

            throw new ArgumentException("Could not find a corresponding operational key for the requested profile of the requested product.");

        }

        CyvazaCryptoLicense license = null;



        try
        {

            license = new CyvazaCryptoLicense(validationKey);

            this.Initialize(license);

        }
        catch ( Exception )
        {

            // ReSharper disable once EmptyGeneralCatchClause
            try
            {

                // Dispose failures are swallowed so the original construction exception is
                // rethrown unchanged.
                license?.Dispose();

            }
            catch ( Exception )
            {

                // Shit's gone bad.

            }

            throw;

        }

    }



    public License ( ValidationKey validationKey )
    {

        if ( validationKey == null )
        {

            throw new ArgumentNullException("validationKey");

        }

        CyvazaCryptoLicense cryptoLicense = null;



        try
        {

            cryptoLicense = new CyvazaCryptoLicense(validationKey);

            this.Initialize(cryptoLicense);

        }
        catch ( Exception )
        {

            // ReSharper disable once EmptyGeneralCatchClause
            try
            {

                cryptoLicense?.Dispose();

            }
            catch ( Exception )
            {

                // Shit's gone bad.

            }

            throw;

        }

    }



    public License ( string licenseTextOrSerial, ValidationKey validationKey ) : this(validationKey)
    {

        if ( licenseTextOrSerial == null )
        {

            throw new ArgumentNullException(nameof(licenseTextOrSerial));

        }

        if ( string.IsNullOrWhiteSpace(licenseTextOrSerial) )
        {

            throw new ArgumentException("Cannot be empty.", nameof(licenseTextOrSerial));

        }

        if ( licenseTextOrSerial.Length < 32 )
        {

            // ReSharper disable once NotResolvedInText
            throw new ArgumentException("Too short to be a valid code or serial.", nameof(licenseTextOrSerial));

        }

        try
        {

            // Failure to find the product is ignored here, leaving ForProduct as Initialize set
            // it.
            this.ForProduct = GetProductFromKey(validationKey);

        }
        catch ( Exception )
        {
        }
        string serial;

        if ( TryGetValidSerialOrNull(licenseTextOrSerial, out serial, this.logger) )
        {

            this.serial = serial;
            // The crypto licence gets the serial only from this constructor.
            // SetLicenseTextOrSerial sets only the local field.
            this.cryptoLicense.Serial = this.serial;

        }
        else
        {

            this.SetLicenseTextOrSerial(licenseTextOrSerial);

        }

    }



    public License ( string licenseText, string serial, ValidationKey validationKey ) : this(validationKey)
    {

        if ( licenseText == null )
        {

            throw new ArgumentNullException("licenseText");

        }

        if ( serial == null )
        {

            throw new ArgumentNullException("serial");

        }

        if ( string.IsNullOrWhiteSpace(licenseText) )
        {

            throw new ArgumentException("Cannot be empty.", "licenseText");

        }

        if ( string.IsNullOrWhiteSpace(serial) )
        {

            throw new ArgumentException("Cannot be empty.", "serial");

        }

        if ( serial.Length < 32 )
        {

            throw new ArgumentException("Too short to be a valid serial.", "serial");

        }

        this.ForProduct = GetProductFromKey(validationKey);

        ILicenseImpl impl = this;
        impl.LoadFromTextAndSerial(licenseText, serial);

    }



    internal License ( CyvazaCryptoLicense cryptoLicense )
    {

        if ( cryptoLicense == null )
        {

            throw new ArgumentNullException("cryptoLicense");

        }

        this.Initialize(cryptoLicense);

    }



    internal License ( )
    {

        this.Initialize(new CyvazaCryptoLicense());

    }



    ~License ( )
    {

        this.PerformDispose(false);

    }



    NetworkCredential ICredentialSource.GetCredential ( Uri uri )
    {

        return ((ICredentialSource)this.cryptoLicense).GetCredential(uri);

    }



    public static SemVersion RunningProcessExeVersion
    {

        get
        {

            // The comma-to-dot replacement accepts product versions written like "1,2,3". The
            // property returns null if the version cannot be parsed. The program's own file is
            // read (under Mono the process's main module is the runtime).
            using var process = Process.GetCurrentProcess();
            var entryAssembly = System.Reflection.Assembly.GetEntryAssembly();
            var versionInfo = entryAssembly != null ? FileVersionInfo.GetVersionInfo(entryAssembly.Location) : process.MainModule.FileVersionInfo;
            var success = SemVersion.TryParse(versionInfo.ProductVersion?.Replace(',', '.'), SemVersionStyles.Any, out var result);

            return success ? result : null;

        }

    }



    public long Id
    {

        get
        {

            this.EnsureNotDisposed();

            return this.cryptoLicense.Id;

        }

    }



    public bool IsDisposed { get; private set; }



    public DateTime IssueDate
    {

        get
        {

            this.EnsureNotDisposed();

            return this.cryptoLicense.IssueDate;

        }

    }



    public DateTime? ExpirationDate
    {

        get
        {

            this.EnsureNotDisposed();

            var rawExpirationDate = this.cryptoLicense.ExpirationDate;
            // DateTime.MaxValue from the crypto licence means no expiry and is exposed as null.
            var expirationDate = (rawExpirationDate != DateTime.MaxValue ? rawExpirationDate : (DateTime?)null);

            if ( this.logger.IsDebugEnabled )
            {

                this.logger.Debug("Requested ExpirationDate: {0}.", expirationDate ?? (object)"<null>");

            }

            return expirationDate;

        }

    }



    public FeatureSet Features
    {

        get
        {

            this.EnsureNotDisposed();

            // This uses the crypto licence's own HasFeatures, not the cached bit scan in this
            // class's HasFeatures property.
            if ( !this.cryptoLicense.HasFeatures )
            {

                return FeatureSet.Empty;

            }

            if ( this.featureSet != null )
            {

                return this.featureSet;

            }
            this.featureSet = new FeatureSet((ILicenseCredentials)this.cryptoLicense);

            return this.featureSet;

        }
    }



    public ValidationKey ValidationKey
    {

        get
        {

            this.EnsureNotDisposed();

            return new ValidationKey(((ILicenseCredentials)this.cryptoLicense).ActivationCode);

        }

    }



    public bool HasExpirationDate
    {

        get
        {

            this.EnsureNotDisposed();

            var retVal = this.cryptoLicense.HasExpiration;

            if ( this.logger.IsDebugEnabled )
            {

                this.logger.Debug("Requested HasExpirationDate: {0}.", retVal ? "Yes" : "No");

            }

            return retVal;

        }

    }



    public bool HasFeatures
    {

        get
        {

            this.EnsureNotDisposed();

            if ( this.hasFeatures != null )
            {

                return this.hasFeatures.Value;

            }
            this.hasFeatures = false;

            // Feature bits 1 to 2040 are scanned once, and the result is cached for this instance.
            for ( var i = 1; i <= 2040; ++i )
            {

                if ( this.cryptoLicense.ContainsFeatureBit(i, false) )
                {

                    this.hasFeatures = true;
                    break;

                }

            }

            return this.hasFeatures.Value;

        }

    }



    public MachineUniqueId ForMachineCode
    {

        get
        {

            this.EnsureNotDisposed();

            var uniqueId = this.cryptoLicense.ForMachineCode;

            if ( uniqueId != null )
            {

                return new MachineUniqueId((IEnumerable<byte>)uniqueId);

            }

            return null;

        }

    }



    public string LicenseText
    {

        get
        {

            this.EnsureNotDisposed();

            return this.cryptoLicense.LicenseText;

        }
    }



    public InvalidStatus InvalidStatus
    {

        get
        {

            this.EnsureNotDisposed();

            // ReSharper disable once JoinNullCheckWithUsage
            var retVal = this.invalidStatusPrivate ?? this.invalidStatusForValidity;
            if ( retVal.HasValue )
            {

                if ( this.logger.IsDebugEnabled )
                {

                    this.logger.Debug("Requested InvalidStatus: {0} (Private: {1})", (object)this.invalidStatusPrivate ?? "<null>", (object)this.invalidStatusForValidity ?? "<null>", retVal);

                }

                return retVal.Value;

            }

            try
            {

                this.PerformValidation();

            }
            catch ( Exception ex )
            {

                if ( this.logger.IsErrorEnabled )
                {

                    this.logger.Error(ex, $"Failed to perform validation of serial code {this.Serial}.");

                }

                throw;

            }
            if ( this.logger.IsDebugEnabled )
            {

                this.logger.Debug("Requested InvalidStatus: {0}", this.invalidStatusPerformed);

            }

            // If validation sets no status, Unspecified is returned, which IsValid treats as
            // invalid.
            return this.invalidStatusPerformed ?? InvalidStatus.Unspecified;

        }

        // This setter stores into invalidStatusPerformed, which the getter reads only after a
        // validation, never on the cached path.
        private set => this.invalidStatusPerformed = value;

    }



    /// <summary>
    /// short.MaxValue users is treated as unlimited.
    /// </summary>
    public bool IsUserCountLimited => this.UserCount < short.MaxValue;



    public LicensedProducts ForProduct
    {
        get
        {

            this.EnsureNotDisposed();

            return this.forProduct;

        }
        private set
        {

            this.EnsureNotDisposed();

            this.forProduct = value;

        }
    }



    public LicenseProfiles Profile
    {
        get
        {

            this.EnsureNotDisposed();

            return this.licensedProfile;

        }
        private set
        {

            this.EnsureNotDisposed();

            this.licensedProfile = value;

        }
    }



    public int UserCount
    {

        get
        {

            this.EnsureNotDisposed();

            return this.cryptoLicense.UserCount;

        }

    }



    public ILicenseService LicenseService
    {

        get
        {

            this.EnsureNotDisposed();

            return this.licenseService ?? (this.licenseService = new LicenseService(this));

        }

    }



    public string CustomerNumber
    {

        get
        {

            this.EnsureNotDisposed();

            return this.customerNumber ?? this.cryptoLicense.GetExtendedData(CustomerNumberKey, SettingsSection);

        }
        set
        {

            this.EnsureNotDisposed();

            this.customerNumber = value?.Trim();
            // The customer number becomes the username only when no username is set yet.
            if ( this.cryptoLicense.Username == null )
            {

                this.cryptoLicense.Username = this.customerNumber;

            }

        }

    }



    public Version MinVersion
    {
        get
        {

            this.EnsureNotDisposed();

            var str = this.cryptoLicense.GetExtendedData(MinVersionKey, SettingsSection);
            if ( String.IsNullOrWhiteSpace(str) )
            {

                // An empty stored value falls back to the range encoded in the validation key. A
                // non-empty value that is not a version makes Version.Parse throw.
                return ProductRegistry.GetFromVersionFromKey(this.ValidationKey);

            }

            return Version.Parse(str);

        }
        set
        {

            this.EnsureNotDisposed();
            this.requestedMinVersion = value;

        }

    }



    public Version MaxVersion
    {

        get
        {

            this.EnsureNotDisposed();

            var str = this.cryptoLicense.GetExtendedData(MaxVersionKey, SettingsSection);
            if ( String.IsNullOrWhiteSpace(str) )
            {

                return ProductRegistry.GetToVersionFromKey(this.ValidationKey);

            }

            return Version.Parse(str);

        }

        set
        {

            this.EnsureNotDisposed();
            this.requestedMaxVersion = value;

        }

    }



    public bool IsLicenseDisabledInService
    {

        get
        {

            this.EnsureNotDisposed();

            return this.cryptoLicense.CheckLicenseDisabledInService();

        }

    }



    public string Serial
    {

        get
        {

            this.EnsureNotDisposed();

            return this.serial ?? this.StoredSerial;

        }

    }



    public LicenseTypes LicenseType
    {

        get
        {

            this.EnsureNotDisposed();

            var str = this.cryptoLicense.GetExtendedData(LicenseTypeKey, SettingsSection);
            // Without a stored type, the licence is offline when it has no serial at all,
            // otherwise online.
            if ( String.IsNullOrEmpty(str) )
            {

                return this.ComputeLicenseType();

            }

            return EnumRegistry.GetValue<LicenseTypes>(str);

        }

    }



    public string Username
    {

        get
        {

            this.EnsureNotDisposed();

            return this.cryptoLicense.Username;

        }

        set
        {

            this.EnsureNotDisposed();
            this.cryptoLicense.Username = value;

        }

    }



    public bool IsMonthlySubscription
    {

        get
        {

            this.EnsureNotDisposed();

            if ( !this.HasExpirationDate )
            {

                return false;

            }

            // Subscriptions shorter than 34 days count as monthly; anything with an expiry that is
            // longer counts as yearly.
            return this.cryptoLicense.ExpirationDate - this.IssueDate < TimeSpan.FromDays(34d);

        }

    }



    public bool IsYearlySubscription
    {

        get
        {

            this.EnsureNotDisposed();

            return this.HasExpirationDate && !this.IsMonthlySubscription;

        }

    }



    public bool IsDemo
    {

        get
        {

            this.EnsureNotDisposed();

            return Equals(ProductRegistry.GetKeyForProduct(ProductRegistry.GetProductFromKey(this.ValidationKey), LicenseProfiles.Demo, this.MaxVersion), this.ValidationKey);

        }

    }



    public Uri LicenseWebActivationsUrl
    {

        get
        {

            this.EnsureNotDisposed();

            var url = new Uri(LicensingConfig.Current(null).LicenseWebUrl, string.Format(StringResources.GetString(18158), this.Id));
            var webClient = new LicenseWebClient(this.cryptoLicense, null);

            // This blocks on the asynchronous call, so calling it from a thread with a
            // synchronization context can deadlock.
            return webClient.AddWebSsoTokenAsync(url, CancellationToken.None).Result;

        }

    }



    internal ILicenseCredentials CryptoLicense
    {

        get
        {

            this.EnsureNotDisposed();

            return this.cryptoLicense;

        }

    }



    private string StoredSerial
    {

        get
        {

            this.EnsureNotDisposed();

            return this.storedSerial ?? this.cryptoLicense.GetExtendedData(SerialKey, SettingsSection);

        }

        set
        {

            this.EnsureNotDisposed();
            this.storedSerial = value;

        }

    }



    public async Task<DateTime?> GetPrioritySupportExpirationDateAsync ( )
    {

        this.EnsureNotDisposed();

        var customerInfo = await this.GetCustomerInformationAsync(CancellationToken.None);

        // A support end date of MinValue means none, and null is returned for it.
        return customerInfo?.PrioritySupportThrough == DateTime.MinValue ? null : customerInfo?.PrioritySupportThrough;

    }



    public async Task<short?> GetActivationsPerformedAsync ( CancellationToken? cancellationToken = null )
    {

        this.EnsureNotDisposed();

        // Offline licences report one performed activation and one total activation without
        // contacting the service.
        if ( this.LicenseType == LicenseTypes.Offline )
        {

            return 1;

        }

        var customerInfo = await this.GetCustomerInformationAsync(cancellationToken ?? CancellationToken.None);

        return customerInfo?.ActivationsPerformed;

    }



    public async Task<short?> GetActivationsRemainingAsync ( CancellationToken? cancellationToken = null )
    {

        this.EnsureNotDisposed();

        if ( this.LicenseType == LicenseTypes.Offline )
        {

            return 0;

        }

        var customerInfo = await this.GetCustomerInformationAsync(cancellationToken ?? CancellationToken.None);
        return customerInfo == null ? null : (short?)Math.Max((short)0, customerInfo.ActivationsRemaining);

    }



    public async Task<short?> GetActivationsTotalAsync ( CancellationToken? cancellationToken = null )
    {

        this.EnsureNotDisposed();

        if ( this.LicenseType == LicenseTypes.Offline )
        {

            return 1;

        }

        // Local licences report their built-in maximum without calling the web service.
        if ( this.cryptoLicense.IsLocal )
        {

            return this.cryptoLicense.MaxActivations;

        }

        var customerInfo = await this.GetCustomerInformationAsync(cancellationToken ?? CancellationToken.None);

        return customerInfo?.ActivationsTotal;

    }



    public async Task<bool?> GetIsSubscriptionAutoRenewAsync ( CancellationToken? cancellationToken = null )
    {

        this.EnsureNotDisposed();

        // Only subscription licences query the service. Other types return null.
        if ( this.LicenseType != LicenseTypes.Subscription )
        {

            return null;

        }

        var customerInfo = await this.GetCustomerInformationAsync(cancellationToken ?? CancellationToken.None);

        return customerInfo?.IsAutoRenewedSubscription;

    }

    

    public static bool IsSerial ( string value )
    {

        if ( String.IsNullOrWhiteSpace(value) )
        {

            return false;

        }

        return TryGetValidSerialOrNull(value, out string _);

    }



    public void SetLicenseTextOrSerial ( string licenseTextOrSerial )
    {

        this.EnsureNotDisposed();

        if ( licenseTextOrSerial == null )
        {

            throw new ArgumentNullException("licenseTextOrSerial");

        }

        if ( String.IsNullOrWhiteSpace(licenseTextOrSerial) )
        {

            throw new ArgumentException("Cannot be empty.", "licenseTextOrSerial");

        }

        if ( licenseTextOrSerial.Length < 32 )
        {

            throw new ArgumentException("Too short to be a valid code or serial.", "licenseTextOrSerial");

        }

        // Setting new input clears both serial fields and all cached statuses, so the next
        // InvalidStatus read validates again.
        this.NullInvalidStatuses();

        if ( TryGetValidSerialOrNull(licenseTextOrSerial, out var serial, this.logger) )
        {

            this.serial = serial;

        }
        else
        {

            // Text that does not look like a serial is taken as licence text and passed to the
            // crypto licence, which does the parsing.
            this.cryptoLicense.LicenseText = licenseTextOrSerial;

        }

    }



    public async Task<bool> IsSerialValidForCustomerAsync ( string customerNumber, CancellationToken? cancellationToken = null )
    {

        this.EnsureNotDisposed();

        return await new LicenseWebClient(this.cryptoLicense, null).IsSerialValidForCustomerAsync(customerNumber, this.ForProduct, new LicenseWebClient.ProductVersion
        {

            FromMajor = this.MinVersion.Major,
            FromMinor = this.MinVersion.Minor,
            ToMajor = this.MaxVersion.Major,
            ToMinor = this.MaxVersion.Minor

        }, this.Serial, cancellationToken ?? CancellationToken.None);

    }



    public bool IsValid()
    {

        this.EnsureNotDisposed();

        return this.InvalidStatus == InvalidStatus.None;

    }



    public bool IsValidWithFeatures ( FeatureSet featureSet )
    {

        this.EnsureNotDisposed();

        if ( featureSet == null )
        {

            throw new ArgumentNullException("featureSet");

        }

        if ( !this.IsValid() )
        {

            return false;

        }

        // A licence with no feature bits satisfies any requested feature set.
        if ( !this.cryptoLicense.HasFeatureBits )
        {

            return true;

        }

        var hasFeatures = featureSet.HasMatchingFeatures(this.cryptoLicense);

        if ( !hasFeatures )
        {

            // This status sticks. Later IsValid calls return false until NullInvalidStatuses runs
            // again.
            this.invalidStatusForValidity = InvalidStatus.RequestedFeatureNotLicensed;

        }

        return hasFeatures;

    }



    public bool IsValidWithFeature ( FeatureDomain domain, FeatureName name )
    {

        this.EnsureNotDisposed();

        return this.IsValid() && this.IsFeaturePresent(domain, name);

    }



    public bool IsValidWithUserData ( string customerNumber, Version version )
    {

        this.EnsureNotDisposed();

        return this.IsValidWithUserData(customerNumber, version, version);

    }



    public bool IsValidWithUserData ( string customerNumber, Version requestedMinVersion, Version requestedMaxVersion )
    {

        this.EnsureNotDisposed();

        try
        {

            if ( customerNumber == null )
            {

                throw new ArgumentNullException("customerNumber");

            }

            if ( requestedMinVersion == null )
            {

                throw new ArgumentNullException("requestedMinVersion");

            }

            if ( requestedMaxVersion == null )
            {

                throw new ArgumentNullException("requestedMaxVersion");

            }

            customerNumber = customerNumber.Trim();

            requestedMinVersion = new Version(requestedMinVersion.Major, requestedMinVersion.Minor);
            requestedMaxVersion = new Version(requestedMaxVersion.Major, requestedMaxVersion.Minor);

            // Username is overwritten before validation, even when the call later returns false or
            // throws.
            this.cryptoLicense.Username = customerNumber;

            if ( !this.IsValid() )
            {

                return false;

            }

            var minVersion = new Version(this.MinVersion.Major, this.MinVersion.Minor);
            var maxVersion = new Version(this.MaxVersion.Major, this.MaxVersion.Minor);

            // The customer-number check fails when the licence does not allow a user change, even
            // if the numbers are equal.
            if ( !this.cryptoLicense.AllowChangeUser || !String.Equals(customerNumber, this.CustomerNumber) )
            {

                if ( this.logger.IsErrorEnabled )
                {

                    this.logger.Error("The customer number '{0}' doesn't match the customer number of the license '{1}'.", customerNumber, this.CustomerNumber);

                }

                this.invalidStatusForValidity = InvalidStatus.CustomerNumberInvalid;

            }
            else if ( requestedMinVersion < minVersion || requestedMaxVersion > maxVersion )
            {

                if ( this.logger.IsErrorEnabled )
                {

                    this.logger.Error("The license version '{0} - {1}' is not in the requested version range '{2} - {3}'.", requestedMinVersion, minVersion, requestedMaxVersion, maxVersion);

                }

                this.invalidStatusForValidity = InvalidStatus.LicensedVersionInvalid;

            }

            if ( this.logger.IsDebugEnabled )
            {

                this.logger.Debug("Requested IsValidWithUserData() ({0}).", this.invalidStatusForValidity ?? (object)"<null>");

            }

            // The status set above is read back through InvalidStatus, where it sits behind any
            // private serial status.
            return this.InvalidStatus == InvalidStatus.None;

        }
        catch ( Exception ex )
        {

            if ( this.logger.IsErrorEnabled )
            {

                this.logger.Error(ex, "Failed to validate with user data.");

            }
            throw;

        }

    }



    public bool IsFeaturePresent ( FeatureDomain domain, FeatureName name )
    {

        this.EnsureNotDisposed();

        return this.IsFeaturePresent(new FeatureDescriptor(domain, name));

    }



    public bool IsFeaturePresent ( FeatureDescriptor feature )
    {

        this.EnsureNotDisposed();

        if ( !this.cryptoLicense.HasFeatures )
        {

            if ( this.logger.IsWarnEnabled )
            {

                this.logger.Warn("Requested IsFeaturePresent({0}) ({1}).", feature, false);

            }
            return false;

        }

        var retVal = feature.IsPresent(this.cryptoLicense);

        if ( this.logger.IsDebugEnabled )
        {

            this.logger.Debug("Requested IsFeaturePresent({0}) ({1}).", feature, retVal);

        }

        return retVal;

    }



    public bool RecordUsage()
    {

        this.EnsureNotDisposed();

        // Usage can be recorded only after the lazily created service exists and is valid.
        if ( this.licenseService == null || !this.licenseService.IsValid )
        {

            throw new InvalidOperationException("No license service validated.");

        }

        var syncer = new LocalLicenseSyncer { CryptoLicense = this.cryptoLicense };
        var retVal = syncer.Synchronize();

        return retVal;

    }



    public bool Save ( LicenseStorage storage )
    {

        this.EnsureNotDisposed();

        if ( storage == null )
        {

            // The parameter name passed here, "source", does not match the actual parameter.
            throw new ArgumentNullException("source");

        }

        return storage.Save(this);

    }



    public bool UpdateFromActivationServer ( )
    {

        this.EnsureNotDisposed();

        if ( this.LicenseType == LicenseTypes.Offline )
        {

            throw new InvalidOperationException("Can't update, LicenseType is Offline.");

        }

        return this.cryptoLicense.InitiateActivationResponse(this.cryptoLicense.ActivationResponse);

    }

    

    void IDisposable.Dispose ( )
    {

        try
        {

            this.PerformDispose(true);

        }
        finally
        {

            // The instance is marked disposed even if disposing the crypto licence throws, and
            // finalization is suppressed either way.
            GC.SuppressFinalize(this);
            this.IsDisposed = true;

        }

    }



    void ILicenseImpl.LoadFromTextAndSerial ( string licenseText, string serialLicenseTextOrSerial )
    {

        if ( licenseText == null )
        {

            throw new ArgumentNullException("licenseText");

        }

        if ( serialLicenseTextOrSerial == null )
        {

            throw new ArgumentNullException("serial");

        }

        this.EnsureNotDisposed();

        if ( !TryGetValidSerialOrNull(serialLicenseTextOrSerial, out var serial, this.logger) )
        {

            throw new ArgumentException("Must be a legal serial number.", "serial");

        }

        if ( this.logger.IsDebugEnabled )
        {

            this.logger.Debug("SetLicenseTextAndSerial(): {0} - {1}", licenseText, serialLicenseTextOrSerial);

        }

        this.SetLicenseTextOrSerial(licenseText);
        // The serial embedded in the licence text must equal the one given. At this point
        // this.serial was cleared, so this compares against the stored serial read from the
        // licence text.
        if ( this.Serial != serial )
        {

            throw new LicenseStorageException("Internal error. Please contact technical support.");

        }

        this.StoredSerial = serial;
        this.cryptoLicense.Serial = this.StoredSerial;

    }



    private static LicensedProducts GetProductFromKey ( ValidationKey validationKey )
    {

        return ProductRegistry.GetProductFromKey(validationKey);

    }



    private static LicenseProfiles GetProfileFromKey ( ValidationKey validationKey )
    {

        return ProductRegistry.GetProfileFromKey(validationKey);

    }



    private static bool TryGetValidSerialOrNull ( string value, out string result, Logger logger = null )
    {

        result = null;
        logger = logger ?? LogManager.GetCurrentClassLogger();

        if ( logger.IsDebugEnabled )
        {

            logger.Debug("GetValidSerialOrNull({0}).", value);

        }

        // The value is trimmed before the length checks, so surrounding whitespace does not count
        // toward the 32 to 39 character range.
        value = value.Trim();
        var isLongEnough = value.Length >= 32;
        // The upper bound is exclusive: 39 characters pass and 40 fail.
        var isShortEnough = value.Length < 40;
        // After trimming, the last character must be 'Z' or 'z'. A 35-character value ending in
        // 'z' passes and is returned upper-cased.
        var isLegit = Char.ToUpperInvariant(value[value.Length - 1]) == 'Z';
        var isValid = isLongEnough && isShortEnough && isLegit;

        if ( logger.IsDebugEnabled )
        {

            // The " - time expired" suffix is logged for every rejected value, whatever check
            // actually failed.
            logger.Debug("{0}{1} - {2} - {3} - {4}.", value, isValid ? String.Empty : " - time expired", isLongEnough, isShortEnough, isLegit);

        }

        if ( isValid )
        {

            result = value.ToUpperInvariant();

        }

        return isValid;

    }



    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private void EnsureNotDisposed()
    {

        if ( this.IsDisposed )
        {

            throw new ObjectDisposedException(typeof(License).FullName);

        }

    }



    private LicenseTypes ComputeLicenseType()
    {

        return this.Serial == null ? LicenseTypes.Offline : LicenseTypes.Online;

    }



    private async Task<SubscriptionInfo> GetCustomerInformationAsync ( CancellationToken cancellationToken )
    {

        // Once info is cached it is never refreshed for the lifetime of this instance.
        if ( this.customerInfo != null )
        {

            return this.customerInfo;

        }

        try
        {

            var queryResponse = await new LicenseWebClient(this.cryptoLicense, null).QueryLicenseAsync(this.CustomerNumber, cancellationToken);

            if ( queryResponse == null )
            {

                return null;

            }

            var order = queryResponse.Orders.FirstOrDefault(this.HasMatchingOrder);

            if ( order == null )
            {

                if ( this.logger.IsWarnEnabled )
                {

                    this.logger.Warn("Call to server did not report license #{0}!", this.Id);

                }

                return null;

            }
            var licenses = order.Licenses.Where(this.HasSupportLicense).ToList();
            // When no matching item has an ExpiryDate, the newest LastModified is used instead, so
            // a support item without expiry can still be picked.
            var lastModified = licenses.Max(l => l.ExpiryDate) ?? licenses.Max(l => l.LastModified);
            // Single throws if two items tie on the chosen date or none match; that exception is
            // caught below and the method returns the cached info, which may be null.
            var license = licenses.Single(l => l.ExpiryDate == lastModified || l.LastModified == lastModified);
            var activations = queryResponse.Activations?.Where(this.HasMatchingActivation).ToList() ?? Enumerable.Empty<LicenseWebClient.ActivationRecord>();
            var maxActivations = license.MaxActivations;

            if ( !maxActivations.HasValue )
            {

                if ( this.logger.IsWarnEnabled )
                {

                    this.logger.Warn("Call to server did not report activations for license #{0}!", this.Id);

                }

                return null;

            }
            // Activations are counted per distinct machine id, so repeated activations on one
            // machine count once. The count is cast to short.
            var distinctActivations = (short)activations.Select(a => a.MachineUniqueId).Distinct().Count();
            // Remaining can go negative, for example max 3 with 5 distinct machines gives -2.
            // GetActivationsRemainingAsync clamps it to 0.
            var remainingActivations = (int?)maxActivations - distinctActivations;
            var customer = new SubscriptionInfo
            {

                IsAutoRenewedSubscription = order.IsAutoRenewedSubscription,
                PrioritySupportThrough = license.SupportEndDate,
                ActivationsTotal = maxActivations.Value,
                ActivationsPerformed = distinctActivations,
                ActivationsRemaining = (short)remainingActivations.Value
            };

            // Only the first completed result is kept. A concurrent call that finishes later keeps
            // the earlier value, and both calls return this.customerInfo.
            Interlocked.CompareExchange(ref this.customerInfo, customer, null);

        }
        catch ( Exception ex )
        {

            // Non-fatal errors such as network or parsing failures are swallowed and the method
            // returns whatever is cached, usually null. Only fatal exceptions propagate.
            if ( CoreExtensions.IsFatal(ex) )
            {

                throw;

            }

        }

        return this.customerInfo;

    }



    private InvalidStatus TranslateStatus ( LicenseStatus status )
    {

        if ( this.logger.IsDebugEnabled )
        {

            this.logger.Debug(string.Format(StringResources.GetString(20226), (int)status));

        }

        InvalidStatus result;

        // Only the first independent flag of a combined status is translated, so the order of
        // flags from EnumRegistry decides which failure is reported.
        switch ( EnumRegistry.GetIndependentFlags<LicenseStatus>(status)[0] )
        {

            case LicenseStatus.Valid:
                result = InvalidStatus.None;
                break;

            case LicenseStatus.SerialCodeInvalid:
                result = InvalidStatus.SerialCodeInvalid;
                break;

            case LicenseStatus.SignatureInvalid:
                result = InvalidStatus.CryptographicValidationFailed;
                break;

            case LicenseStatus.MachineCodeInvalid:
                result = InvalidStatus.MachineCodeInvalid;
                break;

            case LicenseStatus.Expired:
                result = InvalidStatus.Expired;
                break;

            case LicenseStatus.ActivationFailed:
                result = InvalidStatus.ActivationFailed;
                break;

            case LicenseStatus.UsageDaysExceeded:
                result = InvalidStatus.UsageDaysExceeded;
                break;

            case LicenseStatus.UniqueUsageDaysExceeded:
                result = InvalidStatus.UniqueUsageDaysExceeded;
                break;

            case LicenseStatus.ExecutionsExceeded:
                result = InvalidStatus.ExecutionsExceeded;
                break;

            case LicenseStatus.EvaluationExpired:
                result = InvalidStatus.EvaluationExpired;
                break;

            case LicenseStatus.UsageModeInvalid:
            case LicenseStatus.DomainInvalid:
                result = InvalidStatus.Unspecified;
                break;

            case LicenseStatus.InstancesExceeded:
                result = InvalidStatus.InstancesExceeded;
                break;

            case LicenseStatus.RunTimeExceeded:
                result = InvalidStatus.RunTimeExceeded;
                break;

            case LicenseStatus.CumulativeRunTimeExceeded:
                result = InvalidStatus.CumulativeRunTimeExceeded;
                break;

            case LicenseStatus.ServiceNotFound:
                result = InvalidStatus.LicenseServiceUnavailable;
                break;

            case LicenseStatus.Deactivated:
                result = InvalidStatus.Deactivated;
                break;

            case LicenseStatus.DateRollbackDetected:
            case LicenseStatus.LocalTimeInvalid:
                result = InvalidStatus.LocalTimeInvalid;
                break;

            // Evaluation tampering is reported to callers as an expired evaluation, not as
            // tampering.
            case LicenseStatus.EvaluationTampered:
                result = InvalidStatus.EvaluationExpired;
                break;

            case LicenseStatus.AssemblyTampered:
            case LicenseStatus.DebuggerDetected:
            case LicenseStatus.RemoteSessionDetected:
            case LicenseStatus.VirtualMachineDetected:
                result = InvalidStatus.TamperingDetected;
                break;

            default:

                if ( this.logger.IsErrorEnabled )
                {

                    this.logger.Error(string.Format(StringResources.GetString(20408), status));

                }

                // Any status not listed here, including a new LicenseStatus member, makes
                // validation throw instead of returning a status.
                throw new ArgumentOutOfRangeException();

        }

        if ( this.logger.IsDebugEnabled )
        {

            this.logger.Debug(string.Format(StringResources.GetString(20511), (int)status, result));

        }

        return result;

    }



    private void Initialize ( ILicenseCredentials credentials )
    {

        this.cryptoLicense = (CyvazaCryptoLicense)credentials;
        // The logger is created before anything logs. The LicenseService getter below builds the
        // service on first use.
        this.logger = LogManager.GetCurrentClassLogger();
        ((ILicenseCredentials)this.cryptoLicense).CredentialChanged += this.HandleInitWebRequest;

        Version highestVersion = null;

        // With no activation code, product and profile stay at their default values and no
        // settings file is assigned.
        if ( credentials.ActivationCode != null )
        {

            var validationKey = new ValidationKey(credentials.ActivationCode);
            this.ForProduct = GetProductFromKey(validationKey);
            this.Profile = GetProfileFromKey(validationKey);

            if ( this.ForProduct != LicensedProducts.None )
            {

                highestVersion = ProductRegistry.GetHighestMajorVersionForProduct(this.ForProduct);

            }

        }

        if ( highestVersion != null )
        {

            var settingsFile = ProductRegistry.GetServerSettingsFileForProduct(this.ForProduct, this.Profile, highestVersion);
            this.LicenseService.SettingsFilePath = settingsFile;

        }

        var configuration = LicensingConfig.Current(null);
        this.LicenseService.Url = configuration.LicenseServiceUrl;

    }



    private void ValidateSerial ( )
    {

        var userData = string.Format(StringResources.GetString(20620), CustomerNumberKey, this.customerNumber, SettingsSection, MinVersionKey, this.requestedMinVersion, MaxVersionKey, this.requestedMaxVersion);

        if ( this.logger.IsDebugEnabled )
        {

            this.logger.Debug(StringResources.GetString(20675), this.serial, this.LicenseService, userData);

        }

        this.cryptoLicense.ActivationContext = new SerialActivationContext().ToString();
        var result = this.cryptoLicense.GetLicenseFromSerial(this.serial, userData);

        switch ( result )
        {

            case RetryMode.Never:

                // On success the serial moves to StoredSerial and this.serial is cleared. Later
                // PerformValidation calls then skip ValidateSerial, and Serial still returns the
                // stored value.
                this.StoredSerial = this.serial;
                this.serial = null;

                if ( this.logger.IsInfoEnabled )
                {

                    this.logger.Info(StringResources.GetString(20809), this.StoredSerial, this.LicenseService);

                }

                break;

            case RetryMode.Once:

                // Only the statuses in serialFailureStatuses that produced an exception are
                // collected. First() throws InvalidOperationException if neither did.
                var failures = serialFailureStatuses
                    .Select(this.GetStatusFailure)
                    .Where(f => f.Error != null)
                    .Select(this.TranslateFailure)
                    .ToList();

                this.invalidStatusPrivate = failures.First().Status;

                if ( this.logger.IsErrorEnabled )
                {

                    this.logger.Error(StringResources.GetString(20928), this.serial, this.LicenseService, this.invalidStatusPrivate);

                }

                throw new SerialValidationFailedException(failures.Select(f => f.Exception));

            case RetryMode.Always:

                // A retryable result is recorded as malformed. invalidStatusPrivate takes priority
                // over other causes in InvalidStatus, so later reads return it without validating
                // again.
                this.invalidStatusPrivate = InvalidStatus.SerialCodeMalformed;

                if ( this.logger.IsErrorEnabled )
                {

                    this.logger.Error(StringResources.GetString(21086), this.serial, this.LicenseService);

                }

                throw new InvalidOperationException(string.Format(StringResources.GetString(21280), this.serial));

            default:

                throw new ArgumentOutOfRangeException();

        }

    }



    private void NullInvalidStatuses()
    {

        if ( this.logger.IsDebugEnabled )
        {

            this.logger.Debug("Nulling cached InvalidStatus values.");

        }
        this.serial = null;
        this.StoredSerial = null;
        this.NullInvalidStatusesInternal();

    }



    private void NullInvalidStatusesInternal ( )
    {

        if ( this.logger.IsDebugEnabled )
        {

            this.logger.Debug("Nulling cached InvalidStatus internal values.");

        }
        this.invalidStatusPrivate = null;
        this.invalidStatusForValidity = null;
        this.cryptoLicense.ClearInvalidStatus();

    }



    private void PerformValidation ( )
    {

        // An offline licence drops the pending serial, the service URL, the product key and the
        // machine code before its status is read.
        if ( this.LicenseType == LicenseTypes.Offline )
        {

            this.serial = null;
            this.LicenseService.Url = null;
            ((ILicenseCredentials)this.cryptoLicense).ProductKey = null;
            ((ILicenseCredentials)this.cryptoLicense).MachineCode = null;

        }

        // The service is contacted only while a serial is pending. It must be configured, or
        // validation throws before any status is set.
        if ( !String.IsNullOrEmpty(this.serial) )
        {

            if ( !this.LicenseService.IsValid )
            {

                if ( this.logger.IsWarnEnabled )
                {

                    this.logger.Warn(StringResources.GetString(21507));

                }

                throw new InvalidOperationException(StringResources.GetString(21620));

            }

            if ( this.logger.IsDebugEnabled )
            {

                this.logger.Debug(string.Format(StringResources.GetString(21786), this.serial));

            }

            this.ValidateSerial();

        }
        else if ( this.logger.IsDebugEnabled )
        {

            this.logger.Debug(string.Format(StringResources.GetString(21958), this.Serial));

        }

        if ( this.logger.IsDebugEnabled )
        {

            if ( this.LicenseType == LicenseTypes.Offline )
            {

                this.logger.Debug(string.Format(StringResources.GetString(22065), this.ForMachineCode));

            }
            else
            {

                this.logger.Debug(string.Format(StringResources.GetString(22180), this.LicenseText));

            }

        }

        // Cached statuses, including the crypto licence's own status, are cleared before Status is
        // read, so the result reflects this validation only.
        this.NullInvalidStatusesInternal();

        var status = this.cryptoLicense.Status;
        this.SetInvalidStatus(status);

    }



    private void PerformDispose ( bool disposing )
    {

        // On the finalizer path only the flag is checked. Managed resources are released only when
        // disposing is true.
        if ( this.IsDisposed )
        {

            return;

        }

        if ( disposing )
        {

            this.cryptoLicense?.Dispose();

        }

    }



    private void SetInvalidStatus ( LicenseStatus status )
    {

        this.InvalidStatus = this.TranslateStatus(status);

    }



    private void HandleInitWebRequest ( object sender, WebRequestEventArgs args )
    {

        if ( this.logger.IsDebugEnabled )
        {

            this.logger.Debug("Version post-processed: {0}", args.Request.Address);

        }

    }



    private bool HasMatchingOrder ( LicenseWebClient.Order order )
    {

        return order.Licenses.Any(this.HasMatchingLicense);

    }



    private bool HasMatchingLicense ( LicenseWebClient.LicenseOrderItem license )
    {

        return license.LicenseId == this.Id;

    }



    private bool HasSupportLicense ( LicenseWebClient.LicenseOrderItem license )
    {

        // This is currently the same test as HasMatchingLicense.
        return (license.LicenseId == this.Id);

    }



    private bool HasMatchingActivation ( LicenseWebClient.ActivationRecord activation )
    {

        return (activation.LicenseId == this.Id);

    }



    private StatusFailure<LicenseStatus, Exception> GetStatusFailure ( LicenseStatus status )
    {

        return new StatusFailure<LicenseStatus, Exception>(status, this.cryptoLicense.GetStatusException(status));

    }



    private InvalidStatusFailure<InvalidStatus, Exception> TranslateFailure ( StatusFailure<LicenseStatus, Exception> failure )
    {

        return new InvalidStatusFailure<InvalidStatus, Exception>(this.TranslateStatus(failure.Status), failure.Error);

    }



    private class SubscriptionInfo
    {

        public bool IsAutoRenewedSubscription { get; set; }
        public DateTime? PrioritySupportThrough { get; set; }

        public short ActivationsTotal { get; set; }
        public short ActivationsPerformed { get; set; }
        public short ActivationsRemaining { get; set; }
    }



}



}
