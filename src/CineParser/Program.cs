/*
 * Runs a command-line batch job and holds a set of maintenance routines that operate on the
 * MongoDB-backed entity store. Main splits the arguments, builds a processor for a fixed site root
 * and hands it the whole argument array. It logs the start, the end and any exception through the
 * shared static logger. The private routines read users, movies, series, persons or news through
 * the factories on MongoContext.Instance. They patch ids, dates, patterns, person references,
 * filmography entries or search entries in memory, then write each changed entity back through a
 * factory update or an IMovieUpdater resolved from the shared container. Several of them walk
 * large collections in fixed-size Skip/Take pages and force a garbage collection between pages.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CineBot.Extractors;
using CineBot.Parser.Builders;
using Common.Builders;
using Common.Builders._Series;
using Common.Builders.CollectionBuilders;
using Common.Cache.Models;
using Common.Containers;
using Common.Containers.Extensions;
using Common.Core.Search.Cache.Models;
using Common.Datas;
using Common.Providers.Movies;
using Common.Providers._Series;
using Common.Services.Providers;
using Common.SharedObject;
using Common.SharedObject.Cinemas;
using Common.SharedObject.ESeries;
using Common.SharedObject.Filmographies;
using Common.SharedObject.Persons;
using Common.Updaters;
using Common.Updaters.Movies;
using Common.Updaters._Series;
using CineBot.Processors;
using Evrifen.Service.Utilities;
using Evrifen.Teamcity.Loggers;
using MongoDB.Bson;
using MongoDB.Driver;
using Unity;


namespace CineParser
{
    using CineBot.Parser.Builders;
    using Common.Builders;
    using Common.Builders._Series;
    using Common.Builders.CollectionBuilders;
    using Common.Cache.Models;
    using Common.Core.Search.Cache.Models;
    using Common.SharedObject.Conversations;
    using Common.SharedObject.Conversations.Subscribtions;
    using Common.SharedObject.ENews;
    using Common.SharedObject.PersonBases;
    using Common.Updaters;
    using CineBot.Processors;
    using Evrifen.Teamcity.Loggers;
    using Evrifen.Service.Utilities;
    using MoreLinq;
    using CineBot.Extractors;
    using Common.SharedObject;
    using Common.SharedObject.Persons;
    using Common.SharedObject.Filmographies;
    using Common.Services.Providers;
    using Common.Containers;
    using Common.Containers.Extensions;
    using MongoDB.Bson;
    using MongoDB.Driver;
    using Common.Datas;
    using Common.SharedObject.Cinemas;
    using Common.SharedObject.ESeries;
    using Common.SharedObject.Extensions;
    using Common.Updaters._Series;
    using Common.Providers.Movies;
    using Common.Providers._Series;
    using System;

    /// <summary>
    /// Holds the entry point and the static routines. Their only shared state is the Logger field
    /// and the singleton MongoContext they all go through.
    /// </summary>
    class Program
    {
        /// <summary>
        /// A single logger for the whole class. It wraps the NLog logger for this class in a
        /// TeamcityLogger, so every call goes through the IProviderLogger interface.
        /// </summary>
        private static readonly IProviderLogger Logger = new TeamcityLogger(NLog.LogManager.GetCurrentClassLogger());

        /// <summary>
        /// Accepts either separate arguments or one argument that holds them all, separated by
        /// spaces, and runs the processor with them. Any exception, including one caused by a
        /// missing mode argument, is logged and swallowed. Main then returns normally, so the
        /// process exit code does not reflect the failure.
        /// </summary>
        static void Main(string[] args)
        {
            try
            {
                // A single argument is split on spaces, so "run full" becomes ["run", "full"].
                // With two or more arguments the array is used as given, and an empty array also
                // passes through unchanged.
                var sub_args = (args.Length == 1) ? args[0].Split(' ') : args;

                // The processor is created before anything is logged. A failure in its constructor
                // therefore skips the begin and end messages and goes straight to the catch.
                var p = new AllocineProcessor("http://www.allocine.fr");

                // Index 1 is read as the mode. With fewer than two parts this throws
                // IndexOutOfRangeException before Process is reached, and the catch below logs it.
                Logger.Info($"mode={sub_args[1]}");
                Logger.Info($"Begin process");
                // The whole split array, index 0 included, is passed on, not just the mode logged
                // above.
                p.Process(sub_args);
                Logger.Info($"End process");
            }
            catch (Exception ex)
            {
                // Logs the full exception text with its stack trace. Nothing is rethrown.
                Logger.Error(ex.ToString());
            }
        }

        /// <summary>
        /// Rebuilds search entries in a fixed order: users, then series, then movies, then persons.
        /// Each entity is handed to the resolved ISearchedEntityBuilder together with its
        /// SearchedEntityType. Series, movies and persons are read in pages up to fixed offset
        /// limits of 4000, 200000 and 300000, so records that sit past those offsets are not
        /// visited.
        /// </summary>
        private static void FillSearchCollection()
        {
            // One builder instance is resolved from the shared container and reused for every
            // entity below.
            var builder = UnityContainerCommon.GetContainer().Resolve<ISearchedEntityBuilder>();

            // Users are read in a single call rather than in pages, and their entries are built
            // before any other type.
            MongoContext.Instance.UserConversationFactory.GetItems().ForEach((user) =>
            {
                Logger.Info($"build user :{user.GetName()}");
                builder.Build(user, SearchedEntityType.USER);
            });

            // Forces a full collection and waits for finalizers, so memory held from the user pass
            // can be reclaimed before the paged passes start.
            GC.Collect();
            GC.WaitForPendingFinalizers();

            // Series are read in pages of 20. i takes the values 0, 20, …, 3980, which gives 200
            // pages. Each Skip/Take query is materialised with ToList before building, so one page
            // is held in memory at a time.
            for (int i = 0; i < 4000; i += 20)
            {
                MongoContext.Instance.SeriesFactory.GetCollectionQuery().Skip(i).Take(20).ToList().ForEach((item) =>
                {
                    Logger.Info($"build series :{item.GetName()}");
                    builder.Build(item, SearchedEntityType.SERIE);
                });

                // A collection after every page keeps only the current page of series alive
                // between iterations.
                GC.Collect();
                GC.WaitForPendingFinalizers();
            }
     
            // Movies are read in pages of 2000, which gives 100 pages from offset 0 to 198000,
            // with a forced collection after each page.
            for (int i = 0; i < 200000; i += 2000)
            {
                MongoContext.Instance.CinemaFactory.GetCollectionQuery().Skip(i).Take(2000).ToList().ForEach((item) =>
                {
                    Logger.Info($"build movie :{item.GetName()}");
                    builder.Build(item, SearchedEntityType.MOVIE);
                });

                GC.Collect();
                GC.WaitForPendingFinalizers();
            }

            // Persons are read through GetItems followed by Skip/Take rather than
            // GetCollectionQuery. There are 150 pages of 2000, from offset 0 to 298000, and no
            // forced collection between pages.
            for (int i = 0; i < 300000; i += 2000)
            {
                MongoContext.Instance.PersonFactory.GetItems().Skip(i).Take(2000).ToList().ForEach((item) =>
                {
                    Logger.Info($"build person :{item.GetName()}");
                    builder.Build(item, SearchedEntityType.PERSON);
                });
            }
        }

        /// <summary>
        /// Splits a fixed comma-separated list of names, then queries persons whose FullName
        /// appears in that list and whose ToPropagePhoto is set to false. It then builds the list
        /// of their full names.
        /// </summary>
        private static void checkPersonPropagePhoto()
        {
            var fullName = @"Tallulah Rose Haddon,Simona Brown,Matthew Beard,Nick Gehlfuss,Keke Palmer,Jessica Sula,Angela Bassett,Peter Krause,Jennifer Love,Colin Donnell,Torrey DeVitto,Liv Hewson, 
Timothy Olyphant,Diego Tinoco,Jason Genao,Brett Gray,Dan Castellaneta,Nancy Cartwright,Julie Kavner,Jodie Whittaker,Chris Parnell,Justin Roiland,Sarah Chalke, 
Brittany S. Hall,Audran Cattin,Tom Rivoire,Louna Espinosa,Milo Ventimiglia,Nick Gehlfuss,Colin Donnell,Merle Dandridge,Cameron Cuffe,Shaun Sipos,Nick Kroll, 
Mathieu Spinosi,Olivier Rabourdin,Stany Coppet,Melanie Scrofano,Shamier Anderson,Tim Rozon,Keir Gilchrist,Jennifer Jason Leigh,Brigette Lundy-Paine,
Lynn Whitfield,James Norton,Rhys Ifans,Leland Orser,Maggie Civantos,Najwa Nimri,Carlos Hipolito,Jesse Metcalfe,Meghan Ory,Barbara Niven,McKinley Freeman
Matt Stone,Brandon Scott,Francine Ruel,Jere Burns,Andree Vermeulen,Rashida Jones,Natacha Lindinger,Chloé Barkoff-Gaillard,Jeff Garlin,Ben Cotton,Stephen Saracco, 
Wendi McLendon-Covey,Jeff Garlin,Rachel Brosnahan,Maria Shukshina,Juliet Rylance,Jasmin Savoy Brown,Damson Idris,Carter Hudson,Sergio Peris-Mencheta,Will Arnett, 
Aaron Paul,Amy Sedaris,Jaina Lee Ortiz,Zach Cregger,Asif Ali (IV),Rhys Darby,Sarah Parish,Faye Marsay,Ryan McKen,Sarah Goldberg,Jennifer Beals,Alex Borstein,Michael Zegen, 
Léon Plazol,Marilyn Lima,Julien Baumgartner,Julie Delarme,Frédéric Pellegeay,Ben Sinclair,Sian Clifford,Jenny Rainsford,Rupert Grint,Luke Pasqualino,Lucien Laviscount,
Peter Egan,Nicola Walker,Denis Ménochet,Julia Louis-Dreyfus,Anna Chlumsky,Tony Hale,Deborah Findlay,Annabel Scholey,Adam Foster,Jennifer Lafleur,Ashleigh Ball, 
Alex R. Hibbert,Ntare Guma Mbaho Mwine,John C. McGinley,Janet Varney,Nate Mooney,Gaby Hoffmann,Kadeem Hardison,Tammy Townsend,Adrianne Palicki,Penny Johnson Jerald, 
William Brent (II),Spencer Boldman,Kelli Berglund,Anthony Anderson,Tracee Ellis Ross,Yara Shahidi,Lionnel Astier,Mikaël Fitoussi,Kate Micucci,Jane Adams, 
Jacob Lofland,Henry Garrett,Tommy Dewey,Tara Lynne Barr,Eric Pucheu,Francis Perrin,Gaëlle Bona,Pierre Aussedat,Michael Dorman,Kurtwood Smith,Eric Johnson, 
Amy Seimetz,Matt LeBlanc,Liza Snyder,Diana Maria Riva,Eric McCormack,Debra Messing,Megan Mullally,Michael Dorman,Constance Wu,Randall Park,Hudson Yang,Ashley Walters, 
Isabelle Nanty,Lucien Jean-Baptiste,Paloma Coquant,Sanaa Lathan,Stephan James,James Nesbitt,Eve Best,Sienna Guillory,Amy Schumer,Emun Elliott,Tom Welling,Alexis Bledel,
Kevin Alejandro,Rachael Harris,Lesley-Ann Brandt,Scarlett Estevez,Aimee Garcia,Tricia Helfer,Anthony Pierre Christopher,Kevin Carroll,Mustafa Shakir,Gabrielle Dennis,
Justin Swain,Jeremiah Craft,Reg E. Cathey,Britt Baron,David Grant Wright,Jackie Geary,Chandler Riggs,Lauren Cohan,Danai Gurira,Melissa McBride,Lennie James,Seth Gilliam,
Alanna Masterson,Christian Serratos,Ross Marquand,Tovah Feldshuh,Tom Payne (II),Austin Amelio,Tom Ellis,Enrique Arce,Álvaro Morte,Paco Tous,Itziar Ituño,María Pedraza,
Darko Peric,Kiti Manver,Tuppence Middleton,Max Riemelt,Miguel Ángel Silvestre,Brian J. Smith,Toby Onwumere,Freema Agyeman,Terrence Mann,Anupam Kher,Daryl Hannah,
Naveen Andrews,Michael X. Sommers,Eréndira Ibarra,Alfonso Herrera,Marie Avgeropoulos,Christopher Larkin,Isaiah Washington,Henry Ian Cusick,Lindsey Morgan,Richard Harmon,
Jarod Joseph,Luisa D'Oliveira,Tasya Teles,Adina Porter,Sachin Sahel,William Miller,Tati Gabrielle,Lola Flanery,Kyra Zagorsky,Ivana Milicevic,Barbara Beall,
";

            // Trim removes the spaces and line breaks that the verbatim literal keeps around each
            // name, so entries can match FullName exactly.
            var names = fullName.Split(new char[] { ',' }).Select((a) => { return a.Trim(); }).ToList();

            // Persons are kept only when the nullable ToPropagePhoto has a value and that value is
            // false; null and true are both excluded. The query is materialised before Select, so
            // the name projection runs in memory.
            MongoContext.Instance.PersonFactory.GetCollectionQuery().Where((a) => names.Contains(a.FullName) && a.ToPropagePhoto != null && a.ToPropagePhoto.Value == false).ToList().Select((a) => { return a.FullName; }).ToList().ToString();
        }

        /// <summary>
        /// Rewrites the Noter field of rating items on movies. Where a Noter equals a user's sender
        /// id, it is replaced by that user's Id. Both actor-role ratings and local critic ratings
        /// are scanned for every pair of selected movie and user. Each selected movie is then
        /// saved, whether or not any item changed.
        /// </summary>
        private static void FixIncoherentNotes()
        {
            // Keeps movies that have at least one actor rating with items, or at least one local
            // critic evaluation element. && binds tighter than ||, so the LocalCritics clause
            // stands on its own and can select a movie whose Actors is null.
            var allmovies = MongoContext.Instance.CinemaFactory.GetCollectionQuery().Where((a) => a.Actors != null && a.Actors.Any((b) => b.EvaluateElement != null && b.EvaluateElement.Items.Any()) || (a.LocalCritics != null && a.LocalCritics.EvaluateElements != null && a.LocalCritics.EvaluateElements.Any())).ToList();
            // All users are loaded once and reused for every movie, so the work grows as movies ×
            // users × ratings.
            var allUsers = MongoContext.Instance.UserConversationFactory.GetItems();

            foreach (var movie in allmovies)
            {
                // The user loop encloses the role and critic loops, so each movie's ratings are
                // scanned once per user before the movie is saved.
                foreach (var user in allUsers)
                {
                    if (movie.Actors != null && movie.Actors.Any())
                    {
                        foreach (var role in movie.Actors)
                        {
                            // Each role has its own try, so a failure on one role is written to
                            // the console and the next role is still scanned.
                            try
                            {
                                // Items is null-checked here because the selection query can also
                                // admit movies through LocalCritics, in which case the actor
                                // ratings are not guaranteed to have items.
                                if (role.EvaluateElement != null && role.EvaluateElement.Items != null)
                                {
                                    foreach (var item in role.EvaluateElement.Items)
                                    {
                                        // A failure on a single item is caught at this level, so
                                        // the remaining items of the same role still get compared.
                                        try
                                        {
                                            if (item.Noter == user.GetSenderId())
                                            {
                                                item.Noter = user.Id;
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            Console.WriteLine(ex);
                                        }
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                Console.WriteLine(ex);
                            }
                        }
                    }

                    // The null-conditional covers movies that were selected only through their
                    // actors and have no LocalCritics.
                    if (movie.LocalCritics?.EvaluateElements != null && movie.LocalCritics.EvaluateElements.Any())
                    {
                        foreach (var item in movie.LocalCritics.EvaluateElements)
                        {
                            foreach(var elem in item.Items)
                            {
                                // Each critic item is guarded on its own, so one failing
                                // comparison does not stop the rest of the element.
                                try
                                {
                                    if (elem.Noter == user.GetSenderId())
                                    {
                                        elem.Noter = user.Id;
                                    }
                                }
                                catch (Exception ex)
                                {
                                    Console.WriteLine(ex);
                                }
                            }
                        }
                    }
                }
                // The updater is resolved by the DEFAULT key name for each movie. It is called
                // once per movie, after every user has been applied, so all rewrites for that
                // movie go out in one update.
                UnityContainerCommon.GetContainer().Resolve<IMovieUpdater>(EntityUpdaterType.DEFAULT.ToString()).Update(movie);
            }

        }

        /// <summary>
        /// Gives a new Guid to every rating item, role, liked movie and critic category whose Id is
        /// null. It works first across all movies, then across the users returned by GetUsers(0,
        /// 500). Each movie and each user runs in its own try block, so a failure is logged and the
        /// loop continues with the next one.
        /// </summary>
        private static void AddGuidInALLLikedElement()
        {
            var movies = MongoContext.Instance.CinemaFactory.GetItems();
            foreach (var movie in movies)
            {
                try
                {
                    // A missing LocalCritics or EvaluateElements is created empty. The loop below
                    // then sees an empty list, and the movie is written back carrying the new
                    // empty containers.
                    if (movie.LocalCritics == null) movie.LocalCritics = new EvaluatePack();
                    if (movie.LocalCritics.EvaluateElements == null) movie.LocalCritics.EvaluateElements = new List<EvaluatedElement>();

                    foreach (var item in movie.LocalCritics.EvaluateElements)
                    {
                        foreach (var user in item.Items)
                        {
                            // Only null ids are replaced and existing Guids are kept, so a second
                            // run assigns nothing new to items that were already tagged.
                            if (user.Id == null)
                            {
                                Logger.Info($"add id to {user.Noter} ");
                                user.Id = Guid.NewGuid();
                            }
                        }
                    }

                    // Roles come from GetRoles, and every role without an Id gets one; the
                    // person's full name is logged for tracing.
                    foreach (var role in movie.GetRoles())
                    {
                        if (role.Id == null)
                        {
                            Logger.Info($"add id to {role.Person.FullName} ");
                            role.Id = Guid.NewGuid();
                        }
                    }
                    Logger.Info($"update {movie.Name}");
                    // Every movie is saved, including movies where no id was missing.
                    UnityContainerCommon.GetContainer().Resolve<IMovieUpdater>(EntityUpdaterType.DEFAULT.ToString()).Update(movie);
                }
                catch (Exception ex)
                {
                    Logger.Error(ex.ToString());
                }
            }

            // Only the users returned for the arguments 0 and 500 are visited.
            var users = MongoContext.Instance.UserConversationFactory.GetUsers(0, 500);
            foreach (var conv in users)
            {
                try
                {
                    // conv.Movies and its Elements are not created when they are missing. A null
                    // there throws, and the catch logs it and moves on to the next user.
                    foreach (var movie in conv.Movies.Elements)
                    {
                        if (movie.Id == null)
                        {
                            Logger.Info($"add id to {movie.Movie.Name} ");
                            movie.Id = Guid.NewGuid();
                        }

                        // A liked movie's LocalCritics.Elements is not null-checked either. A
                        // missing list ends the pass for this user through the catch.
                        foreach (var item in movie.LocalCritics.Elements)
                        {
                            if (item.Id == null)
                            {
                                Logger.Info($"add id to category {item.Pattern}");
                                item.Id = Guid.NewGuid();
                            }
                        }

                        foreach (var role in movie.GetRoles())
                        {
                            if (role.Id == null)
                            {
                                Logger.Info($"add id to {role.Person.FullName} ");
                                role.Id = Guid.NewGuid();
                            }
                        }

                        Logger.Info($"update {conv.Name}");
                        // UpdateUser is called inside the movie loop. A user with n liked movies
                        // is therefore written n times, each write carrying every change made so
                        // far.
                        MongoContext.Instance.UserConversationFactory.UpdateUser(conv);
                    }
                }
                catch (Exception ex)
                {
                    Logger.Error(ex.ToString());
                }
            }
        }

        /// <summary>
        /// Follows the same pass as the Guid routine, but for dates. Any date still unset is set to
        /// the current local time: rating item dates at DateTime.MinValue, and role, liked movie
        /// and category dates that are null or MinValue. Movies are saved one by one, then the
        /// users returned by GetUsers(0, 500).
        /// </summary>
        private static void AddDateTimeOnLikeElement()
        {
            var movies = MongoContext.Instance.CinemaFactory.GetItems();
            foreach (var movie in movies)
            {
                try
                {
                    // Empty containers are created as in the Guid pass, so movies without critics
                    // are still saved.
                    if (movie.LocalCritics == null) movie.LocalCritics = new EvaluatePack();
                    if (movie.LocalCritics.EvaluateElements == null) movie.LocalCritics.EvaluateElements = new List<EvaluatedElement>();

                    foreach (var item in movie.LocalCritics.EvaluateElements)
                    {
                        foreach (var user in item.Items)
                        {
                            // Rating item dates are tested against MinValue alone, while the role,
                            // movie and category dates below are also tested for null.
                            if (user.Date == DateTime.MinValue)
                            {
                                Logger.Info($"log date ");
                                // DateTime.Now is local time, and items stamped during the same
                                // run get near-identical values rather than their real creation
                                // times.
                                user.Date = DateTime.Now;
                            }
                        }
                    }

                    foreach (var role in movie.GetRoles())
                    {
                        // A role date counts as unset when it is either null or MinValue.
                        if (role.Date == null || role.Date == DateTime.MinValue)
                        {
                            Logger.Info($"log date ");
                            role.Date = DateTime.Now;
                        }
                    }
                    Logger.Info($"update {movie.Name}");
                    UnityContainerCommon.GetContainer().Resolve<IMovieUpdater>(EntityUpdaterType.DEFAULT.ToString()).Update(movie);
                }
                catch (Exception ex)
                {
                    Logger.Error(ex.ToString());
                }
            }

            var users = MongoContext.Instance.UserConversationFactory.GetUsers(0, 500);
            foreach (var conv in users)
            {
                try
                {
                    foreach (var movie in conv.Movies.Elements)
                    {
                        // A liked movie's own date is filled before the dates of its categories
                        // and roles.
                        if (movie.Date == null || movie.Date == DateTime.MinValue)
                        {
                            Logger.Info($"log date");
                            movie.Date = DateTime.Now;
                        }
                        foreach (var item in movie.LocalCritics.Elements)
                        {
                            if (item.Date == null || item.Date == DateTime.MinValue)
                            {
                                Logger.Info($"log date");
                                item.Date = DateTime.Now;
                            }
                        }

                        foreach (var role in movie.GetRoles())
                        {
                            if (role.Date == null || role.Date == DateTime.MinValue)
                            {
                                Logger.Info($"log date");
                                role.Date = DateTime.Now;
                            }
                        }
                        Logger.Info($"update {conv.Name}");
                        // As in the Guid pass, the user is saved once per liked movie, inside the
                        // loop.
                        MongoContext.Instance.UserConversationFactory.UpdateUser(conv);
                    }
                }
                catch (Exception ex)
                {
                    Logger.Error(ex.ToString());
                }
            }
        }
        /// <summary>
        /// Normalises the Pattern of liked movies. A pattern equal to the literal below, ignoring
        /// case, is replaced by the lower-cased name of ElementFilmType.ALREADYSEEN_LOVED. Every
        /// user is written back, changed or not.
        /// </summary>
        private static void FixMovieLikedIssue()
        {
            var conversations = MongoContext.Instance.UserConversationFactory.GetItems();

            foreach (var conv in conversations)
            {
                // A missing Movies or Elements is created first, so users without liked movies are
                // saved with empty containers.
                if (conv.Movies == null) conv.Movies = new MovieLikedEntities();
                if (conv.Movies.Elements == null) conv.Movies.Elements = new List<MovieLiked>();

                foreach (var movie in conv.Movies.Elements)
                {
                    // IsNullOrEmpty keeps Equals from being called on a null pattern. The
                    // comparison uses the current culture and ignores case.
                    if (!Utility.IsNullOrEmpty(movie.Pattern) && movie.Pattern.Equals("AlreadySeenAnLoved", StringComparison.CurrentCultureIgnoreCase))
                    {
                        // The enum name ALREADYSEEN_LOVED becomes "alreadyseen_loved" after
                        // ToLower.
                        movie.Pattern = ElementFilmType.ALREADYSEEN_LOVED.ToString().ToLower();
                    }
                }
                MongoContext.Instance.UserConversationFactory.UpdateUser(conv);
            }
        }

        /// <summary>
        /// Stamps each activity of the users returned by GetUsers(0, 1000) with its owner's Id, and
        /// saves each user once after all its activities are set.
        /// </summary>
        private static void AddUserIdToActivity()
        {
            var users = MongoContext.Instance.UserConversationFactory.GetUsers(0, 1000);
            foreach (var user in users)
            {
                // Activities is not null-checked and there is no catch, so a user without
                // activities throws and ends the whole routine.
                foreach (var activity in user.Activities)
                {
                    activity.UserId = user.Id;
                }
                MongoContext.Instance.UserConversationFactory.UpdateUser(user);
            }

            users.ToString();
        }

        /// <summary>
        /// Copies store ids onto the movie and person references held inside news items. For each
        /// item, references are fetched in bulk and matched to stored entities by link. The whole
        /// news set is written back in one Update call at the end.
        /// </summary>
        private static void TransfertIdsToPersonAndMoviesNews()
        {
            var news = MongoContext.Instance.NewsCollectionFactory.GetItems();

            foreach (var newsItem in news)
            {
                if (newsItem.Movies != null)
                {
                    // One query per news item fetches the movies by the ids the references already
                    // hold. Matching below is by link, so a reference whose link matches no
                    // fetched movie keeps its current Id.
                    var allFullMovies = MongoContext.Instance.CinemaFactory.GetCinemasByIds(newsItem.Movies?.Select((a) => a.Id)).ToList();
                    newsItem.Movies?.ForEach((movie) =>
                    {
                        // Find does a linear search over the fetched list and returns the first
                        // movie whose GetLink() equals the reference's link.
                        var fullMovie = allFullMovies.Find((a) => a.GetLink() == movie.GetLink());
                        if (fullMovie != null)
                        {
                            movie.Id = fullMovie.Id;
                        }
                    });
                }

                if (newsItem.Persons != null)
                {
                    // Persons without a FullName are left out of both the lookup and the update,
                    // so their Id stays as it was. The lookup sends the references' Link values.
                    var allFullPersons = MongoContext.Instance.PersonFactory.GetPersonsByUrls(newsItem.Persons?.Where((a) => !Utility.IsNullOrEmpty(a.FullName)).Select((a) => a.Link)).ToList();
                    newsItem.Persons?.Where((a) => !Utility.IsNullOrEmpty(a.FullName)).ForEach((person) =>
                    {
                        // A stored person's GetLink() is compared with the reference's Link
                        // property.
                        var fullperson = allFullPersons.Find((a) => a.GetLink() == person.Link);
                        if (fullperson != null)
                        {
                            person.Id = fullperson.Id;
                        }
                    });
                }
            }

            // All news items are saved in one call after every item has been patched. An exception
            // earlier in the loop leaves nothing written, as there is no catch.
            MongoContext.Instance.NewsCollectionFactory.Update(news);
        }

        /// <summary>
        /// Replaces the subscriptions of the users returned by GetUsers(0, 1000) with a new empty
        /// UserSubscribtions, and saves each user.
        /// </summary>
        private static void EmptySubescription()
        {
            var users = MongoContext.Instance.UserConversationFactory.GetUsers(0, 1000);
            foreach (var user in users)
            {
                user.Subscribtions = new UserSubscribtions();
                MongoContext.Instance.UserConversationFactory.UpdateUser(user);
            }
        }

        /// <summary>
        /// For persons taking part in movies released between three months ago and three days
        /// ahead, pushes the stored person Id into references held elsewhere. Those references sit
        /// in the selected movies, in users' liked-movie roles and in news items. Movies are
        /// changed through PersonIdCastingCompletor, whose boolean result decides the save. Users
        /// and news are matched by person link.
        /// </summary>
        private static void TransfertIdPersonToPersonBase()
        {
            var completor = new PersonIdCastingCompletor();
            // The window is strict on both ends, so a movie released exactly at either bound is
            // excluded.
            var movies = MongoContext.Instance.CinemaFactory.GetCollectionQuery().Where((a) => a.ReleaseDate > DateTime.Now.AddMonths(-3) && a.ReleaseDate < DateTime.Now.AddDays(+3)).ToList();
            // Participant links from all selected movies, duplicates included, are sent in a
            // single lookup.
            var persons = MongoContext.Instance.PersonFactory.GetPersonsByUrls(movies.SelectMany((a) => a.GetAllParticipants()).Select((a) => a.Link).ToList());
            // All users and all news are loaded once and reused for every person in the outer
            // loop.
            var conversations = MongoContext.Instance.UserConversationFactory.GetItems();
            var allNews = MongoContext.Instance.NewsCollectionFactory.GetItems();

            foreach (var person in persons)
            {
                foreach (var movie in movies)
                {
                    try
                    {
                        // The movie is saved only when Complete reports a change; each
                        // person–movie pair has its own try.
                        if (completor.Complete(person, movie))
                        {
                            UnityContainerCommon.GetContainer().Resolve<IMovieUpdater>(EntityUpdaterType.DEFAULT.ToString()).Update(movie);
                            Logger.Info($"update {movie.Name}");
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine(ex);
                    }
                }

                foreach (var user in conversations)
                {
                    try
                    {
                        // toupdate is captured by the lambdas below and set when any role's person
                        // link matches. A user with no match is not written.
                        var toupdate = false;
                        // A null Movies or Elements skips the user without throwing.
                        user.Movies?.Elements?.ForEach((movie) =>
                        {
                            movie.GetRoles().ForEach((role) =>
                            {
                                if (role.Person.Link == person.Link)
                                {
                                    role.Person.Id = person.Id;
                                    toupdate = true;
                                }
                            });
                        });

                        if (toupdate)
                        {
                            MongoContext.Instance.UserConversationFactory.UpdateUser(user);
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine(ex);
                    }
                }

                foreach (var newsItem in allNews)
                {
                    try
                    {
                        // News persons are changed in memory only here. They are persisted by the
                        // Update call after this loop.
                        newsItem.Persons?.ForEach((localPerson) =>
                        {
                            if (localPerson.Link == person.Link)
                            {
                                localPerson.Id = person.Id;
                            }
                        });
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine(ex);
                    }
                }

                // The full news set is saved once per person, inside the person loop, so with p
                // persons it is written p times.
                MongoContext.Instance.NewsCollectionFactory.Update(allNews);
            }
        }

        /// <summary>
        /// Gives every season of every series a fresh ObjectId string, replacing any existing Id,
        /// and saves each series after its seasons are renumbered.
        /// </summary>
        private static void AddIdsOnSeason()
        {
            var series = MongoContext.Instance.SeriesFactory.GetItems();
            foreach (var item in series)
            {
                foreach (var season in item.Seasons)
                {
                    season.Id = ObjectId.GenerateNewId().ToString();
                }

                Logger.Info($"update season {item.Name}");
                MongoContext.Instance.SeriesFactory.Update(item);
            }
        }

        /// <summary>
        /// Builds filmography entries on each person from the movies and series that list them.
        /// Persons are paged ten at a time. For each person, movies and series naming them add a
        /// FilmographyItemChild under the matching FilmographyType group. Matching roles are movie
        /// actor, director or producer, season actor, episode director or series creator. No child
        /// is added when an entry for the same film link, season, episode or series already exists.
        /// The person is saved after each change.
        /// </summary>
        private static void TransfertFilmography()
        {
            var provider = new MoviesProvider();
            var providerSeries = new SeriesProvider();

            // i takes the values 0, 10, …, 229990, which gives 23000 pages of ten persons. Each
            // page has its own try, so a failing page is logged and the next one starts.
            for (int i = 0; i < 230000; i += 10)
            {
                try
                {
                    // Select with a position pairs each person with its index inside the page, 0
                    // to 9. That index is what the log line reports, not a global count.
                    MongoContext.Instance.PersonFactory.GetCollectionQuery().Skip(i).Take(10).ToList().Select((o, position) => new { obj = o, index = position }).ForEach((fullPerson) =>
                    {
                        try
                        {
                            Logger.Info($"Person number {fullPerson.index}");
                            // Movies are fetched by the person's Id, and the role lookups below
                            // match on the same Id.
                            provider.GetMoviesWithPerson(new List<string>() { fullPerson.obj.Id }).ForEach((movie) =>
                            {
                                // Only actor entries carrying the person's Id count, and the role
                                // text becomes the child's Value.
                                var actor = movie.Actors.FirstOrDefault((a) => a.Id == fullPerson.obj.Id);
                                if (actor != null)
                                {
                                    bool toSave = false;

                                    // The Filmography list and the ACTORCINEMA group are created
                                    // on demand. A group of a given type is added only when none
                                    // of that type exists yet.
                                    if (fullPerson.obj.Filmography == null)
                                    {
                                        fullPerson.obj.Filmography = new List<FilmographyItem>();
                                    }

                                    var filmography = fullPerson.obj.Filmography?.FirstOrDefault((a) => a.Type == FilmographyType.ACTORCINEMA);
                                    if (filmography == null)
                                    {
                                        filmography = new FilmographyItem();
                                        filmography.Type = FilmographyType.ACTORCINEMA;
                                        fullPerson.obj.Filmography.Add(filmography);
                                    }

                                    if (filmography.Children == null)
                                    {
                                        filmography.Children = new List<FilmographyItemChild>();
                                    }

                                    // A child is added only when no existing child has the same
                                    // film link. Children without a Film compare as different,
                                    // since Film?.Link is null.
                                    if (filmography.Children?.All((a) => a.Film?.Link != movie.Link) == true)
                                    {
                                        filmography.Children?.Add(new FilmographyItemChild()
                                        {
                                            Film = new FilmBase()
                                            {
                                                Id = movie.Id,
                                                Link = movie.Link,
                                                Name = movie.Name
                                            },
                                            LabelType = FilmographyChildLabelType.ACTOR,
                                            Value = actor.Role,
                                            Year = movie.ReleaseDate.Year,
                                            Note = movie.SpectatorNote,
                                        });

                                        toSave = true;
                                        Logger.Info($"Add series {movie.Name} as actor");
                                    }
                                    else
                                    {
                                        // When the film is already present, only a missing Film.Id
                                        // is filled in. Value, Year and Note of the existing entry
                                        // are left unchanged.
                                        var child = filmography.Children?.FirstOrDefault((a) => a.Film?.Link == movie.Link);
                                        if (child != null)
                                        {
                                            if (Utility.IsNullOrEmpty(child.Film.Id))
                                            {
                                                child.Film.Id = movie.Id;
                                                toSave = true;
                                            }
                                        }
                                    }

                                    // Saving happens per movie and per role, so a person who both
                                    // acts in and directs one movie is written twice.
                                    if (toSave)
                                    {
                                        MongoContext.Instance.PersonFactory.Update(fullPerson.obj);
                                        Logger.Info($"update for {fullPerson.obj.FullName}");
                                    }
                                }


                                // Directors follow the same steps under the DIRECTORCINEMA group,
                                // with a fixed Value label instead of a role.
                                var director = movie.Directors.FirstOrDefault((a) => a.Id == fullPerson.obj.Id);
                                if (director != null)
                                {
                                    bool toSave = false;

                                    if (fullPerson.obj.Filmography == null)
                                    {
                                        fullPerson.obj.Filmography = new List<FilmographyItem>();
                                    }

                                    var filmography = fullPerson.obj.Filmography?.FirstOrDefault((a) => a.Type == FilmographyType.DIRECTORCINEMA);
                                    if (filmography == null)
                                    {
                                        filmography = new FilmographyItem();
                                        filmography.Type = FilmographyType.DIRECTORCINEMA;
                                        fullPerson.obj.Filmography.Add(filmography);
                                    }

                                    if (filmography.Children == null)
                                    {
                                        filmography.Children = new List<FilmographyItemChild>();
                                    }

                                    if (filmography.Children?.All((a) => a.Film?.Link != movie.Link) == true)
                                    {
                                        filmography.Children?.Add(new FilmographyItemChild()
                                        {
                                            Film = new FilmBase()
                                            {
                                                Id = movie.Id,
                                                Link = movie.Link,
                                                Name = movie.Name
                                            },
                                            LabelType = FilmographyChildLabelType.DIRECTOR,
                                            Value = "Réalisateur",
                                            Year = movie.ReleaseDate.Year,
                                            Note = movie.SpectatorNote
                                        });
                                        Logger.Info($"Add series {movie.Name} as director");
                                        toSave = true;
                                    }
                                    else
                                    {
                                        var child = filmography.Children?.FirstOrDefault((a) => a.Film?.Link == movie.Link);
                                        if (child != null)
                                        {
                                            if (Utility.IsNullOrEmpty(child.Film.Id))
                                            {
                                                child.Film.Id = movie.Id;
                                                toSave = true;
                                            }
                                        }
                                    }

                                    if (toSave)
                                    {
                                        MongoContext.Instance.PersonFactory.Update(fullPerson.obj);
                                        Logger.Info($"update for {fullPerson.obj.FullName}");
                                    }
                                }


                                // Producers follow the same steps under the PRODUCERCINEMA group,
                                // with a fixed Value label.
                                var producer = movie.Producers.FirstOrDefault((a) => a.Id == fullPerson.obj.Id);
                                if (producer != null)
                                {
                                    bool toSave = false;

                                    if (fullPerson.obj.Filmography == null)
                                    {
                                        fullPerson.obj.Filmography = new List<FilmographyItem>();
                                    }

                                    var filmography = fullPerson.obj.Filmography?.FirstOrDefault((a) => a.Type == FilmographyType.PRODUCERCINEMA);
                                    if (filmography == null)
                                    {
                                        filmography = new FilmographyItem();
                                        filmography.Type = FilmographyType.PRODUCERCINEMA;
                                        fullPerson.obj.Filmography.Add(filmography);
                                    }

                                    if (filmography.Children == null)
                                    {
                                        filmography.Children = new List<FilmographyItemChild>();
                                    }

                                    if (filmography.Children?.All((a) => a.Film?.Link != movie.Link) == true)
                                    {
                                        filmography.Children?.Add(new FilmographyItemChild()
                                        {
                                            Film = new FilmBase()
                                            {
                                                Id = movie.Id,
                                                Link = movie.Link,
                                                Name = movie.Name
                                            },
                                            LabelType = FilmographyChildLabelType.DIRECTOR,
                                            Value = "Producteur",
                                            Year = movie.ReleaseDate.Year,
                                            Note = movie.SpectatorNote
                                        });
                                        Logger.Info($"Add series {movie.Name} as producer");
                                        toSave = true;
                                    }
                                    else
                                    {
                                        var child = filmography.Children?.FirstOrDefault((a) => a.Film?.Link == movie.Link);
                                        if (child != null)
                                        {
                                            if (Utility.IsNullOrEmpty(child.Film.Id))
                                            {
                                                child.Film.Id = movie.Id;
                                                toSave = true;
                                            }
                                        }
                                    }

                                    if (toSave)
                                    {
                                        MongoContext.Instance.PersonFactory.Update(fullPerson.obj);
                                        Logger.Info($"update for {fullPerson.obj.FullName}");
                                    }
                                }

                            });

                            // Series are fetched by the person's Id. Seasons and episodes use
                            // null-conditional ForEach, so a series without seasons goes straight
                            // to the creator check.
                            providerSeries.GetSeriesWithPersons(new List<string>() { fullPerson.obj.Id }).ForEach((series) =>
                            {
                                series.Seasons?.ForEach((season) =>
                                {
                                    // Season actors are filed in the same ACTORCINEMA group as
                                    // movie actors. Duplicates are detected by season Id rather
                                    // than by link, and an existing entry is never updated.
                                    var actor = season.Actors.FirstOrDefault((a) => a.Id == fullPerson.obj.Id);
                                    if (actor != null)
                                    {
                                        bool toSave = false;

                                        if (fullPerson.obj.Filmography == null)
                                        {
                                            fullPerson.obj.Filmography = new List<FilmographyItem>();
                                        }

                                        var filmography = fullPerson.obj.Filmography?.FirstOrDefault((a) => a.Type == FilmographyType.ACTORCINEMA);
                                        if (filmography == null)
                                        {
                                            filmography = new FilmographyItem();
                                            filmography.Type = FilmographyType.ACTORCINEMA;
                                            fullPerson.obj.Filmography.Add(filmography);
                                        }

                                        if (filmography.Children == null)
                                        {
                                            filmography.Children = new List<FilmographyItemChild>();
                                        }

                                        if (filmography.Children.All((a) => a.Series?.SeasonId != season.Id) == true)
                                        {
                                            // A missing ProductionYear becomes 0 through
                                            // default(int), for both SeriesYear and Year.
                                            filmography.Children?.Add(new FilmographyItemChild()
                                            {
                                                Series = new FilmographyItemSeries()
                                                {
                                                    SeriesId = series.Id,
                                                    SeriesLink = series.Link,
                                                    SeriesName = series.Name,
                                                    SeriesYear = series.ProductionYear ?? default(int),
                                                    SeasonId = season.Id,
                                                    SeasonPosition = season.Position,
                                                    SeasonLink = season.Link
                                                },
                                                LabelType = FilmographyChildLabelType.ACTOR,
                                                Value = actor.Role,
                                                Year = series.ProductionYear ?? default(int)
                                            });
                                            Logger.Info($"Add series {series.Name} as actor");
                                            toSave = true;

                                        }

                                        if (toSave)
                                        {
                                            MongoContext.Instance.PersonFactory.Update(fullPerson.obj);
                                            Logger.Info($"update for {fullPerson.obj.FullName}");
                                        }
                                    }

                                    // Episode directors go to DIRECTORCINEMA and are deduplicated
                                    // by episode Id. Directing three episodes of one season
                                    // therefore adds three children.
                                    season.Episodes?.ForEach((episode) =>
                                    {
                                        var director = episode.Directors.FirstOrDefault((a) => a.Id == fullPerson.obj.Id);
                                        if (director != null)
                                        {
                                            bool toSave = false;

                                            if (fullPerson.obj.Filmography == null)
                                            {
                                                fullPerson.obj.Filmography = new List<FilmographyItem>();
                                            }

                                            var filmography = fullPerson.obj.Filmography?.FirstOrDefault((a) => a.Type == FilmographyType.DIRECTORCINEMA);
                                            if (filmography == null)
                                            {
                                                filmography = new FilmographyItem();
                                                filmography.Type = FilmographyType.DIRECTORCINEMA;
                                                fullPerson.obj.Filmography.Add(filmography);
                                            }

                                            if (filmography.Children == null)
                                            {
                                                filmography.Children = new List<FilmographyItemChild>();
                                            }

                                            // Movie children have no Series, so their null
                                            // EpisodeId never equals a real episode Id and they
                                            // never block an episode entry.
                                            if (filmography.Children?.All((a) => a.Series?.EpisodeId != episode.Id) == true)
                                            {
                                                filmography.Children?.Add(new FilmographyItemChild()
                                                {
                                                    Series = new FilmographyItemSeries()
                                                    {
                                                        SeriesId = series.Id,
                                                        SeriesLink = series.Link,
                                                        SeriesName = series.Name,
                                                        SeriesYear = series.ProductionYear ?? default(int),
                                                        SeasonId = season.Id,
                                                        SeasonPosition = season.Position,
                                                        SeasonLink = season.Link,
                                                        EpisodeId = episode.Id,
                                                        EpisodLink = episode.Link,
                                                        EpisodePosition = episode.Position,
                                                    },
                                                    LabelType = FilmographyChildLabelType.DIRECTOR,
                                                    Value = "Réalisateur",
                                                    Year = series.ProductionYear ?? default(int)
                                                });
                                                Logger.Info($"Add series {series.Name} as director");
                                                toSave = true;

                                            }

                                            if (toSave)
                                            {
                                                MongoContext.Instance.PersonFactory.Update(fullPerson.obj);
                                                Logger.Info($"update for {fullPerson.obj.FullName}");
                                            }
                                        }
                                    });
                                });


                                // Creators are checked once per series, after its seasons, and
                                // deduplicated by series Id under CREATORSERIE.
                                var creator = series.Creators.FirstOrDefault((a) => a.Id == fullPerson.obj.Id);
                                if (creator != null)
                                {
                                    bool toSave = false;

                                    if (fullPerson.obj.Filmography == null)
                                    {
                                        fullPerson.obj.Filmography = new List<FilmographyItem>();
                                    }

                                    var filmography = fullPerson.obj.Filmography?.FirstOrDefault((a) => a.Type == FilmographyType.CREATORSERIE);
                                    if (filmography == null)
                                    {
                                        filmography = new FilmographyItem();
                                        filmography.Type = FilmographyType.CREATORSERIE;
                                        fullPerson.obj.Filmography.Add(filmography);
                                    }

                                    if (filmography.Children == null)
                                    {
                                        filmography.Children = new List<FilmographyItemChild>();
                                    }

                                    if (filmography.Children.All((a) => a.Series?.SeriesId != series.Id) == true)
                                    {
                                        filmography.Children?.Add(new FilmographyItemChild()
                                        {
                                            Series = new FilmographyItemSeries()
                                            {
                                                SeriesId = series.Id,
                                                SeriesLink = series.Link,
                                                SeriesName = series.Name,
                                                SeriesYear = series.ProductionYear ?? default(int),
                                            },
                                            LabelType = FilmographyChildLabelType.DIRECTOR,
                                            Value = "Créateur",
                                            Year = series.ProductionYear ?? default(int)
                                        });
                                        Logger.Info($"Add series {series.Name} as creator");
                                        toSave = true;
                                    }

                                    if (toSave)
                                    {
                                        MongoContext.Instance.PersonFactory.Update(fullPerson.obj);
                                        Logger.Info($"update for {fullPerson.obj.FullName}");
                                    }
                                }
                            });
                        }
                        catch (Exception ex)
                        {
                            // A failure for one person is logged and the rest of the page
                            // continues.
                            Logger.Error(ex.ToString());
                        }
                    });

                    // Forcing a collection after each page lets the entities loaded for it be
                    // reclaimed before the next Skip/Take.
                    GC.Collect();
                    GC.WaitForPendingFinalizers();
                }
                catch (Exception ex)
                {
                    Logger.Error(ex.ToString());
                }
            }
        }

        private static void SetConclusionYear()
        {
        }


        /// <summary>
        /// Loads one series by a fixed URL and, in its season at position 15, keeps only episodes
        /// whose Position is not 0. It then saves the series.
        /// </summary>
        private static void RemoveAllBadEpisodes()
        {
            var series = MongoContext.Instance.SeriesFactory.GetSeriesByUrl(@"http://www.allocine.fr//series/ficheserie_gen_cserie=274.html");

            // series?. yields null when the series is not found, and the method returns before
            // writing. Seasons itself is not null-checked.
            var season = series?.Seasons.FirstOrDefault((a) => a.Position == 15);
            if (season == null)
            {
                return;
            }

            // Where builds a new list without the episodes at position 0. Positions 0, 0, 1, 2
            // leave 1, 2.
            season.Episodes = season.Episodes.Where((a) => a.Position != 0).ToList();

            // The whole series is written back, carrying the filtered season.
            MongoContext.Instance.SeriesFactory.UpdateSeries(series);
        }
    }
}
