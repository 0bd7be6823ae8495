/*
 * Starts periodical tasks when they are due, on a BaseSheduler pass every DEShedulerInterval
 * seconds (default 10). While holding the task manager's TaskSyncObj, a pass reloads the task
 * list, keeps periodical tasks that are due and not in process, and orders them by status and last
 * run. It then releases the lock, refreshes sites and transport data, and starts the chosen tasks
 * one by one. Each start takes a fresh short hold of the lock and is followed by a sleep that
 * grows with the number of running tasks. In silent mode the lock and selection are skipped, and
 * only the sites list is refreshed.
 */
using System;
using System.Threading;

using DataExchange.Types;
using DataExchange.Interfaces;

namespace DataExchange.Sheduler
{
    public class DataExchangeSheduler : BaseSheduler
    {
        static readonly object syncObjInstance = new object();
        static DataExchangeSheduler instance;

        // set before the base constructor starts the first pass
        readonly Int32 taskScheduleMinSleepTime = SettingsParser.GetAppSetting<Int32>("DETaskScheduleMinSleepTime", 1000);
        /// <summary>
        /// The minimum and maximum sleep times are milliseconds that pace task starts;
        /// DETaskScheduleMaxWaitingTime is given in seconds, so the default 3600 becomes 3600000
        /// ms.
        /// </summary>
        readonly Int32 taskScheduleMaxSleepTime = SettingsParser.GetAppSetting<Int32>("DETaskScheduleMaxSleepTime", 300000);
        readonly Int32 taskScheduleMaxWaitingTime = SettingsParser.GetAppSetting<Int32>("DETaskScheduleMaxWaitingTime", 3600) * 1000;
        /// <summary>
        /// Milliseconds to wait for TaskSyncObj, both when loading the list and before each task
        /// start.
        /// </summary>
        readonly Int32 taskSyncObjTimeout = SettingsParser.GetAppSetting<Int32>("DETaskSyncObjectTimeout", 10000);
        /// <summary>
        /// Zero or less means no limit in the selection check below; with the default 0 the break
        /// after each start is off as well.
        /// </summary>
        readonly Int32 maxRunningTasksCount = SettingsParser.GetAppSetting<Int32>("DEMaxRunningTasksCount", 0);

        protected DataExchangeSheduler()
            : base(SettingsParser.GetAppSetting<Int32>("DEShedulerInterval", 10) * 1000)
        {
        }
        protected override void DoRealWork()
        {
            IDataExchangeService service = DataExchangeService;
            if (service != null)
            {
                Boolean silentMode = service.IsSilentMode;

                // here we hope it will be locked only for milliseconds to read the tasks list
                // but it could be locked naturally by the running tasks

                if (silentMode || Monitor.TryEnter(service.TaskManager.TaskSyncObj, taskSyncObjTimeout))
                {
                    // If TryEnter above times out, the pass ends with no work and no log entry.
                    // The finally block exits the lock only outside silent mode and while this
                    // flag is false.
                    Boolean unlockSyncObj = false;

                    try
                    {
                        if (silentMode || service.TaskManager.UpdateTaskList())
                        {
                            // Stays null when the running-task limit is reached or an exclusive
                            // schedule is current, so that pass starts nothing.
                            ITask[] sortedTaskList = null;

                            if (!silentMode)
                            {
                                // select tasks scheduled for run

                                // do not give more new non-exclusive periodical tasks if the maximum number of simultaneously runnig tasks had been reached
                                // do not give any new periodical tasks if there is an exclusive task running
                                
                                if (maxRunningTasksCount <= 0 || service.TaskManager.RunningTaskCount < maxRunningTasksCount)
                                {
                                    // check whether any scheduled exclusive task is running
                                    if (service.TaskManager.CurrentTaskSchedule == null || !service.TaskManager.CurrentTaskSchedule.ExclusiveExecutionMode)
                                    {
                                        // Array.FindAll returns a new array, so sorting it below
                                        // leaves TaskList itself in its order.
                                        sortedTaskList = Array.FindAll(service.TaskManager.TaskList,
                                            delegate(ITask x)
                                            {
                                                return x.IsTaskPeriodical && 
                                                       !service.TaskManager.IsTaskInProcess(x, false) && 
                                                       x.IsItTimeForRunTask;
                                            });

                                        // sort tasks with the expired status and by their last run date
                                        Array.Sort<ITask>(sortedTaskList, delegate(ITask x, ITask y)
                                        {
                                            // res1 ranks by status alone: Expired comes before
                                            // non-Expired; if both or neither are Expired, Failed
                                            // comes before non-Failed; otherwise res1 stays 0.
                                            Int32 res1 = 0;
                                            Int32 res2 = 0;

                                            if (x.StatusID == Interfaces.TaskStatus.Expired && y.StatusID != Interfaces.TaskStatus.Expired)
                                                res1 = -1;
                                            else if (x.StatusID != Interfaces.TaskStatus.Expired && y.StatusID == Interfaces.TaskStatus.Expired)
                                                res1 = 1;
                                            else if (x.StatusID == Interfaces.TaskStatus.Failed && y.StatusID != Interfaces.TaskStatus.Failed)
                                                res1 = -1;
                                            else if (x.StatusID != Interfaces.TaskStatus.Failed && y.StatusID == Interfaces.TaskStatus.Failed)
                                                res1 = 1;

                                            // An older LastRun normally puts x first, but res1
                                            // wins when the runs are at most
                                            // taskScheduleMaxWaitingTime apart and x has no
                                            // smaller ElapseTime or ElapseExceptionTime. Example:
                                            // x ran 30 minutes before an Expired y, neither
                                            // Failed, with equal elapse times; 1800000 ms is
                                            // within 3600000 and res1 is 1, so y sorts first. With
                                            // a two-hour gap, x would come first.
                                            if (x.LastRun < y.LastRun)
                                            {
                                                if ((res1 != 0) &&
                                                    (y.LastRun - x.LastRun).TotalMilliseconds <= taskScheduleMaxWaitingTime &&
                                                    (x.ElapseTime >= y.ElapseTime) &&
                                                    (x.ElapseExceptionTime >= y.ElapseExceptionTime))
                                                {
                                                    res2 = res1;
                                                }
                                                else
                                                {
                                                    res2 = -1;
                                                }
                                            }
                                            else if (x.LastRun > y.LastRun)
                                            {
                                                // The mirror case: x ran later and so goes after y,
                                                // unless the status differs, the gap is within the
                                                // waiting time, and x's elapse times are not larger;
                                                // then res1 decides.
                                                if ((res1 == 0) ||
                                                    (x.LastRun - y.LastRun).TotalMilliseconds > taskScheduleMaxWaitingTime ||
                                                    (x.ElapseTime > y.ElapseTime) ||
                                                    (x.ElapseExceptionTime > y.ElapseExceptionTime))
                                                {
                                                    res2 = 1;
                                                }
                                                else
                                                {
                                                    res2 = res1;
                                                }
                                            }
                                            else
                                            {
                                                // With equal LastRun only the status rank decides,
                                                // and equal status returns 0.
                                                if (res1 != 0)
                                                {
                                                    res2 = res1;
                                                }
                                            }
                                            return res2;
                                        });
                                    }
                                }
                                // Released right after selection, even when nothing was selected,
                                // so the site and transport refresh below run without the lock.
                                Monitor.Exit(service.TaskManager.TaskSyncObj);
                            }

                            // From here on the finally block must not release the lock, because
                            // this thread no longer holds it.
                            unlockSyncObj = true;
                            service.RefreshSitesList();

                            if (!silentMode)
                            {
                                service.ExchangeManager.UpdateTransportInformation(false);
                            }
                            // run them
                            if (!silentMode && sortedTaskList != null)
                            {
                                // Starts at Int32.MaxValue so that the count after the first task
                                // always becomes the baseline.
                                int minRunningTaskCount = Int32.MaxValue;
                                foreach (ITask itask in sortedTaskList)
                                {
                                    int runningTaskCount = 0;
                                    // The lock is taken afresh for each start, because another
                                    // thread may have started the task or changed its due time
                                    // since selection; hence the recheck below.
                                    if (Monitor.TryEnter(service.TaskManager.TaskSyncObj, taskSyncObjTimeout))
                                    {
                                        try
                                        {
                                            // Breaking here still runs the finally block, so the
                                            // lock is released before the loop ends.
                                            if (service.TaskManager.CurrentTaskSchedule != null && service.TaskManager.CurrentTaskSchedule.ExclusiveExecutionMode)
                                                break;

                                            // recheck the schedule conditions for the task
                                            if (itask.IsItTimeForRunTask && !service.TaskManager.IsTaskInProcess(itask, false))
                                            {
                                                service.TaskManager.DoTask(itask);
                                            }
                                            // Read while the lock is still held; it stays 0 when
                                            // the lock could not be taken or DoTask threw.
                                            runningTaskCount = service.TaskManager.RunningTaskCount;
                                        }
                                        catch (Exception ex)
                                        {
                                            if (itask != null)
                                            {
                                                service.DataExchangeLogger.LogError(this,
                                                    String.Format("Exception in scheduler during executing task {0}!", itask.TaskID));
                                            }
                                            service.DataExchangeLogger.LogException(this, ex);
                                        }
                                        finally
                                        {
                                            Monitor.Exit(service.TaskManager.TaskSyncObj);
                                        }
                                    }
                                    else
                                    {
                                        // A timed-out lock is logged as a warning, and the loop
                                        // moves on to the next task after the usual sleep.
                                        DataExchangeService.DataExchangeLogger.LogWarning(this,
                                            String.Format("Could not access the task manager within timeout [{1}] to run the task [{0}]", 
                                                            itask.TaskID, taskSyncObjTimeout), itask.TaskID.ToString());
                                    }
                                    // stop if maximum number of simultaneously launched tasks reached
                                    if (maxRunningTasksCount != 0 && maxRunningTasksCount <= runningTaskCount)
                                    {
                                        // With a limit of 4, the loop stops after the start that
                                        // brings RunningTaskCount to 4.
                                        break;
                                    }

                                    // prepare for next pass (try to slow down the tasks starting process
                                    // if the number of simultaneously running tasks does not increase)
                                    int timeoutMilliseconds = taskScheduleMinSleepTime;
                                    // The sleep is taskScheduleMinSleepTime times how far the
                                    // count is above the lowest count seen in this pass, capped at
                                    // taskScheduleMaxSleepTime. With the defaults, counts 3, 5, 4
                                    // give sleeps of 1000, 2000 and 1000 ms; a count of 2 next
                                    // lowers the baseline to 2 and sleeps 1000 ms.
                                    if (minRunningTaskCount < runningTaskCount)
                                    {
                                        timeoutMilliseconds = timeoutMilliseconds * (runningTaskCount - minRunningTaskCount);
                                    }
                                    else
                                    {
                                        minRunningTaskCount = runningTaskCount;
                                    }
                                    if (timeoutMilliseconds > taskScheduleMaxSleepTime)
                                    {
                                        timeoutMilliseconds = taskScheduleMaxSleepTime;
                                    }
                                    // The sleep follows every task, including the last, runs
                                    // without the lock, and lengthens the pass; BaseSheduler drops
                                    // the timer ticks that come during it.
                                    Thread.Sleep(timeoutMilliseconds);
                                } // for
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Errors from loading, filtering or sorting the list are logged here.
                        service.DataExchangeLogger.LogException(this, ex);
                    }
                    finally
                    {
                        // unlock sync object only if other has failed
                        if (!service.IsSilentMode && !unlockSyncObj)
                        {
                            // Reached when UpdateTaskList returned false or an exception came
                            // before the explicit release.
                            Monitor.Exit(service.TaskManager.TaskSyncObj);
                        }
                    }
                }
            }
        }

        #region Public Methods
        /// <summary>
        /// Lazily creates the single shared scheduler under syncObjInstance; after Dispose, the
        /// next call builds a new one.
        /// </summary>
        public static DataExchangeSheduler GetInstance()
        {
            lock (syncObjInstance)
            {
                if (instance == null)
                    instance = new DataExchangeSheduler();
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
