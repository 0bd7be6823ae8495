/*
 * Reloads transport information, throwing or swallowing a failure as the caller chooses.
 */
using System;

namespace DataExchange.Interfaces
{
    public interface IExchangeManager
    {
        void UpdateTransportInformation(Boolean throwOnError);
    }
}
