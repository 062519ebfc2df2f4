/*
 * Tests a run with an unknown mode, the service message format of TeamcityLogger, and how
 * PersonIdCastingCompletor fills participant ids.
 */
using Common.SharedObject.Cinemas;
using Common.SharedObject.PersonBases;
using Common.SharedObject.Persons;
using Common.Updaters;
using Evrifen.Teamcity.Loggers;
using NLog;
using NLog.Config;
using NLog.Targets;
using Xunit;

namespace CineParser.Tests
{
    public class StartTests
    {
        [Fact]
        public void UnknownModeIsLoggedAsAnError()
        {
            // An unknown mode still logs the mode and the begin message, then produces exactly one
            // error line.
            var output = StandInsFixture.Run("nothing");

            Assert.Contains("##teamcity[message text='mode=nothing']", output);
            Assert.Contains("##teamcity[message text='Begin process']", output);
            Assert.Contains("unknown mode nothing", output.Split('\n').Single((a) => a.Contains("status='ERROR'")));
        }

        [Fact]
        public void TeamcityLoggerEscapesServiceMessages()
        {
            var target = new MemoryTarget { Layout = "${message}" };
            var configuration = new LoggingConfiguration();
            configuration.AddRuleForAllLevels(target);
            var logger = new TeamcityLogger(new LogFactory { Configuration = configuration }.GetLogger("test"));

            logger.Info("a|b 'c' [d]\ne");
            logger.Error("failed");

            // Escaping turns | into ||, ' into |', [ and ] into |[ and |], and a newline into |n.
            // Error messages add status='ERROR'.
            Assert.Equal("##teamcity[message text='a||b |'c|' |[d|]|ne']", target.Logs[0]);
            Assert.Equal("##teamcity[message text='failed' status='ERROR']", target.Logs[1]);
        }

        [Fact]
        public void CompletorGivesThePersonIdToParticipantsWithItsLink()
        {
            var person = new Person { Id = "p1", Link = "l1" };
            var movie = new Cinema
            {
                Actors = new List<Actor> { new Actor { Link = "l1" }, new Actor { Link = "l2" } },
                Producers = new List<PersonBase> { new PersonBase { Link = "l1" } }
            };
            var completor = new PersonIdCastingCompletor();

            // Complete returns true when it sets an id. Only participants whose link matches get
            // "p1", and a second call changes nothing and returns false.
            Assert.True(completor.Complete(person, movie));
            Assert.Equal(new[] { "p1", null, "p1" }, new[] { movie.Actors[0].Id, movie.Actors[1].Id, movie.Producers[0].Id });
            Assert.False(completor.Complete(person, movie));
        }
    }
}
