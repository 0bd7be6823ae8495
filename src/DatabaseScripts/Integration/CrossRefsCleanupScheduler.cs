/*
 * Runs the database procedure sp_DECleanupCrossRefs once every DECrossRefsCleanupSchedulerPeriod
 * hours on the BaseSheduler worker thread. It is a single shared instance that PacketsSheduler
 * starts, stops and disposes along with itself, and it refuses to be built in silent mode.
 */
using System;

using DataExchange.Types;
using DataExchange.Interfaces;

namespace DataExchange.Sheduler
{
    public class CrossRefsCleanupScheduler : BaseSheduler
    {
        static readonly object syncObjInstance = new object();
        static CrossRefsCleanupScheduler instance;

        /// <summary>
        /// Hours times 3600000 gives milliseconds, so the default 24 becomes 86400000; the Int32
        /// product stays in range only up to 596 hours.
        /// </summary>
        protected CrossRefsCleanupScheduler()
            : base(SettingsParser.GetAppSetting<Int32>("DECrossRefsCleanupSchedulerPeriod", 24) * 3600 * 1000)
        {
            IDataExchangeService serviceObject = DataExchangeService;
            if (serviceObject != null && serviceObject.IsSilentMode)
            {
                // the base has already started the timer and the thread
                base.Dispose();
                // The throw leaves the static instance null, so GetInstance passes it on and each
                // later call tries again; PacketsSheduler logs it.
                throw new Exception("Unable to start DE CrossRefs Cleanup Scheduler in the silent mode!");
            }
        }

        protected override void DoRealWork()
        {
            IDataExchangeService serviceObject = DataExchangeService;
            if (serviceObject != null)
            {
                const string strDECleanupCrossRefs = "sp_DECleanupCrossRefs";

                try
                {
                    // A failed run is logged and swallowed, so the next period simply runs the
                    // procedure again.
                    serviceObject.ExternalService.ExecuteSqlProcedure(strDECleanupCrossRefs, null, false);
                }
                catch (Exception ex)
                {
                    serviceObject.DataExchangeLogger.LogError(this,
                        String.Format("Error during cross refs cleanup process [{0}]!", strDECleanupCrossRefs));
                    serviceObject.DataExchangeLogger.LogException(this, ex);
                }
            }
        }

        #region Public Methods
        public static CrossRefsCleanupScheduler GetInstance()
        {
            lock (syncObjInstance)
            {
                if (instance == null)
                    instance = new CrossRefsCleanupScheduler();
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
