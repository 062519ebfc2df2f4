/*
 * Typed MongoDB accessors, one per collection, that add queries on top of MongoFactory: lookups by
 * id list or link, paging, and wrappers around the shared upsert. MongoContext creates one of each
 * over the same database.
 */
using Common.SharedObject.Cinemas;
using Common.SharedObject.Conversations;
using Common.SharedObject.ENews;
using Common.SharedObject.ESeries;
using Common.SharedObject.Persons;
using MongoDB.Driver;

namespace Common.Datas
{
    public class CinemaFactory : MongoFactory<Cinema>
    {
        public CinemaFactory(IMongoDatabase database) : base(database)
        {
        }

        public List<Cinema> GetCinemasByIds(IEnumerable<string> ids)
        {
            // An empty id list matches no document and returns an empty list.
            return Collection.Find(Builders<Cinema>.Filter.In((a) => a.Id, ids)).ToList();
        }
    }

    public class PersonFactory : MongoFactory<Person>
    {
        public PersonFactory(IMongoDatabase database) : base(database)
        {
        }

        public List<Person> GetPersonsByUrls(IEnumerable<string> urls)
        {
            return Collection.Find(Builders<Person>.Filter.In((a) => a.Link, urls)).ToList();
        }
    }

    public class SeriesFactory : MongoFactory<Series>
    {
        public SeriesFactory(IMongoDatabase database) : base(database)
        {
        }

        public Series GetSeriesByUrl(string url)
        {
            // Returns null when no stored series has this link; AllocineProcessor then treats the
            // series as new.
            return Collection.Find((a) => a.Link == url).FirstOrDefault();
        }

        public void UpdateSeries(Series series)
        {
            Update(series);
        }
    }

    public class UserConversationFactory : MongoFactory<UserConversation>
    {
        public UserConversationFactory(IMongoDatabase database) : base(database)
        {
        }

        public List<UserConversation> GetUsers(int start, int count)
        {
            // With no sort, paging follows the server's natural order; for example, start 20 and
            // count 10 skips twenty documents and returns at most the next ten.
            return Collection.Find(Builders<UserConversation>.Filter.Empty).Skip(start).Limit(count).ToList();
        }

        public void UpdateUser(UserConversation user)
        {
            Update(user);
        }
    }

    public class NewsCollectionFactory : MongoFactory<News>
    {
        public NewsCollectionFactory(IMongoDatabase database) : base(database)
        {
        }

        public void Update(List<News> news)
        {
            // Each news item is upserted on its own, one round trip per item, so an exception
            // partway through leaves the earlier items saved.
            news.ForEach((a) => Update(a));
        }
    }
}
