/*
 * Assembles the service's parts on one database provider factory and reads silent mode from the
 * appSettings key DESilentMode, false when it is missing or empty.
 */
using System;
using System.Data;
using System.Data.Common;

using DataExchange.Interfaces;

namespace DataExchange.Types
{
    public class DataExchangeService : IDataExchangeService
    {
        DataTable sites;

        public DataExchangeService(DbProviderFactory factory)
        {
            DataExchangeLogger = new DataExchangeLogger();
            ExternalService = new ExternalService(factory);
            TaskManager = new TaskManager(this);
            ExchangeManager = new ExchangeManager(this);
            // PacketsManager takes ExternalService's value at construction, so ExternalService has
            // to be assigned first; the managers given this only store it.
            PacketsManager = new PacketsManager(ExternalService);
            IsSilentMode = SettingsParser.GetAppSetting<Boolean>("DESilentMode", false);
        }

        public IDataExchangeLogger DataExchangeLogger { get; private set; }
        public ITaskManager TaskManager { get; private set; }
        public IExchangeManager ExchangeManager { get; private set; }
        public IExternalService ExternalService { get; private set; }
        public IPacketsManager PacketsManager { get; private set; }
        public Boolean IsSilentMode { get; private set; }

        public void RefreshSitesList()
        {
            // Loads every DESites row from the default connection into the sites field, replacing
            // the previous table.
            sites = ExternalService.GetSqlTable("SELECT * FROM DESites", null);
        }
    }
}
