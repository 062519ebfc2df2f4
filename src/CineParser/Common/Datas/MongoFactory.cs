/*
 * Generic MongoDB accessor for one entity type, whose collection takes the type's name; Person,
 * for example, lives in "Person". It reads every item or a LINQ query and upserts items by Id.
 */
using Common.SharedObject;
using MongoDB.Bson;
using MongoDB.Driver;

namespace Common.Datas
{
    public class MongoFactory<T> where T : IEntity
    {
        protected readonly IMongoCollection<T> Collection;

        public MongoFactory(IMongoDatabase database)
        {
            Collection = database.GetCollection<T>(typeof(T).Name);
        }

        public List<T> GetItems()
        {
            return Collection.Find(Builders<T>.Filter.Empty).ToList();
        }

        public IQueryable<T> GetCollectionQuery()
        {
            return Collection.AsQueryable();
        }

        public void Update(T item)
        {
            // Giving an empty Id a new ObjectId string before the replace means the caller's
            // object carries the id that was stored, and the upsert inserts it.
            if (string.IsNullOrEmpty(item.Id))
            {
                item.Id = ObjectId.GenerateNewId().ToString();
            }

            Collection.ReplaceOne(Builders<T>.Filter.Eq("_id", item.Id), item, new ReplaceOptions { IsUpsert = true });
        }
    }
}
