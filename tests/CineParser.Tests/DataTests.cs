/*
 * Checks storage behaviour through MongoContext against the server started by the "StandIns"
 * collection fixture. Each test uses a fresh Guid link, so data stored by earlier runs cannot
 * match.
 */
using Common.Containers;
using Common.Datas;
using Common.SharedObject.Cinemas;
using Common.SharedObject.Persons;
using Common.Updaters;
using Common.Updaters.Movies;
using MongoDB.Bson;
using Unity;
using Xunit;

namespace CineParser.Tests
{
    [Collection("StandIns")]
    public class DataTests
    {
        [Fact]
        public void UpdateGivesAnIdAndSavesOneDocumentFoundByLink()
        {
            var link = $"http://test/{Guid.NewGuid()}";
            var person = new Person { FullName = "Ann", Link = link };

            // Saving the same object twice must keep one document, or the Single call below
            // throws.
            MongoContext.Instance.PersonFactory.Update(person);
            MongoContext.Instance.PersonFactory.Update(person);

            Assert.True(ObjectId.TryParse(person.Id, out _));
            Assert.Equal(person.Id, MongoContext.Instance.PersonFactory.GetPersonsByUrls(new[] { link }).Single().Id);
            // A link stored as a person must not turn up as a series.
            Assert.Null(MongoContext.Instance.SeriesFactory.GetSeriesByUrl(link));
        }

        [Fact]
        public void MovieUpdaterKeepsTheIdOfTheStoredMovieWithTheSameLink()
        {
            var link = $"http://test/{Guid.NewGuid()}";
            var stored = new Cinema { Link = link, Name = "first" };
            MongoContext.Instance.CinemaFactory.Update(stored);

            var movie = new Cinema { Link = link, Name = "second" };
            // The updater registered under DEFAULT must take the stored Id for the same link while
            // overwriting Name.
            UnityContainerCommon.GetContainer().Resolve<IMovieUpdater>(EntityUpdaterType.DEFAULT.ToString()).Update(movie);

            Assert.Equal(stored.Id, movie.Id);
            Assert.Equal("second", MongoContext.Instance.CinemaFactory.GetItems().Single((a) => a.Link == link).Name);
        }
    }
}
