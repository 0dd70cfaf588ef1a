/*
 * Supplies SQL Server connections and the T-SQL text for licence preferences and machine
 * activations kept in the LimbicSystem tables. The constructor takes either a SqlClient connection
 * string or an OLE DB one. An OLE DB string is converted at once by copying every key except
 * Provider into a SqlConnectionStringBuilder. A plain string is parsed lazily on the first read of
 * ConnectionStringBuilder. GetConnection, DatabaseName and ServerName all read through that
 * builder, and callers bind the queries' named parameters with SetParameter.
 */
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.OleDb;
using System.Data.SqlClient;
using System.Linq;
using AntiDebugging;

namespace Cyvaza.Licensing {
    public sealed class SqlDbStorageImpl : ILicenseDatabase {

        private readonly string _connectionString;
        /// <summary>
        /// Filled in the constructor for an OLE DB string, otherwise on the first read of
        /// ConnectionStringBuilder; _connectionString stays null in the OLE DB case.
        /// </summary>
        private DbConnectionStringBuilder _connectionStringBuilder;

        public SqlDbStorageImpl(string connectionString) {
            // The test is case-sensitive and matches Provider anywhere in the text; a null
            // argument throws at this call.
            if (connectionString.Contains("Provider")) {
                InitFromOleDbConnectionString(connectionString);
            }
            else {
                _connectionString = connectionString;
            }
        }

        private void InitFromOleDbConnectionString(string oleDbConnectionString) {
            var builder = new OleDbConnectionStringBuilder(oleDbConnectionString);
            _connectionStringBuilder = new SqlConnectionStringBuilder();

            // Only a key spelled exactly Provider is dropped. Each remaining key must be one that
            // SqlConnectionStringBuilder accepts, or its indexer throws ArgumentException.
            var items = builder.Cast<KeyValuePair<string, object>>().Where(x => x.Key != "Provider");
            foreach (var item in items) {
                _connectionStringBuilder[item.Key] = item.Value;
            }
        }

        public string SelectPrefByName => @"
            SELECT *
            FROM [LimbicSystem].dbo.LicensingPreferences p
                JOIN [LimbicSystem].dbo.LicensingPreferenceValues v ON (p.PreferenceId = v.PreferenceId)
            WHERE
                p.PreferenceName = @PreferenceName
        ";

        /// <summary>
        /// Works in two steps: it first inserts the preference name if it is absent, then upserts
        /// its value row by PreferenceId. An update sets ModifiedDate, and an insert sets both
        /// dates.
        /// </summary>
        public string InsertOrUpdatePrefByName => @"
            SET nocount on;

            CREATE TABLE #tmp_inserted_values(
                PreferenceId INT NULL
            );

            MERGE [LimbicSystem].dbo.LicensingPreferences AS p
            USING (VALUES (@PreferenceName)) AS v (PreferenceName)
                ON (p.PreferenceName = v.PreferenceName)
            WHEN NOT MATCHED THEN
                INSERT (PreferenceName) VALUES (v.PreferenceName)
            ;

            MERGE [LimbicSystem].dbo.LicensingPreferenceValues AS pv
            USING (
                SELECT PreferenceId, *
                FROM [LimbicSystem].dbo.LicensingPreferences p
                WHERE p.PreferenceName = @PreferenceName
            ) AS p
                ON (pv.PreferenceId = p.PreferenceId)
            WHEN MATCHED THEN
                UPDATE SET
                    pv.LastValue = @SerializedValue
                    , pv.ModifiedDate = GETDATE()
            WHEN NOT MATCHED THEN
                INSERT (PreferenceId, LastValue, ModifiedDate, CreatedDate)
                    VALUES (
                        p.PreferenceId
                        , @SerializedValue
                        , GETDATE()
                        , GETDATE()
                    )
            ;
        ";

        /// <summary>
        /// COUNT with OVER() repeats the total on every matching row. For example, three
        /// activations for a machine return three rows each holding 3, and none return no rows
        /// rather than a zero.
        /// </summary>
        public string CountByMachineId => @"
            SELECT
                Count(ServerSerial) OVER() AS Total
            FROM [LimbicSystem].dbo.LicensingActivations ld
            WHERE
                ld.MachineId = @MachineId;
        ";

        public string SelectActivationByMachineId => @"
            SELECT ActivationDetails
            FROM [LimbicSystem].dbo.LicensingActivations ld
            WHERE
                ld.MachineId = @MachineId;
        ";

        /// <summary>
        /// A row matches only when machine, server serial and server activation code all agree. A
        /// match updates the client code and details and sets ActivationStatus 2; otherwise a new
        /// row is inserted with ActivationStatus 1.
        /// </summary>
        public string InsertOrUpdateActivationByMachineId => @"
            SET nocount on;

            MERGE [LimbicSystem].dbo.LicensingActivations AS la
            USING (SELECT @MachineId, @ServerSerialNumber, @ServerActivationCode, @ClientActivationCode)
                AS v (MachineId, ServerSerial, ServerActivationCode, ClientActivationCode)
                ON (la.MachineId = v.MachineId
                    AND la.ServerSerial = v.ServerSerial
                    AND la.ServerActivationCode = v.ServerActivationCode
                )
            WHEN MATCHED THEN
                UPDATE SET
                   la.ClientActivationCode = v.ClientActivationCode
                   , la.ActivationStatus = 2
                   , la.ActivationDetails = @ClientActivationState
                   , la.ModifiedDate = GETDATE()
            WHEN NOT MATCHED THEN
                INSERT (MachineId, ServerSerial, ServerActivationCode, ClientActivationCode, ActivationStatus, ActivationDetails, CreatedDate, ModifiedDate)
                    VALUES (
                        v.MachineId
                        , v.ServerSerial
                        , v.ServerActivationCode
                        , v.ClientActivationCode
                        , 1
                        , @ClientActivationState
                        , GETDATE()
                        , GETDATE()
                    )
            ;
        ";

        /// <summary>
        /// Removes every activation row for the machine, whatever its serial.
        /// </summary>
        public string DeleteActivationByMachineId => @"
            DELETE FROM [LimbicSystem].dbo.LicensingActivations
            WHERE MachineId = @MachineId
        ";

        /// <summary>
        /// This and ServerName cast the builder, which every path in this class creates as a
        /// SqlConnectionStringBuilder.
        /// </summary>
        public string DatabaseName => ((SqlConnectionStringBuilder)ConnectionStringBuilder)["Initial Catalog"] as string;

        public DbConnectionStringBuilder ConnectionStringBuilder {
            get {
                return _connectionStringBuilder ?? (_connectionStringBuilder = new SqlConnectionStringBuilder(_connectionString));
            }
        }

        public string ServerName => ((SqlConnectionStringBuilder)ConnectionStringBuilder).DataSource;

        /// <summary>
        /// A name already present is left as it is, value included, so a second call with the same
        /// name has no effect.
        /// </summary>
        public void SetParameter(IDbCommand cmd, string paramName, string paramValue, DbType paramType = DbType.String) {
            if (cmd.Parameters.Contains(paramName)) {
                return;
            }

            var param = cmd.CreateParameter();
            param.ParameterName = paramName;
            param.DbType = paramType;
            param.Value = paramValue;
            cmd.Parameters.Add(param);
        }

        public IDbConnection GetConnection() {
            // Each call returns a new, unopened connection, which the caller opens and disposes.
            return new SqlConnection(ConnectionStringBuilder.ConnectionString);
        }
    }
}
