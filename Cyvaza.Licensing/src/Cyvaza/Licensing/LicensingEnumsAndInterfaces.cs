using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace Cyvaza.Licensing
{
    /// <summary>
    /// An enumeration which categorizes features by a domain (market).
    /// Ordered so numeric values are always ascending (i.e., <see cref="Universal"/> is first).  If modified, <see cref="MaxDomain"/> must be updated.
    /// </summary>
    public enum FeatureDomain
    {
        /// <summary>
        /// Applies to any data, not limited to a specific domain (US/Canada/Mexico/EU/etc.).
        /// </summary>
        Universal,
        /// <summary>
        /// Description text is what users see for this value; the numeric value is what gets
        /// stored, so renaming the label is harmless but reordering is not.
        /// </summary>
        [Description("United States")]
        UnitedStates,
        Canada,
        Mexico,
        [Description("European Union")]
        EuropeanUnion,
        /// <summary>
        /// Alias of the last real domain, used as an upper bound; a range loop over
        /// Universal..MaxDomain covers every domain only while values stay contiguous from zero.
        /// </summary>
        MaxDomain = EuropeanUnion
    }

    /// <summary>
    /// An enumeration which categorizes a feature by classification (network resource, optional actions, values to be used, etc.)
    /// </summary>
    public enum FeatureName
    {
        /// <summary>
        /// Values follow declaration order starting at zero; inserting or reordering names changes
        /// the number of every later feature.
        /// </summary>
        [Description("Standard Label")]
        StandardLabel,
        [Description("Bilingual Label")]
        BilingualLabel,
        /// <summary>
        /// Represents a license to combine MODIFIED REFERENCE sources into traditional labeling data
        /// </summary>
        [Description("Supplements")]
        Supplements,
        [Description("Consumer Tracking")]
        PersonTracking,
        [Description("Menu Planning")]
        MenuPlanning,
        [Description("Command Line Control")]
        CommandLineControl,
        [Description("DataLink")]
        DataLink,
        /// <summary>
        /// Represents a license to save modifications to the FDC databases.
        /// </summary>
        [Description("Edit Foods")]
        FoodEditService,
        /// <summary>
        /// Reserved slots keep the value range fixed so new features can take a reserved position
        /// by renaming it without moving MaxName.
        /// </summary>
        Reserved5,
        Reserved6,
        Reserved7,
        Reserved8,
        Reserved9,
        Reserved10,
        Reserved11,
        Reserved12,
        Reserved13,
        Reserved14,
        Reserved15,
        Reserved16,
        Reserved17,
        Reserved18,
        Reserved19,
        Reserved20,
        Reserved21,
        Reserved22,
        Reserved23,
        Reserved24,
        Reserved25,
        Reserved26,
        /// <summary>
        /// Alias of the last reserved slot, giving the top of the feature range; with
        /// Universal..MaxDomain it bounds the whole domain-by-name grid.
        /// </summary>
        MaxName = Reserved26
    }

    /// <summary>
    /// Unknown is zero, so a default or uninitialised value reads as Unknown rather than as a real
    /// plan.
    /// </summary>
    public enum SubscriptionDuration
    {
        Unknown = 0,
        /// <summary>
        /// Monthly update payment plan per customer default license.
        /// The license provides access to features defined by the plan configuration.
        /// </summary>
        Monthly = 1,
        /// <summary>
        /// Yearly update payment plan per customer default license.
        /// The license provides access to features defined by the plan configuration.
        /// </summary>
        Yearly = 2,
        /// <summary>
        /// Negative so it can never collide with the positive plan lengths, which are also the next
        /// values implicit numbering would give.
        /// </summary>
        Custom = -1,
    }

    /// <summary>
    /// Unknown is zero so an unset status is not mistaken for Active; the remaining values are
    /// implicit, so add new statuses at the end.
    /// </summary>
    public enum SubscriptionStatus
    {
        Unknown = 0,
        Active,
        Suspended,
        Complete,
        Canceled,
        TerminatedForLackOfPayment,
    }

    /// <summary>
    /// All pricing calls are asynchronous and take an optional cancellation token; customerNumber
    /// may be null to price without customer-specific terms.
    /// </summary>
    public interface ILicensePricingService
    {
        Task<decimal> PriceRenewalAsync(ILicense license,
            TimeSpan? renewalDuration = null, CancellationToken? cancellation = default(CancellationToken?));
        Task<LicenseOrder> CreateRenewalOrderAsync(ILicense license,
            TimeSpan? renewalDuration = null, CancellationToken? cancellation = default(CancellationToken?));
        Task<decimal> MonthlySubscriptionPriceAsync(LicensedProducts product, FeatureSet features, DateTime start,
            [CanBeNull] string customerNumber = null, CancellationToken? cancellation = default(CancellationToken?));
        Task<decimal> YearlySubscriptionPriceAsync(LicensedProducts product, FeatureSet features, DateTime start,
            [CanBeNull] string customerNumber = null, CancellationToken? cancellation = default(CancellationToken?));
        Task<decimal> PriceNewAsync(LicenseTypes type, LicensedProducts product, FeatureSet features,
            [CanBeNull] string customerNumber = null, int? userCount = null, DateTime? expiration = null, CancellationToken? cancellation = default(CancellationToken?));
        Task<decimal> PriceUpdateAsync(ILicense license, FeatureSet features, int? userCount = null, CancellationToken? cancellation = default(CancellationToken?));
    }
    /// <summary>
    /// Read-mostly view of a license; only CustomerNumber, MinVersion, MaxVersion and Username are
    /// settable, and persisting changes goes through Save with a LicenseStorage.
    /// </summary>
    public interface ILicense
    {
        /// <summary>
        /// License Information - The internal ID of the license.
        /// </summary>
        long Id { get; }

        /// <summary>
        /// License Information - The date and time the data was prepared.
        /// This element is always set by the COM wrapper to the approximate current machine time when the data is prepared.
        /// </summary>
        DateTime IssueDate { get; }

        /// <summary>
        /// Nullable; HasExpirationDate reports whether a value is present.
        /// </summary>
        DateTime? ExpirationDate { get; }

        FeatureSet Features { get; }

        ValidationKey ValidationKey { get; }

        bool HasExpirationDate { get; }

        bool HasFeatures { get; }

        MachineUniqueId ForMachineCode { get; }

        string LicenseText { get; }

        /// <summary>
        /// None means no failure has been recorded; any other value names the reason the license is
        /// currently invalid.
        /// </summary>
        InvalidStatus InvalidStatus { get; }

        bool IsUserCountLimited { get; }
        /// <summary>
        /// License Information - The applicable products encoded in the data.
        /// </summary>
        LicensedProducts ForProduct { get; }
        /// <summary>
        /// License Information - The type of installation.
        /// This field represents the actual intended application of the licensed resource(e.g., demo).
        /// </summary>
        LicenseProfiles Profile { get; }
        /// <summary>
        /// License Information - The maximum number of simultaneous instances that the software may execute on the machine.
        /// </summary>
        int UserCount { get; }

        ILicenseService LicenseService { get; }

        string CustomerNumber { get; set; }

        Version MinVersion { get; set; }

        Version MaxVersion { get; set; }

        bool IsLicenseDisabledInService { get; }

        string Serial { get; }

        LicenseTypes LicenseType { get; }

        string Username { get; set; }

        bool IsMonthlySubscription { get; }
        bool IsYearlySubscription { get; }
        bool IsDemo { get; }

        /// <summary>
        /// A website URL for address-type activation codes when they are not "RIS" type (with the form "NNNNNNN-MMMMM-N-BBBBBBB").
        /// Returns null if <see cref="Serial"/> is not an address-type activation.
        /// </summary>
        Uri LicenseWebActivationsUrl { get; }

        /// <summary>
        /// Accepts either full license text or a serial in one argument.
        /// </summary>
        void SetLicenseTextOrSerial(string licenseTextOrSerial);

        Task<DateTime?> GetPrioritySupportExpirationDateAsync();

        Task<bool?> GetIsSubscriptionAutoRenewAsync(CancellationToken? cancellationToken = default(CancellationToken?));

        /// <summary>
        /// Nullable results let the activation counts report that no figure could be obtained,
        /// separately from a count of zero.
        /// </summary>
        Task<short?> GetActivationsPerformedAsync(CancellationToken? cancellationToken = default(CancellationToken?));

        Task<short?> GetActivationsRemainingAsync(CancellationToken? cancellationToken = default(CancellationToken?));

        /// <summary>
        /// Obtains the number of activations allowed for the running instance.
        /// </summary>
        Task<short?> GetActivationsTotalAsync(CancellationToken? cancellationToken = default(CancellationToken?));

        Task<bool> IsSerialValidForCustomerAsync(string customerNumber, CancellationToken? cancellationToken = default(CancellationToken?));

        bool IsValid();

        bool IsValidWithFeatures(FeatureSet featureSet);

        bool IsValidWithFeature(FeatureDomain domain, FeatureName name);

        /// <summary>
        /// Two overloads: one checks a single version, the other a requested minimum and maximum
        /// version range.
        /// </summary>
        Boolean IsValidWithUserData(string customerNumber, Version version);

        Boolean IsValidWithUserData(string customerNumber, Version requestedMinVersion, Version requestedMaxVersion);

        bool IsFeaturePresent(FeatureDomain domain, FeatureName name);

        bool IsFeaturePresent(FeatureDescriptor feature);

        bool RecordUsage();

        bool Save(LicenseStorage storage);

        bool UpdateFromActivationServer();
    }

    public interface ILicenseService
    {
        bool IsAvailable { get; }

        Uri Url { get; set; }

        string SettingsFilePath { get; set; }

        bool IsValid { get; }
    }

    public interface IProcessorLookupId
    {
        bool IsSubscription { get; }

        string Value { get; }
    }

    /// <summary>
    /// None is zero so a default value means no failure; the numbers follow declaration order, so
    /// new reasons go before InvalidStatusCount.
    /// </summary>
    public enum InvalidStatus
    {
        None,
        [Description("Serial Activation Failed")]
        ActivationFailed,
        [Description("Machine Code Invalid")]
        MachineCodeInvalid,
        [Description("Serial Code Invalid")]
        SerialCodeInvalid,
        [Description("Cryptographic Validation Failed")]
        CryptographicValidationFailed,
        [Description("Usage Days Exceeded")]
        UsageDaysExceeded,
        [Description("Unique Usage Days Exceeded")]
        UniqueUsageDaysExceeded,
        [Description("Requested Feature Not Licensed")]
        RequestedFeatureNotLicensed,
        [Description("License Service Unavailable")]
        LicenseServiceUnavailable,

        [Description("Expired")]
        Expired,
        [Description("Execution Count Exceeded")]
        ExecutionsExceeded,
        [Description("Program or License Tampering Detected")]
        TamperingDetected,
        [Description("Local Clock Invalid")]
        LocalTimeInvalid,
        [Description("Evaluation Expired")]
        EvaluationExpired,
        [Description("Instances Exceeded")]
        InstancesExceeded,
        [Description("Runtime Exceeded")]
        RunTimeExceeded,
        [Description("Cumulative Runtime Exceeded")]
        CumulativeRunTimeExceeded,
        [Description("Deactivated")]
        Deactivated,
        [Description("Customer Number Invalid")]
        CustomerNumberInvalid,
        [Description("Licensed Program Version Invalid")]
        LicensedVersionInvalid,
        /// <summary>
        /// Has no Description, so display code that reads the attribute must handle its absence
        /// here.
        /// </summary>
        Unspecified,
        [Description("Malformed Serial Code")]
        SerialCodeMalformed,
        [Description("Inactive Customer")]
        InactiveCustomer,
        [Description("Subscription Not Renewable")]
        SubscriptionNotRenewable,
        /// <summary>
        /// Count of the reasons declared above it, usable as an array size or loop bound; it must
        /// stay last.
        /// </summary>
        InvalidStatusCount,
    }

    /// <summary>
    /// None is zero, so an unset profile is distinguishable from Normal and Demo.
    /// </summary>
    public enum LicenseProfiles
    {
        None,
        Normal,
        Demo
    }
    public enum LicenseTypes
    {
        None,
        Online,
        Offline,
        Subscription,
        Installment,
        Trial
    }
    /// <summary>
    /// Identifies the licensed products.  
    /// The values of this enumeration are explicitly encoded into license data.
    /// </summary>
    public enum LicensedProducts
    {
        /// <summary>
        /// Invalid.
        /// </summary>
        None = 0,
        /// <summary>
        /// Values are written into license data, so existing numbers must never change; add
        /// products only at the end.
        /// </summary>
        [Description("Food Processor")]
        FoodProcessor,
        [Description("Genesis R&D")]
        Genesis,
        /// <summary>
        /// Members without a Description attribute need a fallback when shown to users.
        /// </summary>
        Security,
        CyvazaPort,
        [Description("Genesis API")]
        GenesisApi,
        [Description("Genesis R&D Supplements")]
        GenesisSupplements,
    }

    /// <summary>
    /// Three ways to build a license: from stored text with its serial and key, from a product,
    /// profile and version, or from a validation key alone.
    /// </summary>
    public interface ILicenseFactory
    {
        ILicense CreateLicenseFromLicenseText(string licenseText, string serial, ValidationKey key);

        ILicense CreateLicenseFromProduct(LicensedProducts product,
            LicenseProfiles profile, Version version);

        ILicense CreateLicenseFromValidationKey(ValidationKey validationKey);
    }

    public interface ICredentialSource
    {
        NetworkCredential GetCredential(Uri uri);
    }

    public enum TransactionType
    {
        /// <summary>
        /// Starts at one so a zero value never matches a real transaction type.
        /// </summary>
        Authorization = 1,
        Charge,
        Refund,
    }

    /// <summary>
    /// Charge takes an optional earlier authorization; when null the charge stands on its own.
    /// </summary>
    public interface IPaymentProcessor
    {
        [NotNull]
        string ProcessorName { get; }
        [NotNull]
        string PaymentMethod { get; }
        Transaction Authorize([NotNull] LicenseOrder order);
        Transaction Charge([NotNull] LicenseOrder order, Transaction approval = null);
        Transaction Refund(Transaction transaction, LicenseOrder order);
        Transaction Lookup(string processorTransactionId);
        IEnumerable<Transaction> LookupTransactions(DateTimeOffset start, DateTimeOffset? end);
        SubscriptionStatus GetSubscriptionStatus(Transaction subscriptionPurchase);
    }

    public interface ISubscriptionService
    {
        Task<decimal> GetRenewalCostAsync(ILicense license,
            TimeSpan? renewalDuration = null, CancellationToken? cancellation = null);
        /// <summary>
        /// Updates the license remotely with the configuration stipulated by the payment processor.
        /// Upon success, the license is updated in the current License instance.  
        /// The caller still needs to use an <code>ILicenseWriter</code> to persist the changes.
        /// </summary>
        /// <param name="license">An instance of <see cref="ILicense"/> that is to be renewed/extended.</param>
        Task<LicenseOrder> RenewAsync(ILicense license,
            IPaymentProcessor paymentProcessor = null, CancellationToken? cancellation = null);
    }

    /// <summary>
    /// Default combines Access, Assign and InstantiatedWithFixedConstructorSignature, so it is
    /// 0b111 = 7.
    /// </summary>
    [Flags]
    public enum ImplicitUseKindFlags : int
    {
        /// <summary>
        /// Denotes an implicit default for use.
        /// </summary>
        Default = Access | Assign | InstantiatedWithFixedConstructorSignature,
        /// <summary>
        /// Target entity has been accessed (invoked or inherited).
        /// </summary>
        Access = 1 << 0,

        /// <summary>
        /// Target entity is assigned (fields, properties).
        /// </summary>
        Assign = 1 << 1,

        ///<summary>
        /// Target entity has been instantiated via its non-parameterized constructor.
        /// </summary>
        InstantiatedWithFixedConstructorSignature = 1 << 2,
        /// <summary>
        /// Target entity has been instantiated somehow.
        /// </summary>
        InstantiatedNoFixedConstructorSignature = 1 << 3,
    }

    /// <summary>
    /// Default equals Itself (1) and WithMembers is Itself | Members, which is 3.
    /// </summary>
    [Flags]
    public enum ImplicitUseTargetFlags
    {
        /// <summary>
        /// Default target; equivalent to <see cref="Itself"/>.
        /// </summary>
        Default = Itself,
        /// <summary>
        /// Entity marked with attribute is considered used.
        /// </summary>
        Itself = 1 << 0,

        /// <summary>
        /// Members of entity marked with attribute are considered used.
        /// </summary>
        Members = 1 << 1,

        /// <summary> Entity marked with attribute and all its members considered used. </summary>
        WithMembers = Itself | Members
    }
}
