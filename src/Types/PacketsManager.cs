/*
 * Records a packets label by calling sp_DECreatePacketsLabel on the default connection, outside
 * any transaction.
 */
using System;
using System.Collections.Generic;

using DataExchange.Interfaces;

namespace DataExchange.Types
{
    public class PacketsManager : IPacketsManager
    {
        readonly IExternalService externalService;

        public PacketsManager(IExternalService externalService)
        {
            this.externalService = externalService;
        }

        public void CreateDatabasePacketsLabel(String tableName, Int32 maxID, Int32 minID)
        {
            Dictionary<String, Object> parameters = new Dictionary<String, Object>();
            parameters.Add("@TableName", tableName);
            // The parameters go by name; e.g. a table holding IDs 3, 7 and 9 gives MaxID 9 and
            // MinID 3.
            parameters.Add("@MaxID", maxID);
            parameters.Add("@MinID", minID);
            externalService.ExecuteSqlProcedure("sp_DECreatePacketsLabel", parameters, false);
        }
    }
}
