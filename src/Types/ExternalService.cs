/*
 * Each call opens its own connection from the factory, runs one command and disposes everything,
 * so no connection or transaction outlives a call. Procedures always use the DataExchange
 * connection, while queries may name another.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.Common;

using DataExchange.Interfaces;

namespace DataExchange.Types
{
    // runs SQL on the connection strings of App.config, by name (null: "DataExchange")
    public class ExternalService : IExternalService
    {
        readonly DbProviderFactory factory;

        public ExternalService(DbProviderFactory factory)
        {
            this.factory = factory;
        }

        protected DbConnection OpenConnection(String connectionName)
        {
            DbConnection connection = factory.CreateConnection();
            // For an unknown name the ConnectionStrings indexer returns null, so reading
            // ConnectionString throws NullReferenceException before any connection opens.
            connection.ConnectionString = ConfigurationManager.ConnectionStrings[connectionName ?? "DataExchange"].ConnectionString;
            connection.Open();
            return connection;
        }

        public void ExecuteSqlProcedure(String procedureName, IDictionary<String, Object> parameters, Boolean inTransaction)
        {
            using (DbConnection connection = OpenConnection(null))
            using (DbTransaction transaction = inTransaction ? connection.BeginTransaction() : null)
            using (DbCommand command = connection.CreateCommand())
            {
                command.CommandText = procedureName;
                command.CommandType = CommandType.StoredProcedure;
                command.Transaction = transaction;
                if (parameters != null)
                {
                    foreach (KeyValuePair<String, Object> pair in parameters)
                    {
                        DbParameter parameter = command.CreateParameter();
                        parameter.ParameterName = pair.Key;
                        // A null value is sent as DBNull, so the parameter reaches the procedure
                        // as SQL NULL.
                        parameter.Value = pair.Value ?? DBNull.Value;
                        command.Parameters.Add(parameter);
                    }
                }
                command.ExecuteNonQuery();
                if (transaction != null)
                    transaction.Commit();
            }
        }

        public Object GetSqlScalarValue(String sql, String connectionName)
        {
            using (DbConnection connection = OpenConnection(connectionName))
            using (DbCommand command = connection.CreateCommand())
            {
                command.CommandText = sql;
                // ExecuteScalar gives the first column of the first row, null when there are no
                // rows and DBNull for a NULL value.
                return command.ExecuteScalar();
            }
        }

        public DataTable GetSqlTable(String sql, String connectionName)
        {
            using (DbConnection connection = OpenConnection(connectionName))
            using (DbCommand command = connection.CreateCommand())
            {
                command.CommandText = sql;
                DataTable table = new DataTable();
                using (DbDataReader reader = command.ExecuteReader())
                    table.Load(reader);
                return table;
            }
        }
    }
}
