/*
 * Checks the history moving and cross refs cleanup schedulers on a test database: which rows they
 * move or delete, that a failed pass is logged and later passes still run, and that silent mode
 * refuses history moving.
 */
using System;
using System.Threading;

using Xunit;

using DataExchange.Sheduler;
using DataExchange.Types;
using static DataExchange.Tests.TestDatabase;

namespace DataExchange.Tests
{
    public class DatabaseUpkeepTests
    {
        [Fact]
        public void HistoryMovingMovesCommittedRowsToTheArchive()
        {
            Create();
            // Rows 1 and 3 have Committed 1 and row 2 has 0, so two archived rows are expected and
            // row 2 stays behind.
            Sql("INSERT INTO DEChangesHistory VALUES (1, 'Items', 10, 1), (2, 'Items', 11, 0), (3, 'Items', 12, 1)");
            using (HistoryMovingScheduler.GetInstance())
                Assert.True(WaitFor(() => Count("DEChangesHistoryArchive") == 2));
            Assert.Equal(1, Count("DEChangesHistory WHERE ID = 2"));
            Assert.Equal(1, Count("DEChangesHistory"));
            Assert.Equal(0, Count("DEChangesHistoryArchive WHERE ID = 2"));
        }

        [Fact]
        public void FailedHistoryMovingIsLoggedAndTheNextPassRuns()
        {
            Create();
            Func<String> log = CaptureLog();
            // Dropping the archive makes the moving procedure fail; recreating it with the same
            // four columns lets a later pass succeed and empty the history.
            Sql("DROP TABLE DEChangesHistoryArchive");
            Sql("INSERT INTO DEChangesHistory VALUES (1, 'Items', 10, 1)");
            using (HistoryMovingScheduler.GetInstance())
            {
                Assert.True(WaitFor(() => log().Contains("HistoryMovingScheduler: Error during history moving process [sp_DEMoveCommittedChangesHistory]!")));
                Sql("CREATE TABLE DEChangesHistoryArchive (ID INT, TableName NVARCHAR(128), RowID INT, Committed BIT)");
                Assert.True(WaitFor(() => Count("DEChangesHistory") == 0));
            }
        }

        [Fact]
        public void HistoryMovingRefusedInTheSilentModeDoesNotRunLater()
        {
            // Silent mode is forced through the property's private setter by reflection;
            // Assert.Throws needs exactly Exception, so a derived type would fail the test.
            typeof(DataExchangeService).GetProperty("IsSilentMode").SetValue(Create(), true);
            Assert.Throws<Exception>(() => HistoryMovingScheduler.GetInstance());
            Thread.Sleep(500);
            Sql("INSERT INTO DEChangesHistory VALUES (1, 'Items', 10, 1)");
            // The waits give any scheduler that was started anyway time to act; the row still
            // being there shows none runs.
            Thread.Sleep(2500);
            Assert.Equal(1, Count("DEChangesHistory"));
        }

        [Fact]
        public void CrossRefsCleanupRemovesTheCrossRefsOfSitesThatAreGone()
        {
            Create();
            // Sites 1 and 2 exist, so only the cross ref of site 3 should be removed, leaving two.
            Sql("INSERT INTO DESites VALUES (1, 'North'), (2, 'South')");
            Sql("INSERT INTO DECrossRefs VALUES (1, 'Items', 1, 101), (2, 'Items', 2, 102), (3, 'Items', 3, 103)");
            using (CrossRefsCleanupScheduler.GetInstance())
                Assert.True(WaitFor(() => Count("DECrossRefs") == 2));
            Assert.Equal(0, Count("DECrossRefs WHERE SiteID = 3"));
        }
    }
}
