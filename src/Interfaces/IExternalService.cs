/*
 * Runs stored procedures and SQL queries on named database connections, returning nothing, a
 * scalar or a whole table.
 */
using System;
using System.Collections.Generic;
using System.Data;

namespace DataExchange.Interfaces
{
    public interface IExternalService
    {
        void ExecuteSqlProcedure(String procedureName, IDictionary<String, Object> parameters, Boolean inTransaction);
        Object GetSqlScalarValue(String sql, String connectionName);
        DataTable GetSqlTable(String sql, String connectionName);
    }
}
