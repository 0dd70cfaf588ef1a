/*
 * Extends LicenseBase with credentials for license web requests: a serial, a username and a
 * password, each set directly or falling back to license settings. InitWebRequest raises the
 * credential event, sets default proxy credentials and, except for the ping path, adds basic
 * authorization from Username and Password. Interface members map onto differently named base
 * properties.
 */
using System;
using System.Net;
using System.Security;
using NLog;
using Cyvaza.Licensing.Config;
using AntiDebugging;

namespace Cyvaza.Licensing
{
    public partial class CyvazaCryptoLicense : LicenseBase, ICredentialSource, IDisposable, ILicenseCredentials
    {
        #region  Constructors 
        public CyvazaCryptoLicense(ValidationKey validationKey)
            : base((string)validationKey)
        {

        }

        public CyvazaCryptoLicense(string licenseCode, ValidationKey validationKey)
            : base(licenseCode, (string)validationKey)
        {

        }

        public CyvazaCryptoLicense(EditionLevel storageMode, ValidationKey validationKey)
            : base(storageMode, (string)validationKey)
        {

        }

        public CyvazaCryptoLicense(EditionLevel storageMode, string licenseCode, ValidationKey validationKey)
            : base(storageMode, licenseCode, (string)validationKey)
        {

        }

        public CyvazaCryptoLicense()
             : base()
        {

        }
        #endregion

        private event EventHandler<WebRequestEventArgs> CredentialChanged;

        event EventHandler<WebRequestEventArgs> ILicenseCredentials.CredentialChanged
        {
            add
            {
                CredentialChanged += value;
            }

            remove
            {
                CredentialChanged -= value;
            }
        }

        public string Serial
        {
            get
            {
                // An explicitly set serial wins; otherwise the value is read from settings on
                // every access and is not cached.
                return serial ?? ReadSetting(License.SerialKey, License.SettingsSection);
            }

            set
            {
                serial = value;
            }
        }

        public SecureString Password
        {
            get
            {
                // Derived lazily from Serial on first read and then cached, so a later change to
                // Serial does not refresh it unless Password is set back to null.
                return password ?? (password = OAuth2Credentials.DecryptToSecureString(Serial));
            }

            set
            {
                password = value;
            }
        }
        
        public string Username
        {
            get
            {
                // The settings value is read even when userName is set, so the debug log can show
                // both candidates.
                var config = ReadSetting(License.CustomerNumberKey, License.SettingsSection);
                var final = userName ?? config;

                if (Log.IsDebugEnabled)
                {
                    Log.Debug($"userName ({final}) ?? config ({config}) => ({final})");
                }

                return final;
            }

            set
            {
                userName = value;
            }
        }
        private string serial;
        private Logger logger;
        private string userName = null;
        private SecureString password = null;

        private Logger Log
        {
            get
            {
                return logger ?? (logger = LogManager.GetCurrentClassLogger());
            }
        }

        /// <summary>
        /// The machine identity is the current licensing configuration's unique id as bytes, not
        /// the base implementation's value.
        /// </summary>
        public override byte[] GetLocalMachineCode()
        {
            return LicensingConfig.Current().GetMachineUniqueId().GetBytes();
        }
        public RetryMode GetLicenseFromSerial(string serial, string userdata)
        {
            // A null serial throws before anything is stored or requested.
            this.Serial = serial ?? throw new ArgumentNullException(nameof(serial));

            return RequestLicense(serial, userdata);
        }
        public override void InitWebRequest(HttpWebRequest request)
        {
            // Subscribers see the request before the base setup and the credential steps below, so
            // those steps run after any handler changes.
            OnRequestCreated(request);
            base.InitWebRequest(request);

            // Proxy authentication uses the process's default credentials for every request,
            // including ping requests.
            request.Proxy.Credentials = CredentialCache.DefaultCredentials;

            // Ping requests return here, before the password check, so they get no basic
            // authorization and log no warning.
            if (request.RequestUri.AbsolutePath.EndsWith(ActivationConstants.CyvazaPingServicePath))
            {
                return;
            }

            // Reading Password here triggers its lazy derivation from Serial; a missing password
            // only logs a warning and sends the request without basic authorization.
            if (Password == null)
            {
                if (Log.IsWarnEnabled)
                {
                    Log.Warn("No password specified for web request credentials");
                }

                return;
            }

            OAuth2Credentials.ApplyBasicAuthorization(new NetworkCredential(Username, Password), request);
        }

        #region Events

        private void OnRequestCreated(HttpWebRequest request)
        {
            CredentialChanged?.Invoke(this, new WebRequestEventArgs(request));
        }

        #endregion
        /// <summary>
        /// Builds a new credential on each call, passing the URI's string form as the domain
        /// argument.
        /// </summary>
        NetworkCredential ICredentialSource.GetCredential(Uri uri)
        {
            return new NetworkCredential(Username, Password, uri.ToString());
        }

        /// <summary>
        /// Explicit implementation: Dispose is reachable only through an IDisposable reference and
        /// delegates to ReleaseResources.
        /// </summary>
        void IDisposable.Dispose()
        {
            ReleaseResources();
        }

        /// <summary>
        /// ActivationCode reads and writes the base UserData property.
        /// </summary>
        string ILicenseCredentials.ActivationCode
        {
            get
            {
                return UserData;
            }

            set
            {
                UserData = value;
            }
        }

        /// <summary>
        /// MachineCode is backed by ActivationKey.
        /// </summary>
        string ILicenseCredentials.MachineCode
        {
            get
            {
                return ActivationKey;
            }

            set
            {
                ActivationKey = value;
            }
        }

        /// <summary>
        /// ProductKey is backed by ServerUrl.
        /// </summary>
        string ILicenseCredentials.ProductKey
        {
            get
            {
                return ServerUrl;
            }

            set
            {
                ServerUrl = value;
            }
        }

        Exception ILicenseCredentials.GetLastError()
        {
            return GetLastError();
        }
    }
}
