/*
 * Writes each log entry as one console line: the local time, the level, the sender's type name and
 * the text.
 */
using System;

using DataExchange.Interfaces;

namespace DataExchange.Types
{
    public class DataExchangeLogger : IDataExchangeLogger
    {
        protected void Log(String level, Object sender, String message)
        {
            // The sender must not be null, since its type name is read; e.g. LogError(taskManager,
            // "x") prints the time followed by "ERROR TaskManager: x".
            Console.WriteLine("{0:yyyy-MM-dd HH:mm:ss} {1} {2}: {3}", DateTime.Now, level, sender.GetType().Name, message);
        }

        public void LogError(Object sender, String message)
        {
            Log("ERROR", sender, message);
        }

        public void LogWarning(Object sender, String message)
        {
            Log("WARNING", sender, message);
        }

        public void LogWarning(Object sender, String message, String objectID)
        {
            Log("WARNING", sender, String.Format("{0} [object {1}]", message, objectID));
        }

        public void LogException(Object sender, Exception exception)
        {
            // Exception.ToString carries the type, message and stack trace, all in one ERROR
            // entry.
            Log("ERROR", sender, exception.ToString());
        }
    }
}
