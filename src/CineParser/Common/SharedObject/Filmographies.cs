/*
 * Models a person's filmography as items grouped by credit type. Each child points either to a
 * film or to a series, with its ids, links and positions down to season and episode, and carries a
 * label type, a year and an optional note.
 */
namespace Common.SharedObject.Filmographies
{
    public enum FilmographyType
    {
        ACTORCINEMA,
        DIRECTORCINEMA,
        PRODUCERCINEMA,
        CREATORSERIE
    }

    public enum FilmographyChildLabelType
    {
        ACTOR,
        DIRECTOR
    }

    public class FilmographyItem
    {
        public FilmographyType Type { get; set; }

        public List<FilmographyItemChild> Children { get; set; }
    }

    public class FilmographyItemChild
    {
        public FilmBase Film { get; set; }

        public FilmographyItemSeries Series { get; set; }

        public FilmographyChildLabelType LabelType { get; set; }

        public string Value { get; set; }

        /// <summary>
        /// Not nullable, so a child without a known year stores 0.
        /// </summary>
        public int Year { get; set; }

        /// <summary>
        /// Nullable, so a missing note is stored as null rather than as 0.
        /// </summary>
        public double? Note { get; set; }
    }

    public class FilmographyItemSeries
    {
        public string SeriesId { get; set; }

        public string SeriesLink { get; set; }

        public string SeriesName { get; set; }

        public int SeriesYear { get; set; }

        public string SeasonId { get; set; }

        public int SeasonPosition { get; set; }

        public string SeasonLink { get; set; }

        public string EpisodeId { get; set; }

        public string EpisodLink { get; set; }

        public int EpisodePosition { get; set; }
    }
}
