/*
 * Exposes whether a task's schedule asks for exclusive execution.
 */
using System;

namespace DataExchange.Interfaces
{
    public interface ITaskSchedule
    {
        Boolean ExclusiveExecutionMode { get; }
    }
}
