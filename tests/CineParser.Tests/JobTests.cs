/*
 * Runs CineParser in cinema and series modes against the pages served through the proxy, then
 * reads MongoDB to check the parsed fields. It also checks that every participant carries the Id
 * of the stored Person with the same link. A second run must leave every Id unchanged.
 */
using Common.Datas;
using Common.SharedObject.Cinemas;
using Common.SharedObject.ESeries;
using Common.SharedObject.Extensions;
using Common.SharedObject.PersonBases;
using Xunit;

namespace CineParser.Tests
{
    [Collection("StandIns")]
    public class JobTests
    {
        /// <summary>
        /// Url ends in a slash, so prefixes such as $"{Url}/film/" contain a double slash and match
        /// stored links like the one queried below.
        /// </summary>
        private const string Url = "http://www.allocine.fr/";

        [Fact]
        public void CinemaModeSavesMoviesWithTheirCastAsPersons()
        {
            var output = StandInsFixture.Run("cinema");
            var movies = Movies();

            // Exactly one output line has an error status, and it reports a 404, while the other
            // movies are still saved.
            Assert.Contains("404 (Not Found)", output.Split('\n').Single((a) => a.Contains("status='ERROR'")));
            Assert.Equal(new[] { "Le Grand Voyage", "La Nuit Blanche", "L'Hiver" }, movies.Select((a) => a.Name));
            Assert.Equal(new DateTime(2025, 3, 12), movies[0].ReleaseDate);
            // The third movie has no date, so it keeps the default value, and its note is null.
            Assert.Equal(default, movies[2].ReleaseDate);
            Assert.Equal(new double?[] { 3.8, 2.5, null }, movies.Select((a) => a.SpectatorNote));
            Assert.Equal(new[] { "Marie Durand:Julie", "Luc Martin:Marc" }, movies[0].Actors.Select((a) => $"{a.FullName}:{a.Role}"));
            Assert.Equal("Hugo Petit", movies[2].Actors.Single().FullName);
            Assert.Equal("Anne Réal", movies[0].Directors.Single().FullName);
            Assert.Equal("Paul Prod", movies[1].Producers.Single().FullName);
            AssertParticipantsArePersons(movies.SelectMany((a) => a.GetAllParticipants()).ToList());
            // A participant's link must map to exactly one stored person.
            Assert.Single(MongoContext.Instance.PersonFactory.GetPersonsByUrls(new[] { movies[1].Actors[0].Link }));

            // The rerun must keep the same Ids, compared in the order GetItems returns them.
            StandInsFixture.Run("cinema");

            Assert.Equal(movies.Select((a) => a.Id), Movies().Select((a) => a.Id));
        }

        [Fact]
        public void SeriesModeSavesSeriesSeasonsAndEpisodesWithTheirCastAsPersons()
        {
            StandInsFixture.Run("series");
            var series = Series();
            var simpson = MongoContext.Instance.SeriesFactory.GetSeriesByUrl(@"http://www.allocine.fr//series/ficheserie_gen_cserie=274.html");
            var season = simpson.Seasons.Single();

            Assert.Equal(new[] { "Les Simpson:1989:Matt Groening", "La Brigade:2021:Nina Chef" }, series.Select((a) => $"{a.Name}:{a.ProductionYear}:{a.Creators.Single().FullName}"));
            // Each series has a single season, and their positions are 15 and 1.
            Assert.Equal(new[] { 15, 1 }, series.Select((a) => a.Seasons.Single().Position));
            Assert.Equal("Dan Castellaneta:Homer", $"{season.Actors.Single().FullName}:{season.Actors.Single().Role}");
            // The second episode's position does not parse, so it falls back to 0.
            Assert.Equal(new[] { 1, 0 }, season.Episodes.Select((a) => a.Position));
            Assert.Equal($"{Url}/episode/ficheepisode_gen_cepisode=152.html", season.Episodes[1].Link);
            Assert.Equal("Mike Frank", season.Episodes[1].Directors.Single().FullName);
            AssertParticipantsArePersons(series.SelectMany((a) => a.Creators.Concat(a.Seasons.SelectMany((b) => b.Actors.Concat(b.Episodes.SelectMany((c) => c.Directors))))).ToList());

            StandInsFixture.Run("series");

            Assert.Equal(Ids(series), Ids(Series()));
        }

        private static List<Cinema> Movies()
        {
            return MongoContext.Instance.CinemaFactory.GetItems().Where((a) => a.Link.StartsWith($"{Url}/film/")).ToList();
        }

        private static List<Series> Series()
        {
            return MongoContext.Instance.SeriesFactory.GetItems().Where((a) => a.Link.StartsWith($"{Url}/series/")).ToList();
        }

        private static IEnumerable<string> Ids(List<Series> series)
        {
            // Flattens parent before children, so a series S with season A and episodes e1 and e2
            // yields S, A, e1, e2.
            return series.SelectMany((a) => a.Seasons.SelectMany((b) => b.Episodes.Select((c) => c.Id).Prepend(b.Id)).Prepend(a.Id));
        }

        private static void AssertParticipantsArePersons(List<PersonBase> participants)
        {
            var persons = MongoContext.Instance.PersonFactory.GetPersonsByUrls(participants.Select((a) => a.Link));
            // Single fails when no person, or more than one person, has the participant's link.
            Assert.All(participants, (a) => Assert.Equal(persons.Single((b) => b.Link == a.Link).Id, a.Id));
        }
    }
}
