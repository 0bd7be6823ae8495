/*
 * Records the ID ranges of registered tables as packet labels, on a BaseSheduler pass every
 * DEPacketsInterval seconds (default 30). Each pass first creates a label for DEChangesHistory and
 * then copies the table registry under its own lock. For each table it reads MAX(ID) and MIN(ID)
 * through the connection registered with it and passes both to the packets manager. RegisterTable
 * and UnregisterTable change the registry from other threads. Starting, stopping and disposing
 * this scheduler do the same to the history moving and cross refs cleanup singletons.
 */
using System;
using System.Collections.Generic;

using DataExchange.Types;
using DataExchange.Interfaces;


namespace DataExchange.Sheduler
{
    public class PacketsSheduler : BaseSheduler
    {
        static readonly object syncObjInstance = new object();
        static PacketsSheduler instance;
        
        readonly object registeredTablesSyncObj = new object();
        /// <summary>
        /// Maps a table name to the connection name used for its queries; guarded by
        /// registeredTablesSyncObj.
        /// </summary>
        private Dictionary<string, string> registeredTables = new Dictionary<string, string>();

        protected PacketsSheduler()
            : base(SettingsParser.GetAppSetting<Int32>("DEPacketsInterval", 30) * 1000)
        {
            IDataExchangeService serviceObject = DataExchangeService;
            if (serviceObject != null && serviceObject.IsSilentMode)
            {
                // the base has already started the timer and the thread
                base.Dispose();
                throw new Exception("Unable to start DE PacketsSheduler in the silent mode!");
            }
        }

        protected override void DoRealWork()
        {
            IDataExchangeService serviceObject = DataExchangeService;
            if (serviceObject != null)
            {
                IPacketsManager packetsManager = serviceObject.PacketsManager;
                if (packetsManager != null)
                {
                    packetsManager.CreateDatabasePacketsLabel("DEChangesHistory", -1, -1);
                    Dictionary<string, string> localRegisteredTables = null;
                    lock (registeredTablesSyncObj)
                    {
                        // The copy lets the slow SQL queries run without the lock and keeps
                        // concurrent Register or Unregister calls from breaking the enumeration,
                        // which Dictionary reports with InvalidOperationException.
                        localRegisteredTables = new Dictionary<string, string>(registeredTables);
                    }
                    if (localRegisteredTables != null)
                    {
                        foreach (var pair in localRegisteredTables)
                        {
                            try
                            {
                                // Closing brackets are doubled inside the brackets, so a table
                                // named a]b is queried as [a]]b]; the dictionary value selects the
                                // connection.
                                object max = serviceObject.ExternalService.GetSqlScalarValue(
                                    String.Format("SELECT MAX(ID) FROM [{0}] WITH(READCOMMITTED)", pair.Key.Replace("]", "]]")), pair.Value);
                                object min = serviceObject.ExternalService.GetSqlScalarValue(
                                    String.Format("SELECT MIN(ID) FROM [{0}] WITH(READCOMMITTED)", pair.Key.Replace("]", "]]")), pair.Value);

                                // MAX and MIN of an empty table come back as NULL, which skips the
                                // label; IDs beyond Int32 make Convert.ToInt32 throw, and the
                                // catch logs that before moving to the next table.
                                if (max != null && max!=DBNull.Value && min != null && min!=DBNull.Value)
                                    packetsManager.CreateDatabasePacketsLabel(pair.Key, Convert.ToInt32(max), Convert.ToInt32(min));
                            }
                            catch (Exception ex)
                            {
                                // One failing table is logged and does not stop the others.
                                serviceObject.DataExchangeLogger.LogError(this,
                                    String.Format("Exception during create database packets label for table {0}!", pair.Key));
                                serviceObject.DataExchangeLogger.LogException(this, ex);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The first registration of a name wins, so registering it again with another connection
        /// keeps the first one; a null name makes Dictionary throw ArgumentNullException.
        /// </summary>
        public void RegisterTable(string tableName, string connectionName)
        {
            lock (registeredTablesSyncObj)
            {
                if (!registeredTables.ContainsKey(tableName))
                    registeredTables.Add(tableName, connectionName);
            }
        }

        /// <summary>
        /// Removing a name that is not registered does nothing; a pass already running keeps using
        /// its copy until that pass ends.
        /// </summary>
        public void UnregisterTable(string tableName)
        {
            lock (registeredTablesSyncObj)
            {
                if (registeredTables.ContainsKey(tableName))
                    registeredTables.Remove(tableName);
            }
        }

        #region Public Methods
        /// <summary>
        /// Lazily creates the single shared scheduler under syncObjInstance; in silent mode the
        /// constructor's exception reaches the caller.
        /// </summary>
        public static PacketsSheduler GetInstance()
        {
            lock (syncObjInstance)
            {
                if (instance == null)
                    instance = new PacketsSheduler();
                return instance;
            }
        }

        /// <summary>
        /// Each companion gets its own try, so if one cannot be obtained, as in silent mode, the
        /// other is still started and the error is only logged.
        /// </summary>
        public override void StartShedule()
        {
            base.StartShedule();
            try
            {
                HistoryMovingScheduler.GetInstance().StartShedule();
            }
            catch (Exception ex)
            {
                DataExchangeService.DataExchangeLogger.LogError(this,
                                "Could not start history moving scheduler.");
                DataExchangeService.DataExchangeLogger.LogException(this, ex);
            }

            try
            {
                CrossRefsCleanupScheduler.GetInstance().StartShedule();
            }
            catch (Exception ex)
            {
                DataExchangeService.DataExchangeLogger.LogError(this,
                                "Could not start CrossRefs Cleanup scheduler.");
                DataExchangeService.DataExchangeLogger.LogException(this, ex);
            }
        }

        /// <summary>
        /// GetInstance builds a companion that does not exist yet, which starts its worker thread
        /// before the pause is set.
        /// </summary>
        public override void StopShedule()
        {
            base.StopShedule();
            try
            {
                HistoryMovingScheduler.GetInstance().StopShedule();
            }
            catch (Exception ex)
            {
                DataExchangeService.DataExchangeLogger.LogError(this,
                                "Could not stop history moving scheduler.");
                DataExchangeService.DataExchangeLogger.LogException(this, ex);
            }

            try
            {
                CrossRefsCleanupScheduler.GetInstance().StopShedule();
            }
            catch (Exception ex)
            {
                DataExchangeService.DataExchangeLogger.LogError(this,
                                "Could not stop CrossRefs Cleanup scheduler.");
                DataExchangeService.DataExchangeLogger.LogException(this, ex);
            }
        }

        public override void Dispose()
        {
            base.Dispose();
            lock (syncObjInstance)
                instance = null;
            // Companions are reached through GetInstance, so one never created is built and then
            // disposed at once; each failure is logged without stopping the other.
            try
            {
                HistoryMovingScheduler.GetInstance().Dispose();
            }
            catch (Exception ex)
            {
                DataExchangeService.DataExchangeLogger.LogError(this,
                                "Could not dispose history moving scheduler.");
                DataExchangeService.DataExchangeLogger.LogException(this, ex);
            }
            try
            {
                CrossRefsCleanupScheduler.GetInstance().Dispose();
            }
            catch (Exception ex)
            {
                DataExchangeService.DataExchangeLogger.LogError(this,
                                "Could not dispose CrossRefs Cleanup scheduler.");
                DataExchangeService.DataExchangeLogger.LogException(this, ex);
            }
        }
        #endregion

    }
}
