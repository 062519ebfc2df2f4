/*
 * Defines the contract for recording an entity in the search collection under a given type,
 * together with its MongoDB implementation. That implementation finds the existing record by
 * entity id and type, or starts a new one, refreshes the name, and upserts it, so each entity and
 * type keeps a single record.
 */
using Common.Cache.Models;
using Common.Core.Search.Cache.Models;
using Common.Datas;
using Common.SharedObject;

namespace Common.Builders
{
    public interface ISearchedEntityBuilder
    {
        void Build(INamedEntity entity, SearchedEntityType type);
    }
}

namespace Common.Builders._Series
{
}

namespace Common.Builders.CollectionBuilders
{
    public class SearchedEntityCollectionBuilder : ISearchedEntityBuilder
    {
        public void Build(INamedEntity entity, SearchedEntityType type)
        {
            var factory = MongoContext.Instance.SearchedEntityFactory;
            var searched = factory.GetCollectionQuery().FirstOrDefault((a) => a.EntityId == entity.Id && a.Type == type) ?? new SearchedEntity();

            searched.EntityId = entity.Id;
            searched.Name = entity.GetName();
            searched.Type = type;
            factory.Update(searched);
        }
    }
}
