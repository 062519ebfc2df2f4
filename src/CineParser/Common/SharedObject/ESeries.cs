/*
 * The series document, stored whole in the Series collection, with seasons and episodes nested
 * inside it. Each nested level carries its own Id and Link; AllocineProcessor matches these by
 * link against the stored series so ids stay the same from one crawl to the next.
 */
using Common.SharedObject.PersonBases;

namespace Common.SharedObject.ESeries
{
    public class Series : INamedEntity
    {
        public string Id { get; set; }

        public string Name { get; set; }

        public string Link { get; set; }

        public int? ProductionYear { get; set; }

        public List<PersonBase> Creators { get; set; }

        public List<Season> Seasons { get; set; }

        public string GetName()
        {
            return Name;
        }
    }

    public class Season
    {
        public string Id { get; set; }

        public int Position { get; set; }

        public string Link { get; set; }

        public List<Actor> Actors { get; set; }

        public List<Episode> Episodes { get; set; }
    }

    public class Episode
    {
        public string Id { get; set; }

        public int Position { get; set; }

        public string Link { get; set; }

        public List<PersonBase> Directors { get; set; }
    }
}
