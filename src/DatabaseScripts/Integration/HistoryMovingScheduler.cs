/*
 * Runs the database procedure sp_DEMoveCommittedChangesHistory every
 * DEHistoryMovingSchedulerPeriod seconds on the BaseSheduler worker thread. It is a single shared
 * instance that PacketsSheduler starts, stops and disposes along with itself, and it refuses to be
 * built in silent mode.
 */
using System;

using DataExchange.Types;
using DataExchange.Interfaces;

namespace DataExchange.Sheduler
{
    public class HistoryMovingScheduler : BaseSheduler
    {
        static readonly object syncObjInstance = new object();
        static HistoryMovingScheduler instance;

        /// <summary>
        /// Seconds times 1000 gives the interval in milliseconds, so the default 30 becomes 30000.
        /// </summary>
        protected HistoryMovingScheduler()
            : base(SettingsParser.GetAppSetting<Int32>("DEHistoryMovingSchedulerPeriod", 30) * 1000)
        {
            IDataExchangeService serviceObject = DataExchangeService;
            if (serviceObject != null && serviceObject.IsSilentMode)
            {
                // the base has already started the timer and the thread
                base.Dispose();
                // The throw leaves the static instance null, so GetInstance passes it on and each
                // later call tries again; PacketsSheduler logs it.
                throw new Exception("Unable to start DE History Moving Scheduler in the silent mode!");
            }
        }

        protected override void DoRealWork()
        {
            IDataExchangeService serviceObject = DataExchangeService;
            if (serviceObject != null)
            {
                const string strDEMoveCommittedChangesHistory = "sp_DEMoveCommittedChangesHistory";

                try
                {
                    // A failed run is logged and swallowed, so the next pass simply runs the
                    // procedure again.
                    serviceObject.ExternalService.ExecuteSqlProcedure(strDEMoveCommittedChangesHistory, null, false);
                }
                catch (Exception ex)
                {
                    serviceObject.DataExchangeLogger.LogError(this,
                        String.Format("Error during history moving process [{0}]!", strDEMoveCommittedChangesHistory));
                    serviceObject.DataExchangeLogger.LogException(this, ex);
                }
            }
        }

        #region Public Methods
        public static HistoryMovingScheduler GetInstance()
        {
            lock (syncObjInstance)
            {
                if (instance == null)
                    instance = new HistoryMovingScheduler();
                return instance;
            }
        }

        public override void Dispose()
        {
            base.Dispose();
            lock (syncObjInstance)
                instance = null;
        }
        #endregion

    }
}
