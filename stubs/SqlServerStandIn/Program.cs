// The launcher of the SQL Server stand-in, with the main App.config. With no arguments it runs the
// DataExchange service on the stand-in; with CONNECTIONNAME SCRIPT.sql it runs that script on that
// database, batch by batch at its GO lines, as sqlcmd -i would, and ends.
using System;
using System.Configuration;
using System.Data.Common;
using System.IO;
using System.Text.RegularExpressions;

namespace SqlServerStandIn
{
    public class Program
    {
        static void Main(String[] args)
        {
            if (args.Length == 2)
                RunScript(args[0], args[1]);
            else
                DataExchange.Program.Run(SqlServerStandInFactory.Instance);
        }

        public static void RunScript(String connectionName, String scriptPath)
        {
            Int32 count = 0;
            using (DbConnection connection = SqlServerStandInFactory.Instance.CreateConnection())
            {
                connection.ConnectionString = ConfigurationManager.ConnectionStrings[connectionName].ConnectionString;
                connection.Open();
                // Unlike sqlcmd, a GO line with a count is left in the batch, not repeated.
                foreach (String batch in Regex.Split(File.ReadAllText(scriptPath), @"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase))
                {
                    if (batch.Trim().Length == 0)
                        continue;
                    using (DbCommand command = connection.CreateCommand())
                    {
                        command.CommandText = batch;
                        command.ExecuteNonQuery();
                    }
                    count++;
                }
            }
            Console.WriteLine("{0}: {1} batches run on {2}.", scriptPath, count, connectionName);
        }
    }
}
