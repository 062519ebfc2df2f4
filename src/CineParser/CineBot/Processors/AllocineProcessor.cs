/*
 * Crawls the site's paged listings of films or of series and stores every title it finds. Crawl
 * follows next-page links through the shared PageExtractor and hands each detail link to
 * ProcessMovie or ProcessSeries. These build the entity, make sure each participant has a stored
 * Person through SavePersons, copy those ids onto the entity, and upsert it into MongoDB.
 */
using CineBot.Extractors;
using CineBot.Parser.Builders;
using Common.Containers;
using Common.Datas;
using Common.Services.Providers;
using Common.SharedObject.Extensions;
using Common.SharedObject.PersonBases;
using Common.SharedObject.Persons;
using Common.Updaters;
using Common.Updaters.Movies;
using Evrifen.Teamcity.Loggers;
using MongoDB.Bson;
using Unity;

namespace CineBot.Processors
{
    public class AllocineProcessor
    {
        private static readonly IProviderLogger Logger = new TeamcityLogger(NLog.LogManager.GetCurrentClassLogger());

        private readonly string url;

        private readonly PageExtractor extractor;

        public AllocineProcessor(string url)
        {
            this.url = url;
            extractor = new PageExtractor(url);
        }

        public void Process(string[] args)
        {
            // The mode is the second command-line argument; with fewer than two arguments this
            // throws IndexOutOfRangeException, and any word other than cinema or series throws
            // ArgumentException.
            switch (args[1])
            {
                case "cinema":
                    Crawl($"{url}/films/", ProcessMovie);
                    break;
                case "series":
                    Crawl($"{url}/series/", ProcessSeries);
                    break;
                default:
                    throw new ArgumentException($"unknown mode {args[1]}");
            }
        }

        private void Crawl(string listing, Action<string> process)
        {
            // A null from GetNextPage ends the loop; detail-page errors are logged and skipped,
            // but an error while loading a listing page is not caught and stops the crawl.
            for (var page = listing; page != null;)
            {
                Logger.Info($"parse listing {page}");
                var node = extractor.Load(page);
                foreach (var link in extractor.GetLinks(node))
                {
                    try
                    {
                        process(link);
                    }
                    catch (Exception ex)
                    {
                        Logger.Error(ex.ToString());
                    }
                }

                page = extractor.GetNextPage(node);
            }
        }

        private void ProcessMovie(string link)
        {
            var movie = new MovieBuilder(extractor).Build(extractor.Load(link), link);
            Logger.Info($"parse movie {movie.Name}");

            var completor = new PersonIdCastingCompletor();
            // SavePersons returns a stored Person with an Id for every distinct link; Complete
            // copies that Id onto each participant of the movie with the same link.
            SavePersons(movie.GetAllParticipants()).ForEach((a) => completor.Complete(a, movie));

            UnityContainerCommon.GetContainer().Resolve<IMovieUpdater>(EntityUpdaterType.DEFAULT.ToString()).Update(movie);
            Logger.Info($"update {movie.Name}");
        }

        private void ProcessSeries(string link)
        {
            var series = new SeriesBuilder(extractor).Build(extractor.Load(link), link);
            Logger.Info($"parse series {series.Name}");
            // Each season entry is replaced by one built from the page at its own Link.
            series.Seasons = series.Seasons.Select((a) => new SeasonBuilder(extractor).Build(extractor.Load(a.Link), a.Link)).ToList();

            var participants = series.Creators.Concat(series.Seasons.SelectMany((a) => a.Actors.Concat(a.Episodes.SelectMany((b) => b.Directors)))).ToList();
            var persons = SavePersons(participants);
            // First cannot fail here because SavePersons adds a Person for every link not yet
            // stored; two participants sharing a link get the same Id.
            participants.ForEach((a) => a.Id = persons.First((b) => b.Link == a.Link).Id);

            // Ids come from the stored series with the same link, so the upsert by _id replaces
            // it; seasons and episodes are matched by link, and new ones get a fresh ObjectId
            // string.
            var stored = MongoContext.Instance.SeriesFactory.GetSeriesByUrl(series.Link);
            series.Id = stored?.Id;
            foreach (var season in series.Seasons)
            {
                var storedSeason = stored?.Seasons?.FirstOrDefault((a) => a.Link == season.Link);
                season.Id = storedSeason?.Id ?? ObjectId.GenerateNewId().ToString();
                season.Episodes.ForEach((a) => a.Id = storedSeason?.Episodes?.FirstOrDefault((b) => b.Link == a.Link)?.Id ?? ObjectId.GenerateNewId().ToString());
            }

            MongoContext.Instance.SeriesFactory.UpdateSeries(series);
            Logger.Info($"update series {series.Name}");
        }

        private static List<Person> SavePersons(List<PersonBase> participants)
        {
            var persons = MongoContext.Instance.PersonFactory.GetPersonsByUrls(participants.Select((a) => a.Link).Distinct());
            // Where is lazy and reads persons while it grows, so when two participants share a
            // link missing from the database, only the first one creates a Person.
            foreach (var participant in participants.Where((a) => persons.All((b) => b.Link != a.Link)))
            {
                var person = new Person { FullName = participant.FullName, Link = participant.Link };
                MongoContext.Instance.PersonFactory.Update(person);
                persons.Add(person);
                Logger.Info($"add person {person.FullName}");
            }

            return persons;
        }
    }
}
