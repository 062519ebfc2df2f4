/*
 * Connects to the database named by the MongoServer and MongoDatabase app settings and exposes one
 * accessor per stored type, all sharing that database. Instance is the only way in, because the
 * constructor is private.
 */
using System.Configuration;
using Common.Cache.Models;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using MongoDB.Bson.Serialization.Serializers;
using MongoDB.Driver;

namespace Common.Datas
{
    public class MongoContext
    {
        /// <summary>
        /// Built during type initialisation, so any failure in the constructor surfaces as a
        /// TypeInitializationException the first time MongoContext is used.
        /// </summary>
        public static readonly MongoContext Instance = new MongoContext();

        private MongoContext()
        {
            // Runs once, because only Instance is ever constructed; Guid fields such as
            // MovieLiked.Id are stored in the standard UUID representation.
            BsonSerializer.RegisterSerializer(new GuidSerializer(GuidRepresentation.Standard));
            var database = new MongoClient(ConfigurationManager.AppSettings["MongoServer"]).GetDatabase(ConfigurationManager.AppSettings["MongoDatabase"]);

            CinemaFactory = new CinemaFactory(database);
            PersonFactory = new PersonFactory(database);
            SeriesFactory = new SeriesFactory(database);
            UserConversationFactory = new UserConversationFactory(database);
            NewsCollectionFactory = new NewsCollectionFactory(database);
            SearchedEntityFactory = new MongoFactory<SearchedEntity>(database);
        }

        public CinemaFactory CinemaFactory { get; }

        public PersonFactory PersonFactory { get; }

        public SeriesFactory SeriesFactory { get; }

        public UserConversationFactory UserConversationFactory { get; }

        public NewsCollectionFactory NewsCollectionFactory { get; }

        public MongoFactory<SearchedEntity> SearchedEntityFactory { get; }
    }
}
