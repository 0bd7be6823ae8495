/*
 * Checks the packets scheduler: which tables it labels with their maximum and minimum IDs, that
 * unregistering a table stops its labels, and that stopping and starting it also stop and restart
 * history moving.
 */
using System;
using System.Threading;

using Xunit;

using DataExchange.Sheduler;
using static DataExchange.Tests.TestDatabase;

namespace DataExchange.Tests
{
    public class PacketsShedulerTests
    {
        static Int32 Labels(String table)
        {
            // The table name is pasted into the SQL text, so it must not contain a quote.
            return Count("DEPacketsLabels WHERE TableName = '" + table + "'");
        }

        [Fact]
        public void LabelsHistoryAndRegisteredTablesWithTheirMaxAndMinID()
        {
            Create();
            // The test tables live on the Packets connection, the same name passed to
            // RegisterTable.
            Sql("CREATE TABLE Items (ID INT PRIMARY KEY); INSERT INTO Items VALUES (3), (7), (9)", "Packets");
            Sql("CREATE TABLE Empty (ID INT PRIMARY KEY)", "Packets");
            Sql("CREATE TABLE Dropped (ID INT PRIMARY KEY); INSERT INTO Dropped VALUES (1)", "Packets");
            using (PacketsSheduler sheduler = PacketsSheduler.GetInstance())
            {
                sheduler.RegisterTable("Items", "Packets");
                sheduler.RegisterTable("Empty", "Packets");
                sheduler.RegisterTable("Dropped", "Packets");
                Assert.True(WaitFor(() => Labels("Dropped") > 0));

                sheduler.UnregisterTable("Dropped");
                // the pass that runs now may still label it: let it end, then clear the labels
                Int32 passes = Labels("DEChangesHistory");
                Assert.True(WaitFor(() => Labels("DEChangesHistory") >= passes + 2));
                Sql("DELETE FROM DEPacketsLabels");
                Assert.True(WaitFor(() => Labels("DEChangesHistory") >= 2));
            }
            // DEChangesHistory is expected with -1 for both IDs, Items with IDs 3, 7 and 9 as
            // MaxID 9 and MinID 3, and the empty table with no label.
            Assert.Equal("-1 -1", Sql("SELECT MaxID || ' ' || MinID FROM DEPacketsLabels WHERE TableName = 'DEChangesHistory'"));
            Assert.Equal("9 3", Sql("SELECT MaxID || ' ' || MinID FROM DEPacketsLabels WHERE TableName = 'Items'"));
            Assert.Equal(0, Labels("Empty"));
            Assert.Equal(0, Labels("Dropped"));
        }

        [Fact]
        public void StopSheduleAndStartSheduleAreCarriedToHistoryMoving()
        {
            Create();
            using (PacketsSheduler sheduler = PacketsSheduler.GetInstance())
            {
                sheduler.StartShedule();
                // The committed history row vanishing shows history moving runs after
                // StartShedule.
                Sql("INSERT INTO DEChangesHistory VALUES (1, 'Items', 10, 1)");
                Assert.True(WaitFor(() => Count("DEChangesHistory") == 0));

                sheduler.StopShedule();
                Thread.Sleep(500);
                Int32 labels = Count("DEPacketsLabels");
                Sql("INSERT INTO DEChangesHistory VALUES (2, 'Items', 11, 1)");
                // With no new labels and the row still present, both labelling and history moving
                // are shown stopped.
                Thread.Sleep(2500);
                Assert.Equal(labels, Count("DEPacketsLabels"));
                Assert.Equal(1, Count("DEChangesHistory"));

                sheduler.StartShedule();
                Assert.True(WaitFor(() => Count("DEChangesHistory") == 0 && Count("DEPacketsLabels") > labels));
            }
        }
    }
}
