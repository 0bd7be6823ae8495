/*
 * Gathers one running service's managers, logger and silent-mode flag, so each part reaches the
 * others through it.
 */
using System;

namespace DataExchange.Interfaces
{
    public interface IDataExchangeService
    {
        IDataExchangeLogger DataExchangeLogger { get; }
        ITaskManager TaskManager { get; }
        IExchangeManager ExchangeManager { get; }
        IExternalService ExternalService { get; }
        IPacketsManager PacketsManager { get; }
        Boolean IsSilentMode { get; }

        void RefreshSitesList();
    }
}
