/*
 * Run states; a run writes Running, then Completed or Failed.
 */
namespace DataExchange.Interfaces
{
    // DETasks.StatusID
    public enum TaskStatus
    {
        None = 0,
        Running = 1,
        Completed = 2,
        Failed = 3,
        Expired = 4
    }
}
