using System;
using System.Data.Common;
using System.Threading;

using Xunit;

using DataExchange.Interfaces;
using DataExchange.Sheduler;
using SqlServerStandIn;
using static DataExchange.Tests.TestDatabase;

namespace DataExchange.Tests
{
    public class TaskSchedulingTests
    {
        /// <summary>
        /// Lists the TaskIDs in TaskRuns in insertion order, e.g. "1,2".
        /// </summary>
        const String runs = "SELECT group_concat(TaskID) FROM (SELECT TaskID FROM TaskRuns ORDER BY Seq)";

        static IDataExchangeService CreateWithTaskRuns()
        {
            IDataExchangeService service = Create();
            Sql("CREATE TABLE TaskRuns (Seq INTEGER PRIMARY KEY, TaskID INT)");
            return service;
        }

        static String Time(Double minutes)
        {
            // A local time shifted by the given minutes, as a quoted SQL literal; negative values
            // lie in the past.
            return "'" + DateTime.Now.AddMinutes(minutes).ToString("yyyy-MM-dd HH:mm:ss") + "'";
        }

        // a task whose procedure sp_RunID writes its ID to TaskRuns
        static void AddTask(Int32 id, String columns, String values)
        {
            Sql(String.Format("CREATE PROCEDURE sp_Run{0} AS INSERT INTO TaskRuns (TaskID) VALUES ({0})", id));
            Sql(String.Format("INSERT INTO DETasks (ID, Name, ProcedureName, {1}) VALUES ({0}, 'Task {0}', 'sp_Run{0}', {2})", id, columns, values));
        }

        [Fact]
        public void DataExchangeShedulerRunsTheDuePeriodicalTasksExpiredAndFailedFirst()
        {
            CreateWithTaskRuns();
            // Task 1 is Expired, 3 plain and overdue, 4 ran just now, 5 is run-once and is
            // expected not to run here, and 6 calls a procedure that does not exist.
            AddTask(1, "StatusID, LastRun", "4, " + Time(-10));
            // due by its ElapseExceptionTime (60 s) after a failure
            AddTask(2, "StatusID, LastRun, ElapseTime", "3, " + Time(-11) + ", 3600");
            AddTask(3, "LastRun", Time(-11));
            AddTask(4, "LastRun", Time(0));
            AddTask(5, "IsRunOnce, StartTime", "2, " + Time(-10));
            Sql("INSERT INTO DETasks (ID, Name, ProcedureName, LastRun) VALUES (6, 'Task 6', 'sp_Missing', " + Time(-10) + ")");
            Func<String> log = CaptureLog();
            using (DataExchangeSheduler.GetInstance())
            {
                // The extra second and a half gives any second run time to show up before the
                // scheduler is disposed.
                Assert.True(WaitFor(() => Count("DETasks WHERE StatusID = 2") == 3 && Count("DETasks WHERE ID = 6 AND StatusID = 3") == 1));
                Thread.Sleep(1500);
            }
            // started in this order, each at its LastRun
            Assert.Equal("1,2,3,6", Sql("SELECT group_concat(ID) FROM (SELECT ID FROM DETasks WHERE StatusID > 1 ORDER BY LastRun)"));
            // Task 6 has no procedure, so it runs and fails without writing to TaskRuns.
            Assert.Equal("1,2,3", Sql("SELECT group_concat(TaskID) FROM (SELECT TaskID FROM TaskRuns ORDER BY TaskID)"));
            Assert.Contains("TaskManager: Task 6 [sp_Missing] failed!", log());
        }

        [Fact]
        public void NoTaskStartsWhileAnExclusiveTaskRuns()
        {
            IDataExchangeService service = CreateWithTaskRuns();
            AddTask(1, "StatusID, LastRun, ExclusiveExecutionMode", "4, " + Time(-10) + ", 1");
            AddTask(2, "LastRun", Time(-10));
            using (DataExchangeSheduler.GetInstance())
            {
                // a write lock on the database keeps the exclusive task running
                using (DbConnection connection = SqlServerStandInFactory.Instance.CreateConnection())
                {
                    connection.ConnectionString = "Database=DataExchangeTests";
                    connection.Open();
                    using (connection.BeginTransaction())
                    {
                        // Only the exclusive task 1 should start: task 2 is due as well, yet
                        // RunningTaskCount stays 1 for 2.5 seconds.
                        Assert.True(WaitFor(() => service.TaskManager.RunningTaskCount > 0));
                        Thread.Sleep(2500);
                        Assert.Equal(1, service.TaskManager.RunningTaskCount);
                        Assert.True(service.TaskManager.CurrentTaskSchedule.ExclusiveExecutionMode);
                    }
                }
                // Disposing the transaction releases the lock, so task 1 finishes and task 2
                // follows, giving the order 1,2.
                Assert.True(WaitFor(() => Count("TaskRuns") == 2));
            }
            Assert.Equal("1,2", Sql(runs));
        }

        [Fact]
        public void AbsoluteTimeSchedulerRunsATaskOnceWhenItsStartTimeHasPassed()
        {
            CreateWithTaskRuns();
            AddTask(1, "IsRunOnce, StartTime", "2, " + Time(-1));
            // Task 2 starts an hour from now, so only task 1 runs, and the wait shows it runs just
            // once.
            AddTask(2, "IsRunOnce, StartTime", "2, " + Time(60));
            using (AbsoluteTimeScheduler.GetInstance())
            {
                Assert.True(WaitFor(() => Count("DETasks WHERE ID = 1 AND StatusID = 2") == 1));
                Thread.Sleep(2500);
            }
            Assert.Equal("1", Sql(runs));
        }
    }
}
