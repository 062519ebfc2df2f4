/*
 * Finds, through LINQ queries on MongoDB, the movies and series in which any given person id
 * appears: as actor, director or producer of a movie, or as series creator, season actor or
 * episode director. An empty id list matches nothing.
 */
using Common.Datas;
using Common.SharedObject.Cinemas;
using Common.SharedObject.ESeries;

namespace Common.Providers.Movies
{
    public class MoviesProvider
    {
        public List<Cinema> GetMoviesWithPerson(List<string> personIds)
        {
            return MongoContext.Instance.CinemaFactory.GetCollectionQuery().Where((a) => a.Actors.Any((b) => personIds.Contains(b.Id)) || a.Directors.Any((b) => personIds.Contains(b.Id)) || a.Producers.Any((b) => personIds.Contains(b.Id))).ToList();
        }
    }
}

namespace Common.Providers._Series
{
    public class SeriesProvider
    {
        public List<Series> GetSeriesWithPersons(List<string> personIds)
        {
            return MongoContext.Instance.SeriesFactory.GetCollectionQuery().Where((a) => a.Creators.Any((b) => personIds.Contains(b.Id)) || a.Seasons.Any((b) => b.Actors.Any((c) => personIds.Contains(c.Id)) || b.Episodes.Any((c) => c.Directors.Any((d) => personIds.Contains(d.Id))))).ToList();
        }
    }
}
