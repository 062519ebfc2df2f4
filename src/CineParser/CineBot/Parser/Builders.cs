/*
 * Turns parsed HTML pages into Cinema, Series and Season objects by reading fixed XPath locations.
 * PageBuilder holds the PageExtractor that every builder shares and offers the helpers: text
 * lookup, person and actor lists, and link lists. Each subclass reads one kind of page and fills
 * one object from it. A series page only records its season links as bare Season objects, and a
 * season page is read into a full Season with its episodes.
 */
using System.Globalization;
using CineBot.Extractors;
using Common.SharedObject.Cinemas;
using Common.SharedObject.ESeries;
using Common.SharedObject.PersonBases;
using HtmlAgilityPack;

namespace CineBot.Parser.Builders
{
    public class PageBuilder
    {
        private readonly PageExtractor extractor;

        public PageBuilder(PageExtractor extractor)
        {
            this.extractor = extractor;
        }

        /// <summary>
        /// Returns null when the XPath matches nothing, so callers can choose a default. Otherwise
        /// it decodes HTML entities and trims, so "&amp;amp;" becomes "&amp;".
        /// </summary>
        protected static string Text(HtmlNode node, string xpath)
        {
            var found = node.SelectSingleNode(xpath);
            return found == null ? null : HtmlEntity.DeEntitize(found.InnerText).Trim();
        }

        /// <summary>
        /// Each matched node becomes one person; "." selects the node itself, so the name is the
        /// node's own text and the link comes from the extractor.
        /// </summary>
        protected List<PersonBase> Persons(HtmlNode node, string xpath)
        {
            return PageExtractor.Select(node, xpath).Select((a) => new PersonBase { FullName = Text(a, "."), Link = extractor.GetLink(a) }).ToList();
        }

        protected List<Actor> Actors(HtmlNode page)
        {
            // The [a] predicate skips actor blocks with no anchor. Role is null when the role span
            // is absent.
            return PageExtractor.Select(page, "//div[@class='actor'][a]").Select((a) => new Actor
            {
                FullName = Text(a, "a"),
                Link = extractor.GetLink(a.SelectSingleNode("a")),
                Role = Text(a, "span[@class='role']")
            }).ToList();
        }

        protected List<string> Links(HtmlNode page, string xpath)
        {
            return extractor.GetLinks(page, xpath);
        }
    }

    public class MovieBuilder : PageBuilder
    {
        public MovieBuilder(PageExtractor extractor) : base(extractor)
        {
        }

        public Cinema Build(HtmlNode page, string link)
        {
            // Both values are read first so that a missing element falls back to a default instead
            // of failing to parse.
            var note = Text(page, "//span[@class='stareval-note']");
            var date = Text(page, "//span[@class='date']");
            // A missing date leaves ReleaseDate at DateTime's default, and "12/03/2025" parses day
            // first as 12 March 2025. A note of "3,8" becomes 3.8 once the comma is replaced, and
            // a missing note stays null.
            return new Cinema
            {
                Link = link,
                Name = Text(page, "//div[@class='titlebar-title']"),
                ReleaseDate = date == null ? default : DateTime.ParseExact(date, "dd/MM/yyyy", CultureInfo.InvariantCulture),
                SpectatorNote = note == null ? null : double.Parse(note.Replace(',', '.'), CultureInfo.InvariantCulture),
                Actors = Actors(page),
                Directors = Persons(page, "//div[@class='director']/a"),
                Producers = Persons(page, "//div[@class='producer']/a")
            };
        }
    }

    public class SeriesBuilder : PageBuilder
    {
        public SeriesBuilder(PageExtractor extractor) : base(extractor)
        {
        }

        public Series Build(HtmlNode page, string link)
        {
            // TryParse fails on a missing or non-numeric year, which leaves ProductionYear null.
            // Seasons carry only their links.
            return new Series
            {
                Link = link,
                Name = Text(page, "//div[@class='titlebar-title']"),
                ProductionYear = int.TryParse(Text(page, "//span[@class='year']"), out var year) ? year : null,
                Creators = Persons(page, "//div[@class='creator']/a"),
                Seasons = Links(page, "//a[@class='season-link']").Select((a) => new Season { Link = a }).ToList()
            };
        }
    }

    public class SeasonBuilder : PageBuilder
    {
        public SeasonBuilder(PageExtractor extractor) : base(extractor)
        {
        }

        public Season Build(HtmlNode page, string link)
        {
            // A missing or non-numeric season number makes int.Parse throw, whereas an episode
            // position falls back to 0. An episode with no link gets a null Link.
            return new Season
            {
                Link = link,
                Position = int.Parse(Text(page, "//div[@class='season-number']")),
                Actors = Actors(page),
                Episodes = PageExtractor.Select(page, "//div[@class='episode']").Select((a) => new Episode
                {
                    Position = int.TryParse(Text(a, "span[@class='position']"), out var position) ? position : 0,
                    Link = Links(a, "a[@class='episode-link']").FirstOrDefault(),
                    Directors = Persons(a, "div[@class='director']/a")
                }).ToList()
            };
        }
    }
}
