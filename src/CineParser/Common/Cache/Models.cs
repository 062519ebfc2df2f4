/*
 * Describes the search record kept for each entity: the referenced entity's id, its display name
 * and its kind, plus the enum that lists those kinds.
 */
using Common.Core.Search.Cache.Models;
using Common.SharedObject;

namespace Common.Cache.Models
{
    public class SearchedEntity : IEntity
    {
        public string Id { get; set; }

        public string EntityId { get; set; }

        public string Name { get; set; }

        public SearchedEntityType Type { get; set; }
    }
}

namespace Common.Core.Search.Cache.Models
{
    public enum SearchedEntityType
    {
        USER,
        SERIE,
        MOVIE,
        PERSON
    }
}
