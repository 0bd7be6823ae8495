/*
 * Records a packets label holding a table's maximum and minimum ID.
 */
using System;

namespace DataExchange.Interfaces
{
    public interface IPacketsManager
    {
        void CreateDatabasePacketsLabel(String tableName, Int32 maxID, Int32 minID);
    }
}
