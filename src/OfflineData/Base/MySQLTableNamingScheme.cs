/*
 * Gives each entity's table name as its type's short class name pluralized by Humanizer, for
 * example Order to Orders.
 */
using TELTATRO.Data.Core;
using Humanizer;

namespace TELTATRO.MobileInfrastructure.OfflineData.Base
{
    public class MySQLTableNamingScheme : IBackendDatabaseTableNamingScheme
    {
        public string GetTableName<T>() where T : PersistableEntityMinimal
        {
            return typeof(T).Name.Pluralize();
        }
    }
}
