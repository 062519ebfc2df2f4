/*
 * The stored person record in the Person collection, found by Link and carrying a filmography;
 * GetName returns FullName.
 */
using Common.SharedObject.Filmographies;
using Common.SharedObject.PersonBases;

namespace Common.SharedObject.Persons
{
    public class Person : PersonBase, INamedEntity
    {
        public List<FilmographyItem> Filmography { get; set; }

        public bool? ToPropagePhoto { get; set; }

        public string GetName()
        {
            return FullName;
        }
    }
}
