/*
 * Keeps a copy of DETransports, reloaded from the default connection on request.
 */
using System;
using System.Data;

using DataExchange.Interfaces;

namespace DataExchange.Types
{
    public class ExchangeManager : IExchangeManager
    {
        readonly IDataExchangeService service;
        DataTable transports;

        public ExchangeManager(IDataExchangeService service)
        {
            this.service = service;
        }

        // reloads DETransports; an error is logged unless throwOnError
        public void UpdateTransportInformation(Boolean throwOnError)
        {
            try
            {
                transports = service.ExternalService.GetSqlTable("SELECT * FROM DETransports", null);
            }
            catch (Exception ex)
            {
                // With throwOnError false, a failed load is only logged and the previously loaded
                // table stays in place; throw keeps the original stack trace.
                if (throwOnError)
                    throw;
                service.DataExchangeLogger.LogException(this, ex);
            }
        }
    }
}
