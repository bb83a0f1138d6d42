// Stand-in for TELTATRO.Data.Core, TELTATRO.CRUD.DataAccess and TELTATRO.CQRS.Core.Base (the
// maker's libraries, served by no registry): the cached entity base, the data-list query that the
// app hands in, and the command base type.
namespace TELTATRO.Data.Core
{
    public abstract class PersistableEntityMinimal
    {
        public Guid ID { get; set; }
    }
}

namespace TELTATRO.CRUD.DataAccess
{
    public interface IDataListQuery
    {
        Task<IEnumerable<T>> GetDataListItems<T>(string dataStoreName, string dataListName);
    }
}

namespace TELTATRO.CQRS.Core.Base
{
    public abstract class DomainCommand
    {
    }
}
