/*
 * Keeps a product license in a database, optionally mirrored to the Windows registry, and serves
 * it to the base LicenseStorage as serialized bytes. Loading reads the product's serial and the
 * customer number from a preference table and loads a registry copy and a per-machine activation
 * row. It then reconciles the two copies, or rebuilds a license from the serial when neither is
 * usable. Licenses that are not offline are refreshed from the activation server, and an expired
 * one gets a renewal attempt. The result is cached in _cachedBytes until ClearBytes or StoreBytes
 * replaces it. Registry access everywhere depends on LicensingConfig's
 * IsDatabaseStorageRegistryFallbackEnabled.
 */
using System;
using System.Data;
using System.Data.Common;
using AntiDebugging;
using JetBrains.Annotations;
using Microsoft.Win32;
using NLog;
using Cyvaza.Licensing.Config;

namespace Cyvaza.Licensing
{
    /// <summary>
    /// Every activation query and delete here is scoped to ProductToLoad, the Normal profile and
    /// this machine's unique id, so several machines and products can share one database.
    /// </summary>
    public sealed class DatabaseLicenseStorage : LicenseStorage
    {
        /// <summary>
        /// Passes a null factory to the base constructor; the base class decides what a null
        /// factory means.
        /// </summary>
        [UsedImplicitly]
        public DatabaseLicenseStorage(string connectionString, LicensedProducts product, Version productVersion = null, bool runMigrations = true)
            : this(connectionString, product, productVersion, runMigrations, null)
        {
        }

        public DatabaseLicenseStorage(string connectionString, LicensedProducts product, Version productVersion = null, bool runMigrations = true, ILicenseFactory licenseFactory = null)
            : base(licenseFactory)
        {
            // An empty string is rejected with the same ArgumentNullException as null.
            if (string.IsNullOrEmpty(connectionString))
                throw new ArgumentNullException("connectionString");

            // None is rejected up front; StorageCode would also throw for it later, since None has
            // no storage code.
            if (product == LicensedProducts.None)
                throw new ArgumentOutOfRangeException("product");

            this._productVersion = productVersion;

            // The SQL implementation is used unless the string mentions "OLEDB" without
            // "Microsoft.Jet" (case-insensitive). For example, "Data Source=srv;Initial
            // Catalog=db" gets SqlDbStorageImpl, "Provider=SQLOLEDB;..." gets OleDbStorageImpl,
            // and "Provider=Microsoft.Jet.OLEDB.4.0;.." contains both texts and gets
            // SqlDbStorageImpl.
            _impl = !CoreExtensions.ContainsText(connectionString, "OLEDB", StringComparison.OrdinalIgnoreCase)
                    || CoreExtensions.ContainsText(connectionString, "Microsoft.Jet", StringComparison.OrdinalIgnoreCase)
                ? new SqlDbStorageImpl(connectionString) as ILicenseDatabase
                : new OleDbStorageImpl(connectionString) as ILicenseDatabase;
            _productToLoad = product;

            // Migrations run before any load, and through the same implementation the later
            // queries use.
            if (runMigrations)
                this.Migrate();
        }

        private readonly Version _productVersion;
        private readonly ILicenseDatabase _impl;
        /// <summary>
        /// Serialized license from the last successful load or store; null makes the next LoadBytes
        /// go back to the stores. Callers only ever receive copies of it, so they cannot alter the
        /// cache.
        /// </summary>
        private byte[] _cachedBytes;

        /// <summary>
        /// These properties pass through to the chosen implementation, which supplies the
        /// provider-specific SQL text and parameter syntax used by every query below.
        /// </summary>
        public DbConnectionStringBuilder ConnectionStringBuilder { get { return _impl.ConnectionStringBuilder; } }
        public string ServerName { get { return _impl.ServerName; } }
        public string SelectPrefByName { get { return _impl.SelectPrefByName; } }
        public string InsertOrUpdatePrefByName { get { return _impl.InsertOrUpdatePrefByName; } }
        public string CountByMachineId { get { return _impl.CountByMachineId; } }
        public string SelectActivationByMachineId { get { return _impl.SelectActivationByMachineId; } }
        public string InsertOrUpdateActivationByMachineId { get { return _impl.InsertOrUpdateActivationByMachineId; } }
        public string DeleteActivationByMachineId { get { return _impl.DeleteActivationByMachineId; } }

        public LicensedProducts ProductToLoad { get { return _productToLoad; } }
        private readonly LicensedProducts _productToLoad;

        protected override string StorageTypeName
        {
            get { return "DATABASE"; }
        }

        private Version VersionToUse
        {
            // An explicit constructor version wins; otherwise the running executable's version is
            // used. The result can be null, and then DeserializeLicense leaves a license's version
            // bounds untouched.
            get { return this._productVersion ?? License.RunningProcessExeVersion?.ToVersion(); }
        }

        /// <summary>
        /// Preference key of the customer number; unlike the serial, whose key comes from
        /// StorageCode, it is shared by all products.
        /// </summary>
        private const string CustomerNumberServerKey = "CustomerNumber";
        private string ThisDatabase
        {
            get { return _impl.DatabaseName; }
        }


        /// <summary>
        /// Routes parameter creation through the implementation so the same calling code works for
        /// both providers.
        /// </summary>
        public void SetParameter(IDbCommand cmd, string paramName, string paramValue, DbType paramType = DbType.String)
        {
            _impl.SetParameter(cmd, paramName, paramValue, paramType);
        }

        /// <summary>
        /// Callers here open the returned connection themselves and dispose it with a using block.
        /// </summary>
        public IDbConnection GetConnection()
        {
            return _impl.GetConnection();
        }


        public void Migrate()
        {
            var migrator = new DatabaseUpgrader(_impl);
            migrator.Upgrade();
        }

        protected override byte[] LoadBytes()
        {
            // A cache hit skips all database, registry and server work.
            if (_cachedBytes != null)
                return CoreExtensions.CopyArray(_cachedBytes);

            string productSerial, serial, customerNumber;
            // A failure while reading preferences is logged inside the call and leaves the outputs
            // null, so loading continues as if nothing were stored.
            LoadSerialAndCustomerNumber(out productSerial, out serial, out customerNumber);
            var registryLicense = LoadFromRegistry();
            // Exceptions from opening the connection or running the activation query are not
            // caught there, so they propagate out of LoadBytes.
            var databaseLicense = LoadFromDbStorage();
            // The product's storage code travels on as the key that HandleMissingSerial reports;
            // serial and customer number may come back replaced by the values actually used.
            var license = LoadProductLicense(registryLicense, databaseLicense, productSerial, ref serial, ref customerNumber);
            if (license == null)
            {
                if (Log.IsDebugEnabled)
                    Log.Debug("No license could be loaded from database storage. ");
                return null;
            }

            // Offline licenses skip the activation server entirely.
            if (license.LicenseType != LicenseTypes.Offline)
            {
                if (license.UpdateFromActivationServer())
                {
                    // A refreshed license that turns out invalid is returned without being cached
                    // or saved, so the next load consults the stores and the server again.
                    if (!license.IsValid())
                    {
                        LogInvalidStatus(license);
                        return SerializeLicense(license);
                    }
                    // Only a valid, freshly refreshed license is mirrored to both registry and
                    // database.
                    SaveToAllRegistryStorages(license);
                }
            }

            // Renewal is attempted after the server refresh, and whatever comes back, renewed or
            // not, is what gets cached.
            license = ResolveLicenseActivation(license, serial, customerNumber);
            _cachedBytes = SerializeLicense(license);
            return CoreExtensions.CopyArray(_cachedBytes);
        }

        protected override void StoreBytes(byte[] data)
        {
            // Null or empty data clears the cache; otherwise a copy is kept so later changes to
            // the caller's array don't leak in.
            _cachedBytes = data != null && data.Length != 0 ? CoreExtensions.CopyArray(data) : null;
            var license = DeserializeLicense(data);
            if (license == null)
                return;
            // Serial and customer number preferences are written for every license that
            // deserializes. Online licenses reach the activation rows only through the load-time
            // refresh, while offline ones are written to both stores right away.
            SaveSerialAndCustomerNumber(license);
            if (license.LicenseType == LicenseTypes.Offline)
                SaveToAllRegistryStorages(license);
        }

        protected override ILicense DeserializeLicense(byte[] data)
        {
            // Fills in missing version bounds to cover the whole major version. With version 7.3,
            // a license without bounds gets MinVersion 7.0 and MaxVersion 7.65535; bounds that are
            // already set are kept.
            var license = base.DeserializeLicense(data);
            if (license == null)
                return null;
            var version = VersionToUse;
            if (version == null)
                return license;
            if (license.MinVersion == null)
                license.MinVersion = new Version(version.Major, 0);
            if (license.MaxVersion == null)
                license.MaxVersion = new Version(version.Major, 65535);
            return license;
        }

        protected override bool ClearBytes()
        {
            // Returns whether an activation row was deleted; the registry removal does not affect
            // the result.
            _cachedBytes = null;
            return ClearCacheLoadIfNeeded();
        }

        private static string StorageCode(LicensedProducts p)
        {
            // The returned code is the preference key holding this product's serial, and it is
            // also bound as prefKey when selecting an activation. Products without a case throw.
            switch (p)
            {
                case LicensedProducts.FoodProcessor:
                    return "floproc";
                case LicensedProducts.Genesis:
                    return "genesis";
                case LicensedProducts.Security:
                    return "security";
                case LicensedProducts.CyvazaPort:
                    return "port";
                case LicensedProducts.GenesisApi:
                    return "genesisapi";
                case LicensedProducts.GenesisSupplements:
                    return "dbgsupp";
                default:
                    throw new ArgumentOutOfRangeException("Product was not supported");
            }
        }

        private string SelectPrefValueByPrefKey(IDbConnection conn, string prefKey)
        {
            using (var cmd = conn.CreateCommand())
            {
                // ExecuteScalar yields null when no preference row matches, and callers read that
                // as "not stored yet".
                cmd.CommandText = this.SelectPrefByName;
                SetParameter(cmd, "prefKey", prefKey);
                return (string)cmd.ExecuteScalar();
            }
        }

        /// <summary>
        /// Combines the registry and database copies into one license, then lines it up with the
        /// serial and customer number from preferences. When one copy is missing, the other is
        /// copied into its place.
        /// </summary>
        private ILicense LoadProductLicense(ILicense registryLicense, ILicense databaseLicense, string storageCode, ref string serial, ref string customerNumber)
        {
            ILicense license = null;
            // With neither copy present, the license is rebuilt from the stored serial or from the
            // legacy registry.
            if (registryLicense == null && databaseLicense == null)
            {
                if (!EnsureSerialNumber(ref serial, ref customerNumber, out license))
                    return null;
                return license;
            }
            if (registryLicense == null)
            {
                if (Log.IsInfoEnabled)
                    Log.Info("Registry License did not exist; storing local license and continuing. ");
                license = databaseLicense;
                SaveToRegistry(databaseLicense);
            }
            else if (databaseLicense == null)
            {
                if (Log.IsInfoEnabled)
                    Log.Info("Database License did not exist; storing local license and continuing. ");
                SaveToDb(registryLicense);
                license = registryLicense;
            }
            // check if theyre same: 
            else if (databaseLicense.LicenseText != registryLicense.LicenseText)
            {
                // When the texts differ, a valid database copy overwrites the registry. Otherwise
                // a valid registry copy overwrites the database. If neither is valid, license
                // stays null and falls through to a rebuild below.
                var databaseValid = databaseLicense.IsValid();
                var registryValid = registryLicense.IsValid();
                if (databaseValid)
                {
                    //favor database license:
                    SaveToRegistry(databaseLicense);
                    license = databaseLicense;
                }
                else if (registryValid)
                {
                    // database license was not as valid
                    // maybe registry license has better or valid attributes that can be updated in the database
                    SaveToDb(registryLicense);
                    license = registryLicense;
                }
            }
            else
            {
                // if same validity prefer database value:
                license = databaseLicense;
            }

            // Reached when both copies differed and were both invalid.
            if (license == null)
            {
                if (!EnsureSerialNumber(ref serial, ref customerNumber, out license))
                    return null;
                return license;
            }

            // For example, a license carrying serial "A" with no serial preference stored goes
            // through the missing-serial path, which stores "A". A stored serial "B" instead wipes
            // both caches and rebuilds from "B".
            if (license.Serial != serial)
            {
                if (Log.IsInfoEnabled)
                    Log.Info("Replacing serial in earlier license ({0}) with identical or similiar license key {1}.", license.Serial, serial ?? "-none-");
                if (!HandleMissingSerial(storageCode, ref license, ref serial, ref customerNumber))
                    return null;
            }
            else if (license.CustomerNumber != customerNumber)
            {
                // The serial matched but the customer number did not, so the preference value wins
                // and the license is rebuilt with it.
                if (Log.IsErrorEnabled)
                    Log.Error("Customer number on license {0} did not match customer number on serial: {1}; using that number for license. ", license.CustomerNumber, customerNumber);
                if (!HandleMissingCustomerNumber(customerNumber, serial, out license))
                    return null;
            }
            return license;
        }

        private void LoadSerialAndCustomerNumber(out string productSerial, out string serial, out string customerNumber)
        {
            // All outputs start as null so any failure below leaves them null, not unassigned.
            productSerial = null;
            serial = null;
            customerNumber = null;
            try
            {
                // StorageCode runs inside the try, so an unsupported product is handled like a
                // read failure.
                productSerial = StorageCode(ProductToLoad);
                if (Log.IsDebugEnabled)
                    Log.Debug("Loading license from database for {0} from database on {1}.", productSerial, ThisDatabase, this.ServerName);
                using (IDbConnection conn = GetConnection())
                {
                    conn.Open();
                    serial = SelectPrefValueByPrefKey(conn, productSerial);
                    customerNumber = SelectPrefValueByPrefKey(conn, CustomerNumberServerKey);
                    if (Log.IsInfoEnabled)
                        Log.Info(serial == null
                            ? string.Format("License does not yet exist in DB for {0} from database on {1}.", productSerial, ThisDatabase, this.ServerName)
                            : string.Format("Found serial {0} for {1} from database on {2}.", serial, productSerial, ThisDatabase, this.ServerName));
                }
            }
            catch (Exception ex)
            {
                // Only exceptions IsFatal accepts are rethrown; all others are logged and
                // swallowed, and whatever outputs were already set are kept.
                if (CoreExtensions.IsFatal(ex))
                {
                    if (Log.IsFatalEnabled)
                        Log.Fatal(ex, "Unable to read settings from database serevr: {0} on: {1}", ThisDatabase, this.ServerName);
                    throw;
                }
                if (Log.IsErrorEnabled)
                    Log.Error(ex, "Unable to read settings from database serevr: {0} on: {1}", ThisDatabase, this.ServerName);
            }
        }

        /// <summary>
        /// If the database is totally lost or it's a first time installed machine, we need to be able to recover by reading the legacy registry
        /// as the last chance to have a license.
        /// </summary>
        private bool EnsureSerialNumber(ref string serial, ref string customerNumber, out ILicense license)
        {
            // The machine id is fetched only for this message, so it is skipped when Info logging
            // is off.
            if (Log.IsInfoEnabled)
            {
                var machineId = LicensingConfig.Current().GetMachineUniqueId();
                Log.Info("No licenses found in database storage for product {0} and versions {1}, on machine: {2}, with machine id: {3}", this.ProductToLoad, VersionToUse, Environment.MachineName, machineId);
            }
            // only try when not already set in DB
            if (serial == null)
            {
                // The legacy registry is tried only when the serial preference was missing
                // entirely. An empty string skips it and later yields an InvalidLicense.
                if (!TryGetNoLongerUsedLegacyMachineCode(out serial, out customerNumber))
                {
                    if (Log.IsWarnEnabled)
                        Log.Warn("Last chance failed.");
                    license = null;
                    return false;
                }
            }
            // A false result may still come with an InvalidLicense in the out value, but both
            // callers discard it and return null.
            return LicenseFromSerialAndCustomerNumber(serial, customerNumber, out license);
        }

        private bool HandleMissingSerial(string productSerial, ref ILicense license, ref string serial, ref string customerNumber)
        {
            // With no serial in preferences, the license's own serial and customer number are
            // persisted and then used for the rebuild.
            if (string.IsNullOrEmpty(serial))
            {
                if (Log.IsInfoEnabled)
                    Log.Info("Serial was not loaded from database; storing license number {0} for product {0} now. ", license.Serial, productSerial);
                SaveSerialAndCustomerNumber(license);
                serial = license.Serial;
                customerNumber = license.CustomerNumber;
            }
            else
            {
                // Otherwise the stored serial differs from the license. The registry copy and this
                // machine's activation row are removed before the rebuild, and finding no
                // activation row to delete is treated as a load failure.
                if (!ClearCacheLoadIfNeeded())
                {
                    throw new LicenseStorageException("License could not be loaded. It did not exist or could not be parsed.");
                }
            }
            return LicenseFromSerialAndCustomerNumber(serial, customerNumber, out license);
        }

        private bool HandleMissingCustomerNumber(string customerNumber, string serial, out ILicense license)
        {
            // The caches are wiped and the license is rebuilt from the same serial with the
            // customer number from preferences; deleting no activation row throws.
            if (!ClearCacheLoadIfNeeded())
            {
                throw new LicenseStorageException("License could not be loaded. It did not exist or could not be parsed.");
            }
            return LicenseFromSerialAndCustomerNumber(serial, customerNumber, out license);
        }

        private ILicense ResolveLicenseActivation(ILicense license, string serial, string customerNumber)
        {
            // Renewal is attempted only for a license that is invalid because it expired. Valid
            // licenses and every other invalid status are returned unchanged.
            if (license.IsValid() || license.InvalidStatus != InvalidStatus.Expired)
            {
                if (Log.IsDebugEnabled)
                    Log.Debug("License is valid. ");
                return license;
            }
            if (Log.IsDebugEnabled)
                Log.Debug("License has expired, trying to reactive the license. ");

            // try and update it:
            var subscriber = new DefaultSubscriptionService((ICredentialSource)license);
            try
            {
                // Blocks on the asynchronous renewal. A failure there surfaces as an exception and
                // is handled by the catch below.
                var updatedData = subscriber.RenewAsync(license).Result;
                if (updatedData != null)
                {
                    if (Log.IsInfoEnabled)
                        Log.Info("Reactivated expired license. ");
                }
                else
                {
                    if (Log.IsErrorEnabled)
                        Log.Error("Could not reactivate expired license {0}", license.Id);
                }
                // The stores are updated only when renewal returned data and the following server
                // refresh succeeded.
                if (updatedData != null && license.UpdateFromActivationServer())
                {
                    this.SaveToAllRegistryStorages(license);
                }
                else
                {
                    if (Log.IsErrorEnabled)
                        Log.Error(String.Format("Could not reactivate expired license {0}; same as softwareasset will not save.", license.Id));
                }
            }
            catch (Exception ex)
            {
                if (CoreExtensions.IsFatal(ex))
                    throw;
                if (Log.IsErrorEnabled)
                    Log.Error(ex, "Could not reactivate expired license {0}", license.Id);
            }
            // The same license object is returned whether or not renewal worked, and LoadBytes
            // caches it either way.
            return license;
        }

        /// <summary>
        /// gets the last chance at a valid license from the legacy registry location.
        /// </summary>
        private bool TryGetNoLongerUsedLegacyMachineCode(out string serialNumber, out string customerNumber)
        {
            serialNumber = null;
            customerNumber = null;
            // The legacy lookup obeys the same configuration switch as every other registry access
            // here.
            if (!LicensingConfig.Current().IsDatabaseStorageRegistryFallbackEnabled)
            {
                if (Log.IsDebugEnabled)
                    Log.Debug("Database storage to registry fallback is disabled");
                return false;
            }
            try
            {
                // Both keys sit under HKEY_LOCAL_MACHINE. The key built for None holds the shared
                // customer number, and the product's key holds its serial.
                var commonKey = ProductRegistry.GetLegacyRegistryKey(LicensedProducts.None);
                var productKey = ProductRegistry.GetLegacyRegistryKey(this.ProductToLoad);

                using (var productSubkey = Registry.LocalMachine.OpenSubKey(productKey))
                {
                    if (productSubkey != null)
                    {
                        // Values are trimmed; a missing value gives null rather than an exception.
                        serialNumber = ((string)productSubkey.GetValue("serial"))?.Trim();
                    }
                    else
                        return false;
                }

                using (var commonSubkey = Registry.LocalMachine.OpenSubKey(commonKey))
                {
                    if (commonSubkey != null)
                    {
                        customerNumber = ((string)commonSubkey.GetValue("CustomerNumber"))?.Trim();
                    }
                    else
                        return false;
                }
            }
            catch (Exception ex)
            {
                // Non-fatal problems, such as denied access or a value that is not a string,
                // simply mean there is no legacy license.
                if (CoreExtensions.IsFatal(ex))
                    throw;
                // nothing needed to be done, legacy or none existing.
                return false;
            }
            // Both values must be non-empty. Outputs may still hold a partial result when false is
            // returned, for instance a serial found without a customer number.
            return !string.IsNullOrEmpty(serialNumber) && !string.IsNullOrEmpty(customerNumber);
        }

        private bool LicenseFromSerialAndCustomerNumber(string serialNumber, string customerNumber, out ILicense license)
        {
            // A blank serial produces an InvalidLicense marked SerialCodeInvalid, so the out value
            // is never null.
            if (string.IsNullOrWhiteSpace(serialNumber))
            {
                license = new InvalidLicense(this.ProductToLoad, this.VersionToUse, InvalidStatus.SerialCodeInvalid);
                return false;
            }
            // A fresh Normal-profile license for this product and version is built from the serial
            // and customer number.
            license = LicenseFactory.CreateLicenseFromProduct(ProductToLoad, LicenseProfiles.Normal, VersionToUse);
            license.SetLicenseTextOrSerial(serialNumber);
            license.CustomerNumber = customerNumber;
            if (Log.IsInfoEnabled)
            {
                var endpoint = license.LicenseService;
                Log.Info("Returning new license after updating license with URL: {0}", endpoint.Url);
            }

            // Only a valid rebuilt license is written to both stores; an invalid one is logged and
            // handed back with false.
            if (!license.IsValid())
            {
                LogInvalidStatus(license);
                return false;
            }
            else
            {
                SaveToAllRegistryStorages(license);
                return true;
            }
        }

        private void LogInvalidStatus(ILicense license)
        {
            if (Log.IsErrorEnabled)
            {
                // The status is logged through its enum description text.
                var invalidStatus = EnumRegistry.ToDescription(license.InvalidStatus);
                Log.Error("The last chance, registry license, is invalid for the following reason: {0}. The final license will have invalid status: {0}", invalidStatus, invalidStatus);
            }
        }

        private bool ClearCacheLoadIfNeeded()
        {
            if (Log.IsInfoEnabled)
                Log.Info("Handling: clearing license cache ... ");
            // The registry copy is removed first; the return value reflects only whether the
            // database delete removed any row.
            ClearRegistryStorage();
            return ClearDbMachineAndProductCache();
        }

        private void SaveToAllRegistryStorages(ILicense license)
        {
            // Any save failure is logged and rethrown. Because the registry is written first, a
            // database failure leaves the registry already updated.
            try
            {
                SaveToRegistry(license);
                SaveToDb(license);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Could not save license to all database and registry stores: serial: {0} on ID {1}", license.Serial, license.Id);

                throw;
            }
        }

        private void SaveToRegistry(ILicense license)
        {
            if (!LicensingConfig.Current().IsDatabaseStorageRegistryFallbackEnabled)
            {
                if (Log.IsDebugEnabled)
                    Log.Debug("Database storage to registry is disabled. ");
                return;
            }

            if (Log.IsDebugEnabled)
                Log.Debug("Saving license to registry storage fallback . . .");

            // Writes through the product's default registry storage, the same one LoadFromRegistry
            // reads and ClearRegistryStorage removes.
            ProductRegistry.GetDefaultRegistryStorage(this.ProductToLoad).Save(license);
        }

        private ILicense LoadFromRegistry()
        {
            if (!LicensingConfig.Current().IsDatabaseStorageRegistryFallbackEnabled)
            {
                if (Log.IsDebugEnabled)
                    Log.Debug("Database storage to registry is disabled. ");
                return null;
            }
            var regStorage = ProductRegistry.GetDefaultRegistryStorage(this.ProductToLoad);

            ILicense registryLicense = null;
            try
            {
                registryLicense = regStorage.Load();
                if (Log.IsDebugEnabled)
                    Log.Debug("Loaded registry stored license: {0}", registryLicense == null ? "-none-" : registryLicense.LicenseText);
            }
            catch (Exception ex)
            {
                // A non-fatal load error counts as "no registry license" and returns null.
                if (CoreExtensions.IsFatal(ex))
                    throw;
                if (Log.IsInfoEnabled)
                    Log.Info("Cannot load registry");
                //nothing to do, good for us, no old fashioned registry license      
            }

            return registryLicense;
        }

        private ILicense LoadFromDbStorage()
        {
            // The product and profile enum names, the product's storage code and the machine id
            // together select at most one activation row.
            var productName = EnumRegistry.GetName(this.ProductToLoad);
            var profile = LicenseProfiles.Normal;
            var profileName = EnumRegistry.GetName(profile);

            var machineId = LicensingConfig.Current().GetMachineUniqueId();

            if (Log.IsDebugEnabled)
                Log.Debug("Refreshing license in database for {0} at {1} and machine ID: {1} ...", productName, profileName, machineId);

            using (var connection = GetConnection())
            using (var command = connection.CreateCommand())
            {
                connection.Open();
                command.CommandText = this.SelectActivationByMachineId;
                SetParameter(command, "prefKey", StorageCode(this.ProductToLoad));
                SetParameter(command, "machineId", machineId.ToString());
                SetParameter(command, "productName", productName);
                SetParameter(command, "profile", profileName);

                // Only reading and parsing the row are guarded below. Column 0 holds the license
                // text and column 1 its version string.
                using (var dataReader = command.ExecuteReader(CommandBehavior.SingleRow))
                {
                    try
                    {
                        if (!dataReader.Read())
                        {
                            if (Log.IsInfoEnabled)
                                Log.Info(String.Format("Activation was not found in database. Product: {0}, profile: {1}; machine id: {2}", productName, profileName, machineId));
                            return null;
                        }
                        var licenseText = (string)dataReader[0];
                        var licenseVersion = (string)dataReader[1];
                        if (Log.IsDebugEnabled)
                            Log.Debug("Loaded license {0} version {1} from database. ", licenseVersion, licenseText);

                        var version = VersionToUse;
                        // The key passed to the factory is derived from product, Normal profile
                        // and version, so the current version affects how stored text is turned
                        // into a license.
                        var key = ProductRegistry.GetKeyForProduct(ProductToLoad, profile, version);

                        if (Log.IsInfoEnabled)
                            Log.Info("Creating license from text with key {0} with {1} {2} {3}", key, this.ProductToLoad, profile, version);
                        return LicenseFactory.CreateLicenseFromLicenseText(licenseText, licenseVersion, key);
                    }
                    catch (Exception ex)
                    {
                        if (CoreExtensions.IsFatal(ex))
                            throw;
                        if (Log.IsErrorEnabled)
                            Log.Error(ex, "Unable to load license from database");
                        return null;
                    }
                }
            }
        }

        private void ClearRegistryStorage()
        {
            if (!LicensingConfig.Current().IsDatabaseStorageRegistryFallbackEnabled)
            {
                if (Log.IsDebugEnabled)
                    Log.Debug("Database storage to registry is disabled. ");
                return;
            }

            // Removal runs only when registry fallback is enabled, and its result is not used.
            var success = ProductRegistry.GetDefaultRegistryStorage(this.ProductToLoad).Remove();
        }

        private bool ClearDbMachineAndProductCache()
        {
            using (var connection = GetConnection())
            using (var command = connection.CreateCommand())
            {
                connection.Open();
                command.CommandText = this.DeleteActivationByMachineId;
                SetParameter(command, "machineId", LicensingConfig.Current().GetMachineUniqueId().ToString());
                SetParameter(command, "productName", EnumRegistry.GetName(this.ProductToLoad));
                SetParameter(command, "profile", EnumRegistry.GetName(LicenseProfiles.Normal));
                // Deletes this machine's activation row for the product and Normal profile. Zero
                // affected rows gives false, which the missing-serial and missing-customer paths
                // treat as fatal.
                return command.ExecuteNonQuery() > 0;
            }
        }

        private void SaveToDb(ILicense license)
        {
            if (Log.IsDebugEnabled)
            {
                Log.Debug("Saving License to database. ");
            }
            // A license with no machine code is never written to the activation table; only a
            // warning is logged.
            if (license.ForMachineCode == null)
            {
                if (Log.IsWarnEnabled)
                    Log.Warn("Will save a canon license not associated with a machine license: {0}; at {1}", license.Serial, license.LicenseText);
                return;
            }
            // The row carries the license text together with this machine's id, name and code,
            // filed under the product and Normal profile names.
            using (var connection = GetConnection())
            using (var command = connection.CreateCommand())
            {
                connection.Open();
                command.CommandText = this.InsertOrUpdateActivationByMachineId;
                var licenseText = license.LicenseText;
                var machineId = LicensingConfig.Current().GetMachineUniqueId().ToString();
                var machineCode = license.ForMachineCode;
                var machineName = Environment.MachineName;
                SetParameter(command, "activationValue", licenseText);
                SetParameter(command, "machineId", machineId);
                SetParameter(command, "productName", EnumRegistry.GetName(ProductToLoad));
                SetParameter(command, "profile", EnumRegistry.GetName(LicenseProfiles.Normal));
                SetParameter(command, "machineName", machineName);

                SetParameter(command, "machineId", machineId);
                SetParameter(command, "activationValue", licenseText);
                SetParameter(command, "productName", EnumRegistry.GetName(ProductToLoad));
                SetParameter(command, "profile", EnumRegistry.GetName(LicenseProfiles.Normal));

                SetParameter(command, "forMachineCode", machineCode.ToString());

                var rows = command.ExecuteNonQuery();
            }
        }

        private void SaveSerialAndCustomerNumber(ILicense license)
        {
            // Serial and customer number are written separately, each through its own connection.
            var productSerial = StorageCode(ProductToLoad);
            SaveToDb(productSerial, license.Serial);
            SaveToDb(CustomerNumberServerKey, license.CustomerNumber);
        }

        private void SaveToDb(string key, string value)
        {
            using (var connection = GetConnection())
            using (var command = connection.CreateCommand())
            {
                connection.Open();
                // Runs the implementation's insert-or-update preference statement with the given
                // key and value.
                command.CommandText = this.InsertOrUpdatePrefByName;

                for (int i = 0; i < 2; i++)
                {
                    SetParameter(command, "value", value);
                    SetParameter(command, "prefKey", key);
                }
                int rows = command.ExecuteNonQuery();
            }
        }
    }
}
