/*
 * Writes scraped movies to MongoDB and aligns their participants' ids with the stored people.
 */
using Common.Datas;
using Common.SharedObject.Cinemas;
using Common.SharedObject.Extensions;
using Common.SharedObject.Persons;

namespace Common.Updaters
{
    public enum EntityUpdaterType
    {
        DEFAULT
    }

    public class PersonIdCastingCompletor
    {
        public bool Complete(Person person, Cinema movie)
        {
            var changed = false;
            // Matches by link; for example, a movie that lists one person as both actor and
            // director gets the person's Id on both entries and returns true, and it returns false
            // when every match already has the Id.
            foreach (var participant in movie.GetAllParticipants().Where((a) => a.Link == person.Link && a.Id != person.Id))
            {
                participant.Id = person.Id;
                changed = true;
            }

            return changed;
        }
    }
}

namespace Common.Updaters.Movies
{
    public interface IMovieUpdater
    {
        void Update(Cinema movie);
    }

    public class MovieUpdater : IMovieUpdater
    {
        public void Update(Cinema movie)
        {
            if (string.IsNullOrEmpty(movie.Id))
            {
                // A movie without an id takes the id of the stored movie with the same link, so
                // the upsert replaces that movie; with no match the Id stays null and Update
                // generates one.
                movie.Id = MongoContext.Instance.CinemaFactory.GetCollectionQuery().FirstOrDefault((a) => a.Link == movie.Link)?.Id;
            }

            MongoContext.Instance.CinemaFactory.Update(movie);
        }
    }
}

namespace Common.Updaters._Series
{
}
