/*
 * Constants naming installer properties, plus custom actions that set session properties. They
 * read database connection settings from an INI file, escape the product name for display, build a
 * timestamped backup file name, resolve the localized built-in Administrators group name, and
 * expand formatted values. GetInstallVersionInfo takes a lookup delegate instead of a Session, so
 * it works with any property source.
 */
using System;
using System.Security.Principal;
using Microsoft.Deployment.WindowsInstaller;

namespace DalmeZo
{
    public static class Properties
    {
        public const string StructureVersion = "STRUCTUREVERSION";
        public const string ScriptsFolder = "SCRIPTSFOLDER";
        public const string IsSmoInstalledProperty = "IS_SMO_INSTALLED";
        public const string IsServerLocalDbProperty = "IS_SERVER_LOCALDB";
        public const string IsServerSql2008Property = "IS_SERVER_SQL2008";
        public const string IsLocalDbInstalledProperty = "IS_LOCALDB_INSTALLED";
        public const string IsSqlSysClrTypesInstalledProperty = "IS_SQLSYSCLRTYPES_INSTALLED";
        public const string IsSqlNativeClientInstalled = "IS_SQLNATIVECLIENT_INSTALLED";
        public const string InstalledLocalDbx64Version = "INSTALLED_LOCALDB_X64_VERSION";
        public const string InstalledLocalDbx86Version = "INSTALLED_LOCALDB_X86_VERSION";
        public const string IsX64Property = "IS_X64";
        public const string RemainingDependencies = "REMAININGDEPENDENCIES";
        public const string ProgramsToLaunch = "PROGRAMSTOLAUNCH";
        public const string ProductName = "ProductName";
        public const string ProductVersion = "ProductVersion";
        public const string FormattedProductName = "FormattedProductName";
        public const string DatabaseName = "DATABASENAME";
        public const string DatabaseFile = "DATABASEFILE";
        public const string DbBackupFilename = "DBBACKUPFILENAME";
        public const string DbBackupFile = "DBBACKUPFILE";
        public const string SourceFile = "SourceFile";
        public const string TargetFile = "TargetFile";
        public const string IsWaitingComplete = "IsWaitingComplete";
        public const string IsLaunchedFromBootstrapper = "IS_LAUNCHED_FROM_BOOTSTRAPPER";        
        public const string SerialKey = "SERIALKEY";
        public const string LicenseUrl = "LICENSEURL";
        public const string CustomerNumber = "CUSTOMERNUM";
        public const string LocalizedBuiltInAdministrators = "BUILTINADMIN";
        public const string AttachDbFileName = "ATTACHDBFILENAME";
        public const string ServerName = "SERVERNAME";
        public const string IniFilename = "INIFILE";
        public const string SqlProvider = "SQLPROVIDER";

        public const char Separator = ';';        

        /// <summary>
        /// Reads the file path from INIFILE and copies four entries of the DatabaseConnection
        /// section into SERVERNAME, DATABASENAME, SQLPROVIDER and ATTACHDBFILENAME.
        /// </summary>
        [CustomAction]
        public static ActionResult ReadIniProperties(Session session)
        {
            var iniFileFullPath = session[IniFilename];

            var ini = new IniFile(iniFileFullPath);

            session[ServerName] = ini.ReadValue("DatabaseConnection", "ServerName");
            session[DatabaseName] = ini.ReadValue("DatabaseConnection", "DatabaseName");
            session[SqlProvider] = ini.ReadValue("DatabaseConnection", "Provider");
            session[AttachDbFileName] = ini.ReadValue("DatabaseConnection", "AttachDBFilename");

            return ActionResult.Success;
        }

        [CustomAction]
        public static ActionResult FormatProductName(Session session)
        {
            var productName = session[ProductName];

            // In Windows dialog text a single & marks an accelerator key, so each one is doubled
            // to display literally; for example "A & B" becomes "A && B".
            var formattedProductName = productName.Replace("&", "&&");

            session[FormattedProductName] = formattedProductName;

            return ActionResult.Success;
        }

        [CustomAction]
        public static ActionResult SetDbBackupFilename(Session session)
        {
            // A null name becomes empty, so the result then starts with a dot. For a database
            // "Sales", the name is "Sales." followed by the local time as yyyy_MM_dd-HH_mm_ss and
            // ".bak". Underscores and a dash replace separators such as colons, which are not
            // valid in file names.
            var databaseName = session[DatabaseName] ?? string.Empty;
            session[DbBackupFilename] = databaseName + "." + DateTime.Now.ToString("yyyy_MM_dd-HH_mm_ss") + ".bak";

            return ActionResult.Success;
        }

        [CustomAction]
        public static ActionResult SetBuiltInAdmin(Session session)
        {
            // Starting from the well-known SID rather than a fixed name makes the translated
            // account name match the system language, for example "BUILTIN\Administrators" on
            // English Windows.
            var builtinAdmins = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
            session[LocalizedBuiltInAdministrators] = builtinAdmins.Translate(typeof(NTAccount)).ToString();
            return ActionResult.Success;
        }                

        /// <summary>
        /// Walks every row of the Property table and resolves [PROPERTY] references with
        /// session.Format in values whose names end in _EXEC or _ARGUMENTS. The input is the value
        /// stored in the table, not the current session value, so running this twice formats from
        /// the stored text again.
        /// </summary>
        [CustomAction]
        public static ActionResult ExpandProperties(Session session)
        {
            using (var view = session.Database.OpenView("SELECT `Property`, `Value` FROM `Property`"))
            {
                view.Execute();

                var record = view.Fetch();
                while (record != null)
                {
                    var name = record.GetString(1);

                    if (name.EndsWith("_EXEC") || name.EndsWith("_ARGUMENTS"))
                    {
                        var val = record.GetString(2);
                        session[name] = session.Format(val);
                    }

                    record = view.Fetch();
                }
            }

            return ActionResult.Success;
        }

        /// <summary>
        /// Parses VersionNT, ServicePackLevel and IS_X64 as integers. Any nonzero IS_X64 value
        /// counts as 64-bit. A null or non-numeric value is logged with its exception and rethrown,
        /// so callers get the out values only when all three parse.
        /// </summary>
        public static void GetInstallVersionInfo(Func<string, string> propertyLookup, Action<string> log,
            out int versionNt, out int servicePack, out bool is64Bit)
        {
            var versionVal = propertyLookup("VersionNT");
            var spVal = propertyLookup("ServicePackLevel");
            var x64Val = propertyLookup(IsX64Property);

            try
            {
                versionNt = int.Parse(versionVal);
                servicePack = int.Parse(spVal);
                is64Bit = int.Parse(x64Val) != 0;
            }
            catch (Exception e)
            {
                log("Cannot parse OS properties.");
                log(e.ToString());
                throw;
            }
        }
    }
}
