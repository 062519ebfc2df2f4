/*
 * The movie record stored in the Cinema collection, holding release date, spectator note, cast and
 * crew lists, critics and liked roles; GetName returns the inherited Name.
 */
using Common.SharedObject.PersonBases;

namespace Common.SharedObject.Cinemas
{
    public class Cinema : FilmBase, INamedEntity
    {
        public DateTime ReleaseDate { get; set; }

        public double? SpectatorNote { get; set; }

        public List<Actor> Actors { get; set; }

        public List<PersonBase> Directors { get; set; }

        public List<PersonBase> Producers { get; set; }

        public EvaluatePack LocalCritics { get; set; }

        public List<LikedRole> LikedRoles { get; set; }

        public string GetName()
        {
            return Name;
        }
    }
}
