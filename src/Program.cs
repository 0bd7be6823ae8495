/*
 * Builds the service on a given database provider factory, publishes it through
 * DataExchangeServiceProvider, and gets the scheduler instances, adding the packets scheduler only
 * when silent mode is off. The main thread then blocks until Ctrl+C. After that it stops and
 * disposes each scheduler it obtained, in the order they were added.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Threading;

using Microsoft.Data.SqlClient;

using DataExchange.Sheduler;
using DataExchange.Types;

namespace DataExchange
{
    public class Program
    {
        static void Main()
        {
            Run(SqlClientFactory.Instance);
        }

        // starts the schedulers on the configured database and stops them on Ctrl+C
        public static void Run(DbProviderFactory factory)
        {
            DataExchangeService service = new DataExchangeService(factory);
            DataExchangeServiceProvider.DataExchangeService = service;

            List<BaseSheduler> schedulers = new List<BaseSheduler>();
            schedulers.Add(DataExchangeSheduler.GetInstance());
            schedulers.Add(AbsoluteTimeScheduler.GetInstance());
            if (!service.IsSilentMode)
            {
                PacketsSheduler packetsSheduler = PacketsSheduler.GetInstance();
                // DEPacketsTables is a semicolon-separated list of TABLE=CONNECTION pairs, e.g.
                // "Items=Packets;Orders=Packets" registers two tables on Packets; names are
                // trimmed, empty entries are skipped, and an entry without '=' throws when pair[1]
                // is read.
                foreach (String table in SettingsParser.GetAppSetting<String>("DEPacketsTables", "").Split(new Char[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    String[] pair = table.Split('=');
                    packetsSheduler.RegisterTable(pair[0].Trim(), pair[1].Trim());
                }
                // starts the history moving and cross refs schedulers too
                packetsSheduler.StartShedule();
                schedulers.Add(packetsSheduler);
            }

            ManualResetEvent stop = new ManualResetEvent(false);
            Console.CancelKeyPress += delegate(Object sender, ConsoleCancelEventArgs e)
            {
                // Cancelling the event keeps the process from ending, so the shutdown loop below
                // still runs once Set releases WaitOne.
                e.Cancel = true;
                stop.Set();
            };
            Console.WriteLine("DataExchange service started{0}. Press Ctrl+C to stop.", service.IsSilentMode ? " in silent mode" : "");
            stop.WaitOne();

            foreach (BaseSheduler sheduler in schedulers)
            {
                sheduler.StopShedule();
                sheduler.Dispose();
            }
            Console.WriteLine("DataExchange service stopped.");
        }
    }
}
