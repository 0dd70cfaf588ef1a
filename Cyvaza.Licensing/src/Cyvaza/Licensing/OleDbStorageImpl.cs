/*
 * Supplies OleDB-specific SQL text and connections for storing license activation records and
 * preferences, keyed by machine id. The SQL uses positional "?" placeholders, so callers add
 * parameters through SetParameter in the same order the placeholders appear. One connection string
 * builder, created on first use, backs DatabaseName, ServerName and GetConnection.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Data.OleDb;
using AntiDebugging;

namespace Cyvaza.Licensing
{
	/// <summary>
	/// Implement the client storage schema for an OleDB database connection.
	/// </summary>
	public sealed class OleDbStorageImpl : ILicenseDatabase
	{
		private readonly string _connectionString;
		private System.Data.Common.DbConnectionStringBuilder _connectionStringBuilder;

		/// <param name="connectionString">A valid OleDB connection string</param>
		public OleDbStorageImpl([NotNull] string connectionString)
		{
			if (connectionString == null)
			{
				throw new ArgumentNullException(nameof(connectionString));
			}
			this._connectionString = connectionString;
		}

		public string SelectPrefByName => @"SELECT Value FROM CyvazaActivationRecordPreferences WHERE Name = ?;";

		public string InsertOrUpdatePrefByName => @"INSERT INTO CyvazaActivationRecordPreferences (Name, Value) VALUES (?, ?);";

		public string CountByMachineId => @"SELECT COUNT(*) FROM CyvazaActivationRecord WHERE MachineId = ?;";

		/// <summary>
		/// The column order here matches the insert below, so a record read here can be written
		/// back with its parameters in the same sequence.
		/// </summary>
		public string SelectActivationByMachineId
			=>
				@"SELECT [Product], [OrderNumber], [OrderDate], [CoreCount], [VirtualMachine], [LicenseType], [Country], [State], [Postal], [LockPhrase], [SerialNumber], [ExpirationDate], [IsLicensed], [MachineId], [ActivationDate], [LastVerification], [Phone], [Business], [Address] FROM CyvazaActivationRecord WHERE MachineId = ?;";

		public string InsertOrUpdateActivationByMachineId
			=>
				@"INSERT INTO CyvazaActivationRecord ([Product], [OrderNumber], [OrderDate], [CoreCount], [VirtualMachine], [LicenseType], [Country], [State], [Postal], [LockPhrase], [SerialNumber], [ExpirationDate], [IsLicensed], [MachineId], [ActivationDate], [LastVerification], [Phone], [Business], [Address]) VALUES (?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?);";

		public string DeleteActivationByMachineId => @"DELETE FROM CyvazaActivationRecord WHERE MachineId = ?;";

		public string DatabaseName => ((string)ConnectionStringBuilder["Data Source"]);

		/// <summary>
		/// Parses the connection string only on first access and caches the builder, so later calls
		/// reuse it.
		/// </summary>
		public System.Data.Common.DbConnectionStringBuilder ConnectionStringBuilder
			=> _connectionStringBuilder ?? (_connectionStringBuilder = new OleDbConnectionStringBuilder(_connectionString));

		public string ServerName => ((OleDbConnectionStringBuilder)ConnectionStringBuilder).DataSource;

		/// <summary>
		/// Each call appends one parameter, and OleDB binds parameters to the placeholders by
		/// position rather than by name.
		/// </summary>
		public void SetParameter(IDbCommand cmd, string paramName, string paramValue,
			DbType paramType = DbType.String)
		{
			var parameter = cmd.CreateParameter();
			parameter.DbType = paramType;
			parameter.Value = paramValue;

			cmd.Parameters.Add(parameter);
		}

		public IDbConnection GetConnection()
		{
			// Opens nothing itself and builds the connection from the builder's normalized string,
			// so the caller opens and disposes it.
			return new OleDbConnection(ConnectionStringBuilder.ConnectionString);
		}
	}
}
