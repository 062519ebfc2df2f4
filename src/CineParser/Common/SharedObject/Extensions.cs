/*
 * Extension helpers over the shared models: link and sender accessors, role lists created on first
 * access, and a flat list of a movie's participants.
 */
using Common.SharedObject.Cinemas;
using Common.SharedObject.Conversations;
using Common.SharedObject.PersonBases;

namespace Common.SharedObject.Extensions
{
    public static class SharedObjectExtensions
    {
        public static string GetLink(this FilmBase film)
        {
            return film.Link;
        }

        public static string GetLink(this PersonBase person)
        {
            return person.Link;
        }

        public static List<LikedRole> GetRoles(this Cinema movie)
        {
            // When LikedRoles is null, ??= stores a new empty list on the object, so items the
            // caller adds are kept.
            return movie.LikedRoles ??= new List<LikedRole>();
        }

        public static List<LikedRole> GetRoles(this MovieLiked movie)
        {
            return movie.LikedRoles ??= new List<LikedRole>();
        }

        public static List<PersonBase> GetAllParticipants(this Cinema movie)
        {
            // Null lists count as empty; the new list holds the same person objects, so setting Id
            // on an element changes the movie itself.
            return (movie.Actors ?? new List<Actor>()).Concat(movie.Directors ?? new List<PersonBase>()).Concat(movie.Producers ?? new List<PersonBase>()).ToList();
        }

        public static string GetSenderId(this UserConversation user)
        {
            return user.SenderId;
        }
    }
}
