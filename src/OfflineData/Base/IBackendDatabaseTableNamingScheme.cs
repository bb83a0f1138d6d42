/*
 * Maps a persistable entity type to its backend database table name.
 */
using TELTATRO.Data.Core;

namespace TELTATRO.MobileInfrastructure.OfflineData.Base;

public interface IBackendDatabaseTableNamingScheme
{
    string GetTableName<T>() where T : PersistableEntityMinimal;
}
