// A stand-in for SQL Server, which can't run here: an ADO.NET provider over SQLite, which does the real work.
// A connection string's Database (or Initial Catalog) is the file NAME.db in the working folder; table hints
// such as WITH(READCOMMITTED) are dropped; a CREATE PROCEDURE batch keeps its body in the table
// StandInProcedures, and a StoredProcedure command runs that body with its parameters.
using System;
using System.Data;
using System.Data.Common;
using System.Text.RegularExpressions;

using Microsoft.Data.Sqlite;

namespace SqlServerStandIn
{
    /// <summary>
    /// Only connections are made here: the other Create methods keep the DbProviderFactory
    /// defaults, which return null, unlike SqlClientFactory, which makes SqlClient commands and
    /// parameters.
    /// </summary>
    public class SqlServerStandInFactory : DbProviderFactory
    {
        public static readonly SqlServerStandInFactory Instance = new SqlServerStandInFactory();

        public override DbConnection CreateConnection()
        {
            return new StandInConnection();
        }
    }

    public class StandInConnection : SqliteConnection
    {
        public override String ConnectionString
        {
            get { return base.ConnectionString; }
            set
            {
                DbConnectionStringBuilder builder = new DbConnectionStringBuilder();
                builder.ConnectionString = value;
                Object database;
                if (!builder.TryGetValue("Database", out database))
                    builder.TryGetValue("Initial Catalog", out database);
                base.ConnectionString = database == null ? value : "Data Source=" + database + ".db;Pooling=False";
            }
        }

        public override SqliteCommand CreateCommand()
        {
            StandInCommand command = new StandInCommand();
            command.Connection = this;
            command.CommandTimeout = DefaultTimeout;
            command.Transaction = Transaction;
            return command;
        }
    }

    public class StandInCommand : SqliteCommand
    {
        static readonly Regex tableHint = new Regex(@"\s+WITH\s*\(\s*\w+(\s*,\s*\w+)*\s*\)", RegexOptions.IgnoreCase);
        static readonly Regex createProcedure = new Regex(@"^\s*CREATE\s+PROC(EDURE)?\s+\[?(\w+)\]?.*?\bAS\b(.*)$",
            RegexOptions.IgnoreCase | RegexOptions.Singleline);
        CommandType commandType = CommandType.Text;

        public override CommandType CommandType
        {
            get { return commandType; }
            set { commandType = value; }
        }

        public override SqliteDataReader ExecuteReader(CommandBehavior behavior)
        {
            if (commandType == CommandType.StoredProcedure)
            {
                CommandText = ProcedureBody(CommandText);
                commandType = CommandType.Text;
            }
            Match match = createProcedure.Match(CommandText);
            if (match.Success)
            {
                Parameters.AddWithValue("@Name", match.Groups[2].Value);
                Parameters.AddWithValue("@Body", match.Groups[3].Value);
                CommandText = "CREATE TABLE IF NOT EXISTS StandInProcedures (Name TEXT PRIMARY KEY, Body TEXT NOT NULL);" +
                              "INSERT OR REPLACE INTO StandInProcedures (Name, Body) VALUES (@Name, @Body)";
            }
            // Table hints are stripped rather than applied, so WITH(READCOMMITTED) and similar
            // hints have no effect here, unlike SQL Server, which honors them.
            CommandText = tableHint.Replace(CommandText, "");
            return base.ExecuteReader(behavior);
        }

        protected String ProcedureBody(String name)
        {
            using (SqliteCommand command = new SqliteCommand("SELECT Body FROM StandInProcedures WHERE Name = @Name", Connection, Transaction))
            {
                command.Parameters.AddWithValue("@Name", name);
                Object body = command.ExecuteScalar();
                if (body == null)
                    throw new InvalidOperationException(String.Format("Could not find stored procedure '{0}'.", name));
                return (String)body;
            }
        }
    }
}
