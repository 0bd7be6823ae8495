/*
 * Loads the task list from DETasks and runs each started task on its own background thread. A
 * started task stays in a dictionary of running tasks, and as the current schedule if exclusive,
 * until its thread ends. Its row is marked Running at the start and Completed or Failed at the
 * end. All shared fields go through one lock object that callers can also take through
 * TaskSyncObj.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading;

using DataExchange.Interfaces;

namespace DataExchange.Types
{
    public class TaskManager : ITaskManager
    {
        readonly object taskSyncObj = new object();
        readonly IDataExchangeService service;
        /// <summary>
        /// Keyed by TaskID; DoTask for a TaskID already here throws ArgumentException from Add, so
        /// callers need to check IsTaskInProcess first.
        /// </summary>
        readonly Dictionary<Int32, DataExchangeTask> runningTasks = new Dictionary<Int32, DataExchangeTask>();
        ITask[] taskList = new ITask[0];
        DataExchangeTask currentTaskSchedule;

        public TaskManager(IDataExchangeService service)
        {
            this.service = service;
        }

        public Object TaskSyncObj
        {
            get { return taskSyncObj; }
        }

        public ITask[] TaskList
        {
            // The array is only ever replaced whole, never changed in place, so a caller can
            // iterate the returned array without holding the lock.
            get { lock (taskSyncObj) return taskList; }
        }

        public Int32 RunningTaskCount
        {
            get { lock (taskSyncObj) return runningTasks.Count; }
        }

        public ITaskSchedule CurrentTaskSchedule
        {
            get { lock (taskSyncObj) return currentTaskSchedule; }
        }

        // reloads the tasks from DETasks; false, and logged, when it can't
        public Boolean UpdateTaskList()
        {
            try
            {
                List<ITask> tasks = new List<ITask>();
                // The rows are turned into tasks outside the lock, so a failed query or conversion
                // leaves the old list in place.
                foreach (DataRow row in service.ExternalService.GetSqlTable("SELECT * FROM DETasks", null).Rows)
                    tasks.Add(new DataExchangeTask(row));
                lock (taskSyncObj)
                    taskList = tasks.ToArray();
                return true;
            }
            catch (Exception ex)
            {
                service.DataExchangeLogger.LogError(this, "Could not update the task list!");
                service.DataExchangeLogger.LogException(this, ex);
                return false;
            }
        }

        // lockTaskList: take TaskSyncObj for the check, for a caller that doesn't hold it
        public Boolean IsTaskInProcess(ITask task, Boolean lockTaskList)
        {
            if (lockTaskList)
                lock (taskSyncObj)
                    return IsTaskInProcess(task, false);
            // With false the dictionary is read without locking, which needs the caller to hold
            // TaskSyncObj already; Monitor is reentrant, so the locked branch can recurse.
            return runningTasks.ContainsKey(task.TaskID);
        }

        // starts the task on a thread of its own; it is in process until its procedure ends
        public void DoTask(ITask task)
        {
            DataExchangeTask exchangeTask = (DataExchangeTask)task;
            // The task is registered before its thread starts, so IsTaskInProcess already reports
            // it while the thread is starting.
            lock (taskSyncObj)
            {
                runningTasks.Add(exchangeTask.TaskID, exchangeTask);
                if (exchangeTask.ExclusiveExecutionMode)
                    currentTaskSchedule = exchangeTask;
            }
            Thread thread = new Thread(RunTask);
            thread.IsBackground = true;
            thread.Start(exchangeTask);
        }

        protected void RunTask(Object state)
        {
            DataExchangeTask task = (DataExchangeTask)state;
            // Taken once and written as LastRun at both start and end, so the next wait counts
            // from the moment the run began.
            DateTime lastRun = DateTime.Now;
            TaskStatus status = TaskStatus.Completed;
            try
            {
                // Writing Running sits inside the try, so a failed status write also makes the run
                // Failed and skips the procedure.
                SetTaskStatus(task, TaskStatus.Running, lastRun);
                service.ExternalService.ExecuteSqlProcedure(task.ProcedureName, null, false);
            }
            catch (Exception ex)
            {
                status = TaskStatus.Failed;
                service.DataExchangeLogger.LogError(this, String.Format("Task {0} [{1}] failed!", task.TaskID, task.ProcedureName));
                service.DataExchangeLogger.LogException(this, ex);
            }
            try
            {
                // The final status is written on its own, so a procedure failure still records
                // Failed, and a failure here is only logged.
                SetTaskStatus(task, status, lastRun);
            }
            catch (Exception ex)
            {
                service.DataExchangeLogger.LogException(this, ex);
            }
            finally
            {
                // The finally removes the task even when the status write throws; the current
                // schedule is cleared only if it is still this task.
                lock (taskSyncObj)
                {
                    runningTasks.Remove(task.TaskID);
                    if (currentTaskSchedule == task)
                        currentTaskSchedule = null;
                }
            }
        }

        protected void SetTaskStatus(DataExchangeTask task, TaskStatus status, DateTime lastRun)
        {
            Dictionary<String, Object> parameters = new Dictionary<String, Object>();
            parameters.Add("@TaskID", task.TaskID);
            parameters.Add("@StatusID", (Int32)status);
            parameters.Add("@LastRun", lastRun);
            service.ExternalService.ExecuteSqlProcedure("sp_DESetTaskStatus", parameters, false);
        }
    }
}
