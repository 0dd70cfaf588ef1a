/*
 * Keeps a product's license in step across three places: the serial and customer number in the
 * UPreferences table, a per-machine row in UMachineActivations, and the per-product registry
 * storage from ProductRegistry. LoadBytes first gets a machine license (registry first, then the
 * activation table), then reads the serial and customer number preferences. It then re-activates
 * through validateAndSave whenever these disagree or no license exists, falling back to legacy
 * HKLM registry values. Expired licenses are renewed last. Every helper opens its own OLE DB
 * connection, and SQL parameters are positional, so the order in which they are added must match
 * the order of the ? markers.
 */
using System;
using System.Data;
using System.Data.OleDb;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using LogicNP.CryptoLicensing;
using Cyvaza.Licensing.Config;

namespace Cyvaza.Licensing {

    /// <summary>
    /// This license storage reads and writes product license information from and to ODIN product databases.
    /// </summary>
    public class OdinDatabaseLicenseStorage : LicenseStorage {
        /// <summary>
        /// Returns the preference value for one name; ExecuteScalar yields null when no row
        /// matches.
        /// </summary>
        const string SelectPrefByName = @"SELECT [PreferenceValue] FROM [UPreferences] WHERE PreferenceName = ?";
        const string InsertOrUpdatePrefByName = @"
UPDATE [UPreferences] SET [PreferenceValue] = ? WHERE PreferenceName = ?
IF @@ROWCOUNT = 0
BEGIN    
    INSERT INTO [UPreferences] (OwnerId, PreferenceValue, PreferenceName) VALUES (0, ?, ?)
END";

        /// <summary>
        /// Used only to test whether an activation row exists for this machine, product and Normal
        /// profile.
        /// </summary>
        const string CountByMachineId = @"SELECT count(*) FROM [UMachineActivations] WHERE MachineId = ? AND ProductName = ? AND ProfileName = ?";
        /// <summary>
        /// Joins the activation row to the preference row named by the first parameter, so column 0
        /// is the license text and column 1 is the stored serial.
        /// </summary>
        const string SelectActivationByMachineId = @"SELECT [LicenseText], [PreferenceValue] FROM [UMachineActivations], [UPreferences] WHERE PreferenceName = ? AND MachineId = ? AND ProductName = ? AND ProfileName = ?";

        /// <summary>
        /// Same upsert pattern as the preference query, with ten positional parameters: four for
        /// the UPDATE (text, machine id, product, profile) and six for the INSERT.
        /// </summary>
        const string InsertOrUpdateActivationByMachineId = @"
UPDATE [UMachineActivations] SET [LicenseText] = ? WHERE MachineId = ? AND ProductName = ? AND ProfileName = ?
IF @@ROWCOUNT = 0
BEGIN    
    INSERT INTO [UMachineActivations] (MachineName, MachineId, LicenseText, ProductName, ProfileName, EmbeddedMachineId) VALUES (?, ?, ?, ?, ?, ?)
END";

        /// <summary>
        /// Removes only this machine's row for the current product and the Normal profile.
        /// </summary>
        const string DeleteActivationByMachineId = @"DELETE FROM [UMachineActivations] WHERE MachineId = ? AND ProductName = ? AND ProfileName = ?";
        /// <summary>
        /// Preference name shared by every product, unlike the per-product serial names from
        /// getSerialPrefIdForProduct.
        /// </summary>
        const string CustomerNumberPrefName = "CustomerNumber";


        /// <summary>
        /// Used only to pull server and database names for log messages; connections are built from
        /// _connectionString.
        /// </summary>
        readonly OleDbConnectionStringBuilder _connectionStringBuilder;
        readonly string _connectionString;
        readonly LicensedProducts _productToLoad;

        /// <summary>
        /// Creates a new instance of the OdinDatabaseLicenseStorage object with the specified ODIN database connection string and product to load.
        /// </summary>
        /// <param name="connectionString">The database connection string to use (a Microsoft ODBC connection string).</param>
        /// <param name="product">The product to load license and serial information for.</param>
        public OdinDatabaseLicenseStorage(string connectionString, LicensedProducts product) {
            // A null or empty string is reported as ArgumentNullException in both cases.
            if (string.IsNullOrEmpty(connectionString)) throw new ArgumentNullException("connectionString");
            if (product == LicensedProducts.None) throw new ArgumentOutOfRangeException("product");

            _connectionString = connectionString;
            // Parsing the string here means a malformed connection string fails at construction
            // rather than at the first load.
            _connectionStringBuilder = new OleDbConnectionStringBuilder(_connectionString); ;
            _productToLoad = product;
        }

        /// <summary>
        /// Gets the product to load license and serial information for.
        /// </summary>
        public LicensedProducts ProductToLoad { get { return _productToLoad; } }

        /// <summary>
        /// Overridden. Gets the display name of the storage type ("Odin database storage").
        /// </summary>
        protected override string StorageTypeName { get { return "Odin database storage"; } }

        /// <summary>
        /// Logging helper; reads the Data Source part of the parsed connection string.
        /// </summary>
        string ServerName { get { return _connectionStringBuilder.DataSource; } }
        /// <summary>
        /// Logging helper; reads the Initial Catalog keyword from the parsed connection string.
        /// </summary>
        string DatabaseName { get { return (string)_connectionStringBuilder["Initial Catalog"]; } }

        /// <summary>
        /// Overridden. Loads the license bytes from the database. Throws a LicenseStorageException if the loading fails.
        /// </summary>
        /// <returns>A ILicense as bytes.</returns>
        protected override byte[] LoadBytes() {
            // Runs outside the try below, so database failures inside loadMachineLicense (other
            // than reading a row) propagate out of LoadBytes.
            ILicense loadedLicense = loadMachineLicense();
            // Throws ArgumentOutOfRangeException for any product without a serial preference name,
            // before any database access.
            string serialPrefId = getSerialPrefIdForProduct(ProductToLoad);
            string serialToUse = null;
            string customerNumber = null;

            // Failures reading preferences are logged and swallowed, leaving serialToUse and
            // customerNumber null (or partly set), so the registry fallback below can still run.
            try {
                if (Log.IsDebugEnabled) {
                    Log.Debug("Loading serial under {0} from database {1} on {2}", serialPrefId, DatabaseName, ServerName);
                }

                using (OleDbConnection conn = new OleDbConnection(_connectionString)) {
                    conn.Open();

                    serialToUse = getPreference(conn, serialPrefId);
                    customerNumber = getPreference(conn, CustomerNumberPrefName);

                    if (Log.IsInfoEnabled) {
                        if (serialToUse == null) {
                            Log.Info("No serial found under {0} from database {1} on {2}", serialPrefId, DatabaseName, ServerName);
                        }
                        else {
                            Log.Info("Loaded serial {0} under {1} from database {2} on {3}", serialToUse, serialPrefId, DatabaseName, ServerName);
                        }
                    }
                }

            }
            catch (Exception ex) {
                // Only exceptions that IsAlwaysFatal marks are rethrown; all others become a log
                // entry.
                if (ex.IsAlwaysFatal()) throw;
                if (Log.IsErrorEnabled) {
                    Log.ErrorException(string.Format(CultureInfo.InvariantCulture, "Error loading serial from database {0} on {1}", DatabaseName, ServerName), ex);
                }
            }


            // Without a machine license a serial is needed from UPreferences, or else from the
            // legacy registry; if neither exists the install is treated as unlicensed and null is
            // returned.
            if (loadedLicense == null) {
                if (Log.IsInfoEnabled) {
                    Log.Info("No activated machine license found. Activating {0} {1} on machine {2} with id {3}", ProductToLoad, License.RunningProcessExeVersion, Environment.MachineName, LicensingConfig.Current().GetMachineUniqueId());
                }
                if (serialToUse == null && !isFallbackToRegistrySuccessful(out serialToUse, out customerNumber)) {
                    // probably not licensed yet
                    if (Log.IsWarnEnabled) Log.Warn("No serial in UPreferences and no activation; this appears to be an unlicensed install.");
                    return null;
                }

                // try to activate
                if (!validateAndSave(serialToUse, customerNumber, ref loadedLicense)) {
                    return null;
                }
            }
            else {
                // is the stored license a different serial than the one from the preference in the database?
                if (loadedLicense.Serial != serialToUse) {
                    // Serial mismatch, for example the registry license has serial A but
                    // UPreferences holds B: the old activation is cleared and B is activated. If
                    // UPreferences is empty instead, A and its customer number are written back to
                    // the preferences and A is re-activated.
                    if (Log.IsInfoEnabled) {
                        Log.Info("Machine is activated under serial {0} but UPreferences contains {1}.", loadedLicense.Serial, serialToUse ?? "<null>");
                    }

                    if (string.IsNullOrEmpty(serialToUse)) {
                        if (Log.IsInfoEnabled) {
                            Log.Info("No serial found in UPreferences. Saving {0} under {1}.", loadedLicense.Serial, serialPrefId);
                        }
                        storeSerialToPreferenceTable(loadedLicense);
                        serialToUse = loadedLicense.Serial;
                        customerNumber = loadedLicense.CustomerNumber;
                    }
                    else if (!removeMachineLicense()) {
                        throw new LicenseStorageException("Cannot clear obsolete license from registry.");
                    }

                    // try to activate
                    if (!validateAndSave(serialToUse, customerNumber, ref loadedLicense)) {
                        return null;
                    }
                }
                else if (loadedLicense.CustomerNumber != customerNumber) {
                    // The serial matches but the customer number differs: the activation is
                    // cleared and the same serial is re-activated with the database's customer
                    // number.
                    if (Log.IsErrorEnabled) Log.Error("Customer number embedded in license {0} does not equal customer number stored in database {1}; clearing machine activation", loadedLicense.CustomerNumber, customerNumber);
                    if (!removeMachineLicense()) {
                        throw new LicenseStorageException("Cannot clear obsolete license from registry.");
                    }

                    if (!validateAndSave(serialToUse, customerNumber, ref loadedLicense)) {
                        return null;
                    }
                }
                // if we have a local license try to refresh it now, but only for online and LC licenses
                // offline licenses will not have an online check.
                else if (loadedLicense.LicenseType != LicenseTypes.Offline && loadedLicense.UpdateFromActivationServer()) {
                    // Only reached when serial and customer number both match; non-offline
                    // licenses that UpdateFromActivationServer reports as changed are re-validated
                    // and saved, and the result of that re-validation is ignored.
                    validateAndSave(serialToUse, customerNumber, ref loadedLicense);
                }

            }

            // Runs on every path that reaches this point, so a license just activated above can
            // still be renewed if it reports Expired.
            loadedLicense = renewLicenseIfExpired(loadedLicense, serialToUse, customerNumber);

            // Returns the serialized form of whichever instance is current after the activation
            // and renewal steps.
            return SerializeLicense(loadedLicense);
        }

        /// <summary>
        /// Overridden. Saves the license bytes to the database. Throws a LicenseStorageException if the saving fails.
        /// </summary>
        /// <param name="data">The data to save.</param>
        protected override void StoreBytes(byte[] data) {
            // Serial and customer number are always written to UPreferences, but only Offline
            // licenses are also written to the registry and the activation table.
            ILicense license = DeserializeLicense(data);

            storeSerialToPreferenceTable(license);

            if (license.LicenseType == LicenseTypes.Offline) {
                saveMachineLicense(license);
            }
        }

        /// <summary>
        /// Overridden. Clears the license.
        /// </summary>
        /// <returns>true, if license was cleared.</returns>
        protected override bool ClearBytes() {
            // The registry entry is removed in every case; the result reports only whether an
            // activation row was deleted, so it is false when no row existed.
            return removeMachineLicense();
        }

        /// <summary>
        /// OLE DB binds ? markers by position, so callers must add parameters in the exact order in
        /// which the markers appear in the SQL.
        /// </summary>
        static void addParameter(OleDbCommand cmd, string value, DbType paramType = DbType.String) {
            OleDbParameter paramSerial = cmd.CreateParameter();
            paramSerial.DbType = paramType;
            paramSerial.Value = value;
            cmd.Parameters.Add(paramSerial);
        }

        /// <summary>
        /// Maps each supported product to its UPreferences name; any other enum value throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        static string getSerialPrefIdForProduct(LicensedProducts productToLoad) {
            switch (productToLoad) {
                case LicensedProducts.FoodProcessor:
                    return "FPSerialCode";
                case LicensedProducts.Genesis:
                    return "GenSerialCode";
                case LicensedProducts.Security:
                    return "SecuritySerialCode";
                case LicensedProducts.CyvazaPort:
                    return "CYVAZAPortSerialCode";
                case LicensedProducts.GenesisApi:
                    return "GenApiSerialCode";
                    default:
                    throw new ArgumentOutOfRangeException("productToLoad");
            }
        }

        /// <summary>
        /// Expects an already opened connection, which the caller owns and disposes.
        /// </summary>
        static string getPreference(OleDbConnection conn, string prefName) {
            using (OleDbCommand cmd = conn.CreateCommand()) {
                cmd.CommandText = SelectPrefByName;
                addParameter(cmd, prefName, DbType.String);
                var serial = (string)cmd.ExecuteScalar();
                return serial;
            }


        }
        /// <summary>
        /// Returns the input unchanged unless the license is invalid with InvalidStatus.Expired;
        /// after a successful renewal and server update it returns the newly validated instance.
        /// </summary>
        ILicense renewLicenseIfExpired(ILicense localLicense, string serial, string customerNumber) {
            if (localLicense.IsValid() || localLicense.InvalidStatus != InvalidStatus.Expired) {
                if (Log.IsDebugEnabled) {
                    Log.Debug("License is valid or invalid but not expired; no renewal needed.");
                }
                return localLicense;
            }

            if (Log.IsDebugEnabled) {
                Log.Debug("License {0} is expired; renewing...");
            }

            var subSvc = new DefaultSubscriptionService((ICredentialSource)localLicense);

            try {
                // Blocks on the asynchronous renewal; any failure, including one wrapped by the
                // task, lands in the catch below, is logged, and the expired license is returned
                // as is.
                var result = subSvc.RenewAsync(localLicense).Result;

                if (result != null) {
                    if (Log.IsInfoEnabled) {
                        Log.Info("License {0} renewed successfully. New expiration date");
                    }
                }
                else {
                    if (Log.IsErrorEnabled) {
                        Log.Error("License {0} could not be renewed.", localLicense.Id);
                    }
                }
                // Both steps must succeed before re-validating; a null renewal result, or a server
                // update that returns false, only logs an error.
                if (result != null && localLicense.UpdateFromActivationServer()) {
                    // Failing to validate the renewed license throws LicenseStorageException from
                    // inside the try, so the catch below logs it rather than letting it escape.
                    if (!validateAndSave(serial, customerNumber, ref localLicense)) {
                        throw new LicenseStorageException("Cannot save renewed license " + localLicense.Id);
                    }
                }
                else {
                    if (Log.IsErrorEnabled) {
                        Log.Error("Cannot renew license {0} from license web or update renewed license from activation server.", localLicense.Id);
                    }
                }
            }
            catch (Exception ex) {
                if (ex.IsAlwaysFatal()) throw;
                if (Log.IsErrorEnabled) {
                    Log.ErrorException("License " + localLicense.Id + " could not be renewed.", ex);
                }
            }

            return localLicense;
        }
        /// <summary>
        /// Reads the legacy HKLM values SerialKey (product key) and Customer Number (key of
        /// LicensedProducts.None), trimming both. It returns true only when both keys exist and
        /// both values are non-empty; a missing key or any non-fatal exception gives false,
        /// possibly with one out value already set.
        /// </summary>
        bool isFallbackToRegistrySuccessful(out string serial, out string customerNumber) {
            serial = null;
            customerNumber = null;

            try {
                // get the product regsitry path
                var customerInfoPath = ProductRegistry.GetLegacyRegistryKey(LicensedProducts.None);
                var productNumberPath = ProductRegistry.GetLegacyRegistryKey(ProductToLoad);

                // OpenSubKey returns null for a missing key, which ends the fallback with false.
                using (var subKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(productNumberPath)) {
                    if (subKey != null) {
                        serial = (string)subKey.GetValue("SerialKey");
                        if (serial != null) serial = serial.Trim();
                    }
                    else {
                        return false;
                    }
                }

                using (var subKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(customerInfoPath)) {
                    if (subKey != null) {
                        customerNumber = (string)subKey.GetValue("Customer Number");
                        if (customerNumber != null) customerNumber = customerNumber.Trim();
                    }
                    else {
                        return false;
                    }
                }
            }
            catch (Exception ex) {
                if (ex.IsAlwaysFatal()) throw;
                return false;
            }

            if (!string.IsNullOrEmpty(serial) && !string.IsNullOrEmpty(customerNumber)) {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Always replaces the caller's license through ref with a new Normal-profile instance for
        /// the running executable version, even when false is returned. It persists to the registry
        /// and the activation table only if IsValid() passes.
        /// </summary>
        bool validateAndSave(string serial, string customerNumber, ref ILicense localLicense) {
            localLicense = new License(ProductToLoad, LicenseProfiles.Normal, License.RunningProcessExeVersion);
            localLicense.SetLicenseTextOrSerial(serial);
            localLicense.CustomerNumber = customerNumber;

            if (Log.IsInfoEnabled) {
                Log.Info("Created license instance and activating via {0}", localLicense.LicenseService.Url);
            }

            if (!localLicense.IsValid()) {
                if (Log.IsErrorEnabled) {
                    Log.Error("Serial {0} could not be activated. Invalid status: {1}", serial, localLicense.InvalidStatus.ToDescription());
                }
                return false;
            }
            saveMachineLicense(localLicense);
            return true;
        }

        /// <summary>
        /// Clears both machine-level stores; registry removal comes first and its outcome is not
        /// checked.
        /// </summary>
        bool removeMachineLicense() {
            if (Log.IsInfoEnabled) {
                Log.Info("Removing license from registry and activation table.");
            }
            var storage = ProductRegistry.GetDefaultRegistryStorage(ProductToLoad);
            storage.Remove();

            return deleteFromActivationsTable();
        }

        /// <summary>
        /// Writes the registry first, then the activation table; the table write is skipped when
        /// the license has no ForMachineCode.
        /// </summary>
        void saveMachineLicense(ILicense localLicense) {
            var storage = ProductRegistry.GetDefaultRegistryStorage(ProductToLoad);
            storage.Save(localLicense);

            saveToActivationsTable(localLicense);
        }

        /// <summary>
        /// The registry is the primary source. An unreadable registry entry is treated like a
        /// missing one, and the activation table is then tried. A registry license without a
        /// matching table row is copied into the table so other readers of the database can see it.
        /// </summary>
        ILicense loadMachineLicense() {
            var storage = ProductRegistry.GetDefaultRegistryStorage(ProductToLoad);
            ILicense license = null;
            try {
                license = storage.Load();
                if (Log.IsDebugEnabled) {
                    Log.Debug("License loaded from user registry: {0}.", license == null ? "<null>" : license.LicenseText);
                }
            }
            catch (Exception ex) {
                // swallow exceptions during load from registry; most likely the registry string is broken/invalid. we can still try
                // to load from the database and fix the registry after that.
                if (ex.IsAlwaysFatal()) throw;
                if (Log.IsInfoEnabled) {
                    Log.Info("Cannot load from registry; trying activation table.");
                }
            }

            if (license == null) {
                // load from the product activation table
                license = loadFromActivationTable();
            }
            else if (!isPresentInActivationTable()) {
                if (Log.IsInfoEnabled) {
                    Log.Info("Saving license from registry to activation table.");
                }
                // store the registry license to the activation table; for backwards compatibility
                saveToActivationsTable(license);
            }

            return license;
        }


        /// <summary>
        /// Tries to load from activation table.
        /// May return null if activation not found or on error.
        /// </summary>
        /// <returns>Key from database or null</returns>
        ILicense loadFromActivationTable() {
            // Product and profile are stored by name, and the machine is identified by the
            // configured unique machine id.
            string product = ProductToLoad.GetName();
            LicenseProfiles profile = LicenseProfiles.Normal;
            string profileName = profile.GetName();
            var machineId = LicensingConfig.Current().GetMachineUniqueId();

            if (Log.IsDebugEnabled) {
                Log.Debug("Querying activation table for license details for {0} {1} for machine id {2}.", product, profileName, machineId);
            }

            using (OleDbConnection conn = new OleDbConnection(_connectionString)) {
                using (OleDbCommand cmd = conn.CreateCommand()) {
                    conn.Open();
                    cmd.CommandText = SelectActivationByMachineId;

                    // Parameter order follows the query: preference name, machine id, product,
                    // profile.
                    addParameter(cmd, getSerialPrefIdForProduct(ProductToLoad), DbType.String);
                    addParameter(cmd, machineId.ToString(), DbType.String);
                    addParameter(cmd, product);
                    addParameter(cmd, profileName);

                    // SingleRow means that only the first joined row is read.
                    using (var dr = cmd.ExecuteReader(CommandBehavior.SingleRow)) {
                        try {
                            if (!dr.Read()) {
                                // no activation found
                                if (Log.IsInfoEnabled) {
                                    Log.Info("No activation found for {0} {1} for machine id {2}.", product, profileName, machineId);
                                }
                                return null;
                            }

                            // Column 0 is LicenseText from the activation table and column 1 is
                            // the serial from UPreferences.
                            string licenseToUse = (string)dr[0];
                            string serial = (string)dr[1];


                            if (Log.IsDebugEnabled) {
                                Log.Debug("Loaded serial {0} and license text {1}.", serial, licenseToUse);
                            }

                            var exeVersion = License.RunningProcessExeVersion;
                            // The validation key depends on product, profile and running
                            // executable version, so a license saved by another version can
                            // validate differently.
                            var key = ProductRegistry.GetKeyForProduct(ProductToLoad, profile, exeVersion);
                            if (Log.IsInfoEnabled) {
                                Log.Info("Using validation key {0} for {1} {2} {3}.", key, ProductToLoad, profile, exeVersion);
                            }

                            return new License(licenseToUse, serial, key);
                        }
                        catch (Exception ex) {
                            // Read or construction errors return null, but a failure to open the
                            // connection or run the query is outside this try and propagates.
                            if (ex.IsAlwaysFatal()) throw;
                            return null;
                        }
                    }
                }
            }
        }

        bool isPresentInActivationTable() {
            string product = ProductToLoad.GetName();
            string profile = LicenseProfiles.Normal.GetName();
            var machineId = LicensingConfig.Current().GetMachineUniqueId();

            if (Log.IsDebugEnabled) {
                Log.Debug("Querying activation table for an activation for {0} {1} for machine id {2}.", product, profile, machineId);
            }

            using (OleDbConnection conn = new OleDbConnection(_connectionString)) {
                using (OleDbCommand cmd = conn.CreateCommand()) {
                    conn.Open();

                    cmd.CommandText = CountByMachineId;
                    addParameter(cmd, machineId.ToString(), DbType.String);
                    addParameter(cmd, product);
                    addParameter(cmd, profile);

                    // COUNT(*) comes back as an int, so the direct cast matches; any count above
                    // zero means an activation row exists.
                    int count = (int)cmd.ExecuteScalar();
                    if (Log.IsDebugEnabled) {
                        Log.Debug("Matching rows in activation table: {0}.", count);
                    }
                    return count > 0;

                }
            }
        }

        /// <summary>
        /// Returns true only if at least one row was deleted.
        /// </summary>
        bool deleteFromActivationsTable() {
            using (OleDbConnection conn = new OleDbConnection(_connectionString)) {
                using (OleDbCommand cmd = conn.CreateCommand()) {
                    conn.Open();
                    cmd.CommandText = DeleteActivationByMachineId;
                    addParameter(cmd, LicensingConfig.Current().GetMachineUniqueId().ToString(), DbType.String);
                    addParameter(cmd, ProductToLoad.GetName());
                    addParameter(cmd, LicenseProfiles.Normal.GetName());
                    return cmd.ExecuteNonQuery() > 0;
                }
            }
        }

        void saveToActivationsTable(ILicense license) {
            // A license without a machine code has nothing to store as EmbeddedMachineId, so only
            // a warning is logged and nothing is written.
            if (license.ForMachineCode == null) {
                if (Log.IsWarnEnabled) {
                    Log.Warn("Cannot save license {0} to the database activations table.", license.Serial);
                }
                return;
            }
            using (OleDbConnection conn = new OleDbConnection(_connectionString)) {
                using (OleDbCommand cmd = conn.CreateCommand()) {
                    conn.Open();
                    cmd.CommandText = InsertOrUpdateActivationByMachineId;
                    var licenseText = license.LicenseText;
                    var machineIdString = LicensingConfig.Current().GetMachineUniqueId().ToString();
                    var forMachineCode = license.ForMachineCode;
                    var machineName = Environment.MachineName;
                    // These four fill the UPDATE: new text, then the WHERE values machine id,
                    // product and profile.
                    addParameter(cmd, licenseText, DbType.String);
                    addParameter(cmd, machineIdString, DbType.String);
                    addParameter(cmd, ProductToLoad.GetName(), DbType.String);
                    addParameter(cmd, LicenseProfiles.Normal.GetName(), DbType.String);

                    // These six fill the INSERT column list in order: MachineName, MachineId,
                    // LicenseText, ProductName, ProfileName and EmbeddedMachineId (the machine
                    // code).
                    addParameter(cmd, machineName, DbType.String);
                    addParameter(cmd, machineIdString, DbType.String);
                    addParameter(cmd, licenseText, DbType.String);
                    addParameter(cmd, ProductToLoad.GetName(), DbType.String);
                    addParameter(cmd, LicenseProfiles.Normal.GetName(), DbType.String);
                    addParameter(cmd, forMachineCode == null ? null : forMachineCode.ToString(), DbType.String);

                    cmd.ExecuteNonQuery();
                }
            }
        }
        /// <summary>
        /// Serial and customer number are written by separate connections and statements, so a
        /// failure on the second leaves the first already saved.
        /// </summary>
        void storeSerialToPreferenceTable(ILicense license) {
            var legacySerialKey = getSerialPrefIdForProduct(ProductToLoad);
            savePreference(legacySerialKey, license.Serial);
            savePreference(CustomerNumberPrefName, license.CustomerNumber);
        }

        /// <summary>
        /// Upserts one preference; a null prefValue is passed through unchanged as the parameter
        /// value.
        /// </summary>
        void savePreference(string prefKey, string prefValue) {
            using (OleDbConnection conn = new OleDbConnection(_connectionString)) {
                using (OleDbCommand cmd = conn.CreateCommand()) {
                    conn.Open();
                    cmd.CommandText = InsertOrUpdatePrefByName;
                    // Two passes add value, key, value, key, which matches the marker order of the
                    // UPDATE and then the INSERT.
                    for (int i = 0; i < 2; i++) {
                        addParameter(cmd, prefValue, DbType.String);
                        addParameter(cmd, prefKey, DbType.String);
                    }
                    cmd.ExecuteNonQuery();
                }
            }
        }
    }
}
