/*
 * Builds one process-wide Unity container during type initialisation. It maps the search builder
 * to its MongoDB implementation and IMovieUpdater to MovieUpdater under the name DEFAULT, which
 * callers must pass to Resolve.
 */
using Common.Builders;
using Common.Builders.CollectionBuilders;
using Common.Updaters;
using Common.Updaters.Movies;
using Unity;

namespace Common.Containers
{
    public static class UnityContainerCommon
    {
        private static readonly IUnityContainer Container = new UnityContainer()
            .RegisterType<ISearchedEntityBuilder, SearchedEntityCollectionBuilder>()
            .RegisterType<IMovieUpdater, MovieUpdater>(EntityUpdaterType.DEFAULT.ToString());

        public static IUnityContainer GetContainer()
        {
            return Container;
        }
    }
}

namespace Common.Containers.Extensions
{
}
