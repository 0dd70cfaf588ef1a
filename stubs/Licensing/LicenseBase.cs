// Stand-in for the commercial licence engine (LicenseBase with LicenseStatus, LicenseException and
// ValidationFailureArgs), a component no package registry serves. It is a licence check, so it
// refuses: no licence text or serial is ever accepted, Status is never Valid, RequestLicense reports
// failure, and no key, setting, date or flag turns it valid. Only the members the project calls
// are here.
// The validation key handed to a constructor is kept as UserData, which the project reads back
// as its ActivationCode (the key that names product and profile).
using System;
using System.Net;

namespace AntiDebugging
{
    /// <summary>
    /// Engine status flags, one bit each; Valid (zero) is the only passing status.
    /// </summary>
    [Flags]
    public enum LicenseStatus
    {
        Valid = 0,
        SerialCodeInvalid = 1 << 0,
        SignatureInvalid = 1 << 1,
        MachineCodeInvalid = 1 << 2,
        Expired = 1 << 3,
        ActivationFailed = 1 << 4,
        UsageDaysExceeded = 1 << 5,
        UniqueUsageDaysExceeded = 1 << 6,
        ExecutionsExceeded = 1 << 7,
        EvaluationExpired = 1 << 8,
        UsageModeInvalid = 1 << 9,
        DomainInvalid = 1 << 10,
        InstancesExceeded = 1 << 11,
        RunTimeExceeded = 1 << 12,
        CumulativeRunTimeExceeded = 1 << 13,
        ServiceNotFound = 1 << 14,
        Deactivated = 1 << 15,
        DateRollbackDetected = 1 << 16,
        LocalTimeInvalid = 1 << 17,
        EvaluationTampered = 1 << 18,
        AssemblyTampered = 1 << 19,
        DebuggerDetected = 1 << 20,
        RemoteSessionDetected = 1 << 21,
        VirtualMachineDetected = 1 << 22,
    }

    /// <summary>
    /// A licensing failure reported by the engine; the base of the storage failures.
    /// </summary>
    public class LicenseException : Exception
    {
        public LicenseException(string message) : base(message)
        {
        }

        public LicenseException(string message, Exception exception) : base(message, exception)
        {
        }
    }

    /// <summary>
    /// Arguments of the engine's validation-failed notification.
    /// </summary>
    public class ValidationFailureArgs : EventArgs
    {
    }

    public class LicenseBase : IDisposable
    {
        private Exception lastError;
        private Exception activationFailure;

        public LicenseBase()
        {
        }

        public LicenseBase(string validationKey)
        {
            UserData = validationKey;
        }

        public LicenseBase(string licenseCode, string validationKey)
            : this(validationKey)
        {
            LicenseText = licenseCode;
        }

        public LicenseBase(EditionLevel storageMode, string validationKey)
            : this(validationKey)
        {
        }

        public LicenseBase(EditionLevel storageMode, string licenseCode, string validationKey)
            : this(licenseCode, validationKey)
        {
        }

        // Nothing is ever verified, so everything a verified licence would carry stays empty.
        public long Id => 0;
        public DateTime IssueDate => DateTime.MinValue;
        public DateTime ExpirationDate => DateTime.MaxValue;
        public bool HasExpiration => false;
        public bool HasFeatures => false;
        public bool HasFeatureBits => false;
        public byte[] ForMachineCode => null;
        public int UserCount => 0;
        public short MaxActivations => 0;
        public bool IsLocal => false;
        public bool AllowChangeUser => false;

        public string LicenseText { get; set; }
        public string UserData { get; set; }
        public string ActivationKey { get; set; }
        public string ServerUrl { get; set; }
        public string ServiceUrl { get; set; }
        public string SettingsFilePath { get; set; }
        public string ActivationContext { get; set; }
        public string ActivationResponse => null;

        /// <summary>
        /// Never Valid: an activation refused by the service reads as ActivationFailed, anything
        /// else (with or without licence text) as a signature that cannot be verified.
        /// </summary>
        public LicenseStatus Status => activationFailure != null ? LicenseStatus.ActivationFailed : LicenseStatus.SignatureInvalid;

        public bool ContainsFeatureBit(int bit, bool checkAll) => false;

        public string GetExtendedData(string key, string section) => null;

        public string ReadSetting(string key, string section) => null;

        /// <summary>
        /// The service refuses every licence, so each one counts as disabled.
        /// </summary>
        public bool CheckLicenseDisabledInService() => true;

        public bool InitiateActivationResponse(string response)
        {
            lastError = new LicenseException("The activation response was refused.");
            return false;
        }

        /// <summary>
        /// Asks for a licence for a serial. A serial of other characters than letters, digits and
        /// dashes cannot be read and is worth a retry with a corrected one (Always); any other is
        /// refused (Once), with ActivationFailed recorded.
        /// </summary>
        public RetryMode RequestLicense(string serial, string userData)
        {
            if (string.IsNullOrWhiteSpace(serial) || !IsReadableSerial(serial))
            {
                lastError = new LicenseException("The serial cannot be read.");
                return RetryMode.Always;
            }

            activationFailure = lastError = new LicenseException("The activation of the serial was refused.");
            return RetryMode.Once;
        }

        public Exception GetStatusException(LicenseStatus status)
        {
            return status == LicenseStatus.ActivationFailed ? activationFailure : null;
        }

        public void ClearInvalidStatus()
        {
            activationFailure = null;
        }

        public Exception GetLastError() => lastError;

        public virtual byte[] GetLocalMachineCode() => null;

        public virtual void InitWebRequest(HttpWebRequest request)
        {
        }

        public void ReleaseResources()
        {
            LicenseText = null;
            UserData = null;
        }

        public void Dispose()
        {
            ReleaseResources();
        }

        private static bool IsReadableSerial(string serial)
        {
            foreach (var c in serial)
            {
                if (!char.IsLetterOrDigit(c) && c != '-')
                    return false;
            }
            return true;
        }
    }
}
