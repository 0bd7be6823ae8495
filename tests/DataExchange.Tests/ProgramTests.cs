using System;
using System.Runtime.InteropServices;
using System.Threading;

using Xunit;

using SqlServerStandIn;
using static DataExchange.Tests.TestDatabase;

namespace DataExchange.Tests
{
    public class ProgramTests
    {
        [DllImport("libc")]
        static extern Int32 kill(Int32 pid, Int32 signal);

        [Fact]
        public void RunStartsTheSchedulersOnTheConfiguredTablesAndEndsOnCtrlC()
        {
            Create();
            Sql("CREATE TABLE Items (ID INT PRIMARY KEY); INSERT INTO Items VALUES (4), (6)", "Packets");
            Sql("CREATE TABLE Runs (ID INT)");
            Sql("CREATE PROCEDURE sp_Run AS INSERT INTO Runs VALUES (1)");
            Sql("INSERT INTO DETasks (ID, Name, ProcedureName) VALUES (1, 'Run', 'sp_Run')");
            Func<String> log = CaptureLog();
            Thread service = new Thread(() => DataExchange.Program.Run(SqlServerStandInFactory.Instance));
            service.Start();
            Assert.True(WaitFor(() => Count("Runs") == 1 && Count("DEPacketsLabels WHERE TableName = 'Items' AND MaxID = 6 AND MinID = 4") > 0));

            // Signal 2 is SIGINT, which .NET raises as Console.CancelKeyPress; the libc import
            // ties this test to Unix-like systems.
            kill(Environment.ProcessId, 2);
            // Run only returns after every scheduler is stopped and disposed, so the join also
            // shows that shutdown ends within ten seconds.
            Assert.True(service.Join(10000));
            Assert.Contains("DataExchange service stopped.", log());
        }
    }
}
