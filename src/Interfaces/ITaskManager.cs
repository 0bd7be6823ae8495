/*
 * Holds the loaded tasks and the running ones behind a shared lock object, and starts a task's
 * run.
 */
using System;

namespace DataExchange.Interfaces
{
    public interface ITaskManager
    {
        Object TaskSyncObj { get; }
        ITask[] TaskList { get; }
        Int32 RunningTaskCount { get; }
        // the running exclusive task, else null
        ITaskSchedule CurrentTaskSchedule { get; }

        Boolean UpdateTaskList();
        Boolean IsTaskInProcess(ITask task, Boolean lockTaskList);
        void DoTask(ITask task);
    }
}
