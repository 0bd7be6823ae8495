/*
 * Reads one task's schedule and state from a data row and decides whether it is due: a run-once
 * task when its start time passes, a periodical task once its wait since the last run has elapsed.
 */
using System;
using System.Data;

using DataExchange.Interfaces;

namespace DataExchange.Types
{
    // a row of DETasks; its work is its stored procedure
    public class DataExchangeTask : ITask, ITaskSchedule
    {
        public DataExchangeTask(DataRow row)
        {
            TaskID = Convert.ToInt32(row["ID"]);
            ProcedureName = Convert.ToString(row["ProcedureName"]);
            IsRunOnce = Convert.ToInt32(row["IsRunOnce"]);
            ElapseTime = Convert.ToInt32(row["ElapseTime"]);
            ElapseExceptionTime = Convert.ToInt32(row["ElapseExceptionTime"]);
            // A null StartTime or LastRun becomes DateTime.MinValue, so a periodical task that
            // never ran is due at once, and a run-once task without a StartTime is never due.
            StartTime = row.IsNull("StartTime") ? DateTime.MinValue : Convert.ToDateTime(row["StartTime"]);
            ExclusiveExecutionMode = Convert.ToBoolean(row["ExclusiveExecutionMode"]);
            StatusID = (TaskStatus)Convert.ToInt32(row["StatusID"]);
            LastRun = row.IsNull("LastRun") ? DateTime.MinValue : Convert.ToDateTime(row["LastRun"]);
        }

        public Int32 TaskID { get; private set; }
        public String ProcedureName { get; private set; }
        public Int32 IsRunOnce { get; private set; }
        public Int32 ElapseTime { get; private set; }
        public Int32 ElapseExceptionTime { get; private set; }
        public DateTime StartTime { get; private set; }
        public Boolean ExclusiveExecutionMode { get; private set; }
        public TaskStatus StatusID { get; private set; }
        public DateTime LastRun { get; private set; }

        public Boolean IsTaskPeriodical
        {
            get { return IsRunOnce == 0; }
        }

        public Boolean IsItTimeForRunTask
        {
            get
            {
                // A run-once task is due after StartTime until it has run; its run stamps LastRun
                // with a time at or after StartTime, which ends it.
                if (IsRunOnce == 2)
                    return StartTime <= DateTime.Now && LastRun < StartTime;
                // A Failed task waits ElapseExceptionTime instead: with ElapseTime 3600,
                // ElapseExceptionTime 60 and a failure eleven minutes ago, it is due now.
                // IsRunOnce values other than 0 and 2 are never due.
                Int32 wait = StatusID == TaskStatus.Failed ? ElapseExceptionTime : ElapseTime;
                return IsTaskPeriodical && LastRun.AddSeconds(wait) <= DateTime.Now;
            }
        }
    }
}
