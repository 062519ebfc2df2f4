/*
 * A news item stored in its own collection, linking films and people.
 */
using Common.SharedObject.PersonBases;

namespace Common.SharedObject.ENews
{
    public class News : IEntity
    {
        public string Id { get; set; }

        public List<FilmBase> Movies { get; set; }

        public List<PersonBase> Persons { get; set; }
    }
}
