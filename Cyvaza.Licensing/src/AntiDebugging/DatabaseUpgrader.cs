/*
 * Brings the license database schema up to date by running the SQL scripts embedded in the
 * executing assembly through DbUp. Upgrade starts from the configured connection string. When the
 * database's connection is an OLE DB connection, it builds a SqlClient connection string instead,
 * because DbUp's SQL Server target works through SqlClient. DbUp's log output is routed to NLog
 * through a small adapter.
 */
using System;
using System.Data.OleDb;
using System.Data.SqlClient;
using System.Reflection;
using DbUp;
using DbUp.Engine.Output;
using Cyvaza.Licensing;
using NLog;

namespace AntiDebugging
{
    internal class DatabaseUpgrader
    {
        private readonly ILicenseDatabase _options;
        private readonly Logger _log = LogManager.GetCurrentClassLogger();

        public DatabaseUpgrader([NotNull] ILicenseDatabase options)
        {
            // A null options object throws at construction, so Upgrade can rely on it being set.
            _options = options ?? throw new ArgumentNullException("options");
        }

        private Logger Log => _log;

        public void Upgrade()
        {
            var connectionString = _options.ConnectionStringBuilder.ToString();
            // The connection is created only to inspect its type, and it is disposed without being
            // used further.
            using (var connection = _options.GetConnection())
            {
                if (connection is OleDbConnection)
                {
                    // Only the server, the database and integrated security are carried over from
                    // the OLE DB settings.
                    var sqlConnectionStringBuilder = new SqlConnectionStringBuilder
                    {
                        DataSource = _options.ServerName,
                        InitialCatalog = _options.DatabaseName
                    };
                    if (_options.ConnectionStringBuilder.TryGetValue("Integrated Security", out var value) && value != null)
                    {
                        // Integrated security counts as on for SSPI in any letter case or for a
                        // value that parses as true; anything else leaves it off.
                        if (string.Equals(value.ToString(), "SSPI", StringComparison.InvariantCultureIgnoreCase) ||
                            (bool.TryParse(value.ToString(), out var result) && result))
                        {
                            sqlConnectionStringBuilder.IntegratedSecurity = true;
                        }
                    }

                    connectionString = sqlConnectionStringBuilder.ConnectionString;
                }
            }
            var upgradeResult = DeployChanges.To.SqlDatabase(connectionString).WithScriptsEmbeddedInAssembly(Assembly.GetExecutingAssembly()).LogTo(new UpgradeLogAdapter(Log)).Build().PerformUpgrade();
            // A failed upgrade is logged but not thrown, so the caller carries on either way.
            if (!upgradeResult.Successful)
            {
                if (Log.IsErrorEnabled)
                {
                    Log.Error("Database upgrade failed.");
                }
            }
            else if (Log.IsInfoEnabled)
            {
                Log.Info("License database is upgraded.");
            }
        }

        /// <summary>
        /// Maps DbUp's information, error and warning messages to the matching NLog levels, passing
        /// the format and arguments through unchanged.
        /// </summary>
        private sealed class UpgradeLogAdapter : IUpgradeLog
        {
            private readonly Logger _log;

            public UpgradeLogAdapter(Logger logger)
            {
                _log = logger;
            }

            public void WriteInformation(string format, params object[] args)
            {
                _log.Info(format, args);
            }

            public void WriteError(string format, params object[] args)
            {
                _log.Error(format, args);
            }

            public void WriteWarning(string format, params object[] args)
            {
                _log.Warn(format, args);
            }
        }
    }
}
