/*
 * Abstracts an ADO.NET license store: implementers supply the connection, builder, server and
 * database names, and SQL text for preference and per-machine activation reads, writes, counts and
 * deletes.
 */
using System.Data;

namespace AntiDebugging
{
    internal interface ILicenseDatabase
    {
        System.Data.Common.DbConnectionStringBuilder ConnectionStringBuilder { get; }

        string ServerName { get; }

        string SelectPrefByName { get; }

        string InsertOrUpdatePrefByName { get; }

        string CountByMachineId { get; }

        string SelectActivationByMachineId { get; }

        string InsertOrUpdateActivationByMachineId { get; }

        string DeleteActivationByMachineId { get; }

        string DatabaseName { get; }
        /// <summary>
        /// paramType defaults to DbType.String, so values that are not text must state their type.
        /// </summary>
        void SetParameter(IDbCommand cmd, string paramName, string paramValue, DbType paramType = DbType.String);
        IDbConnection GetConnection();
    }
}
