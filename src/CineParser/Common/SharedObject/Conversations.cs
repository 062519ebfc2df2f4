/*
 * Per-user conversation state stored in the UserConversation collection: sender id, liked movies
 * with their critic entries and liked roles, activities and subscriptions. The liked-movie and
 * critic types are not IEntity, so MongoFactory cannot hold them; they live nested inside the user
 * document. Their Guid ids use the standard representation registered by MongoContext.
 */
using Common.SharedObject.Conversations.Subscribtions;

namespace Common.SharedObject.Conversations
{
    public class UserConversation : INamedEntity
    {
        public string Id { get; set; }

        public string Name { get; set; }

        public string SenderId { get; set; }

        public MovieLikedEntities Movies { get; set; }

        public List<UserActivity> Activities { get; set; }

        public UserSubscribtions Subscribtions { get; set; }

        public string GetName()
        {
            return Name;
        }
    }

    public class UserActivity
    {
        public string UserId { get; set; }
    }

    public class MovieLikedEntities
    {
        public List<MovieLiked> Elements { get; set; }
    }

    public class MovieLiked
    {
        /// <summary>
        /// Nullable, so liked entries and critics can be stored before an id is assigned.
        /// </summary>
        public Guid? Id { get; set; }

        public FilmBase Movie { get; set; }

        public string Pattern { get; set; }

        public DateTime? Date { get; set; }

        public MovieLikedCritics LocalCritics { get; set; }

        public List<LikedRole> LikedRoles { get; set; }
    }

    public class MovieLikedCritics
    {
        public List<MovieLikedCritic> Elements { get; set; }
    }

    public class MovieLikedCritic
    {
        public Guid? Id { get; set; }

        public string Pattern { get; set; }

        public DateTime? Date { get; set; }
    }
}

namespace Common.SharedObject.Conversations.Subscribtions
{
    public class UserSubscribtions
    {
    }
}
