/*
 * Receives the service's errors, warnings and exceptions, each tagged with the object that reports
 * it.
 */
using System;

namespace DataExchange.Interfaces
{
    public interface IDataExchangeLogger
    {
        void LogError(Object sender, String message);
        void LogWarning(Object sender, String message);
        void LogWarning(Object sender, String message, String objectID);
        void LogException(Object sender, Exception exception);
    }
}
