/*
 * each test gets a database rebuilt by script and a new service placed in the shared static
 * provider, which the query helpers then read through; that shared static is why parallel test
 * runs are switched off
 */
using System;
using System.IO;
using System.Threading;

using Xunit;

using DataExchange.Interfaces;
using DataExchange.Types;
using SqlServerStandIn;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DataExchange.Tests
{
    // a fresh database on the SQL Server stand-in, and the service on it as Program.Run builds it
    public static class TestDatabase
    {
        public static IDataExchangeService Create()
        {
            // File.Delete does nothing when the file is absent, so a first run works too
            File.Delete("DataExchangeTests.db");
            File.Delete("PacketsTests.db");
            SqlServerStandIn.Program.RunScript("DataExchange", "DataExchange.sql");
            // set before returning so Sql and Count query this new service
            DataExchangeServiceProvider.DataExchangeService = new DataExchangeService(SqlServerStandInFactory.Instance);
            return DataExchangeServiceProvider.DataExchangeService;
        }

        public static Object Sql(String sql, String connectionName = null)
        {
            return DataExchangeServiceProvider.DataExchangeService.ExternalService.GetSqlScalarValue(sql, connectionName);
        }

        public static Int32 Count(String from)
        {
            // from is appended as-is, so Count("T WHERE x = 1") counts matching rows
            return Convert.ToInt32(Sql("SELECT COUNT(*) FROM " + from));
        }

        public static Boolean WaitFor(Func<Boolean> condition)
        {
            // polls at most 100 times at 100 ms, about ten seconds, then checks once more so a
            // late success still counts
            for (Int32 i = 0; i < 100 && !condition(); i++)
                Thread.Sleep(100);
            return condition();
        }

        // what the service logs to the console from now on
        public static Func<String> CaptureLog()
        {
            StringWriter log = new StringWriter();
            TextWriter writer = TextWriter.Synchronized(log);
            Console.SetOut(writer);
            // locks the synchronized writer so reading doesn't overlap a write
            return delegate { lock (writer) return log.ToString(); };
        }
    }
}
