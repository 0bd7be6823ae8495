using System;

namespace DataExchange.Interfaces
{
    public interface ITask
    {
        Int32 TaskID { get; }
        // 0 periodical, 2 once at StartTime
        Int32 IsRunOnce { get; }
        Boolean IsTaskPeriodical { get; }
        /// <summary>
        /// The answer changes with the clock, so read it when deciding, not before.
        /// </summary>
        Boolean IsItTimeForRunTask { get; }
        TaskStatus StatusID { get; }
        DateTime LastRun { get; }
        // seconds to wait after a run, and after a failed run
        Int32 ElapseTime { get; }
        Int32 ElapseExceptionTime { get; }
    }
}
