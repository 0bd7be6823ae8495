/*
 * Starts every task whose IsRunOnce equals 2 once its time has come, on a pass that BaseSheduler
 * repeats every DEAbsoluteSchedulerInterval seconds (default 10, so 10000 ms). In silent mode a
 * pass does nothing. Otherwise it refreshes sites and transport data, then briefly holds the task
 * manager's TaskSyncObj to reload the task list and pick due tasks. It releases the lock and takes
 * it again around each single DoTask call. A current schedule in exclusive execution mode stops
 * both the selection and the run loop.
 */
using System;
using System.Threading;

using DataExchange.Types;
using DataExchange.Interfaces;


namespace DataExchange.Sheduler
{
    public class AbsoluteTimeScheduler : BaseSheduler
    {
        static readonly object syncObjInstance = new object();
        static AbsoluteTimeScheduler instance;

        protected AbsoluteTimeScheduler()
            : base(SettingsParser.GetAppSetting<Int32>("DEAbsoluteSchedulerInterval", 10) * 1000)
        {
        }

        protected override void DoRealWork()
        {
            IDataExchangeService service = DataExchangeService;
            if (service != null)
            {
                Boolean silentMode = service.IsSilentMode;

                if (!silentMode)
                {
                    service.RefreshSitesList();
                    service.ExchangeManager.UpdateTransportInformation(false);

                    // Waits at most 2000 ms for the task lock; when the lock stays busy the whole
                    // pass is skipped with a warning and tried again on the next timer tick.
                    if (Monitor.TryEnter(service.TaskManager.TaskSyncObj, 2000))
                    {
                        // to guarantee successfull release
                        Boolean unlockSyncObj = false;

                        try
                        {
                            // look later for exclusive changes
                            if (service.TaskManager.CurrentTaskSchedule == null || !service.TaskManager.CurrentTaskSchedule.ExclusiveExecutionMode)
                            {
                                // When UpdateTaskList returns false nothing is selected, and the
                                // finally block below releases the lock.
                                if (service.TaskManager.UpdateTaskList())
                                {
                                    // The filter runs while the lock is held, so the in-process
                                    // and due-time checks see the list just loaded; no sort is
                                    // applied, so tasks run in TaskList order.
                                    ITask[] sortedTaskList =
                                        Array.FindAll(service.TaskManager.TaskList,
                                            delegate(ITask x)
                                            {
                                                return x.IsRunOnce == 2 &&
                                                       !service.TaskManager.IsTaskInProcess(x, false) &&
                                                       x.IsItTimeForRunTask;
                                            });

                                    // for performance (in r/o mode) and locking reasons (if long time in R/W)
                                    // we release the lock before we start running tasks
                                    Monitor.Exit(service.TaskManager.TaskSyncObj);
                                    // Marks the lock as released so the finally block does not
                                    // call Monitor.Exit again, which would throw
                                    // SynchronizationLockException because this thread no longer
                                    // owns it.
                                    unlockSyncObj = true;

                                    if (sortedTaskList != null)
                                        foreach (ITask itask in sortedTaskList)
                                        {
                                            // Each task takes the lock again with the same 2000 ms
                                            // limit; a task whose wait times out is skipped for
                                            // this pass without a log entry.
                                            if (Monitor.TryEnter(service.TaskManager.TaskSyncObj, 2000))
                                            {
                                                try
                                                {
                                                    // Look later for exclusive changes
                                                    if (service.TaskManager.CurrentTaskSchedule != null && service.TaskManager.CurrentTaskSchedule.ExclusiveExecutionMode)
                                                        break;

                                                    // A break above still passes through the finally
                                                    // block, so the lock taken for this task is released
                                                    // before the loop ends.
                                                    service.TaskManager.DoTask(itask);
                                                }
                                                catch (Exception ex)
                                                {
                                                    if (itask != null)
                                                    {
                                                        service.DataExchangeLogger.LogError(this,
                                                            String.Format(
                                                                "Exception in scheduler during executing task {0}!",
                                                                itask.TaskID)); 
                                                    }
                                                    // A failing task is logged and the loop goes on with
                                                    // the next one.
                                                    service.DataExchangeLogger.LogException(this, ex);
                                                }
                                                finally
                                                {
                                                    Monitor.Exit(service.TaskManager.TaskSyncObj);
                                                }
                                            }
                                        }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // Errors from reloading or filtering the list are logged here, so they
                            // never reach BaseSheduler's generic handler.
                            service.DataExchangeLogger.LogException(this, ex);
                        }
                        finally
                        {
                            // unlock sync object only if other has failed
                            if (!silentMode && !unlockSyncObj)
                                Monitor.Exit(service.TaskManager.TaskSyncObj);
                        }
                    }
                    else
                    {
                        service.DataExchangeLogger.LogWarning(this, "Task manager is locked and could not be used to run the absolute scheduled tasks.");
                    }
                }
            }
        }

        #region Public Methods
        /// <summary>
        /// Creates the shared scheduler on the first call under syncObjInstance, so concurrent
        /// callers get one object and only one worker thread is started.
        /// </summary>
        public static AbsoluteTimeScheduler GetInstance()
        {
            lock (syncObjInstance)
            {
                if (instance == null)
                    instance = new AbsoluteTimeScheduler();
                return instance;
            }
        }

        public override void Dispose()
        {
            base.Dispose();
            // Clearing the field lets a later GetInstance build a fresh scheduler with a new timer
            // and thread.
            lock (syncObjInstance)
                instance = null;
        }
        #endregion
    }
}
