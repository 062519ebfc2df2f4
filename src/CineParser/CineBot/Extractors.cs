/*
 * Downloads pages through one shared HttpClient, parses them with HtmlAgilityPack, and takes
 * listing links and the next-page link from them. Each href is made absolute by putting the
 * constructor's base url in front of it.
 */
using HtmlAgilityPack;

namespace CineBot.Extractors
{
    public class PageExtractor
    {
        private static readonly HttpClient Client = new HttpClient();

        private readonly string url;

        public PageExtractor(string url)
        {
            this.url = url;
        }

        /// <summary>
        /// Blocks on the download with .Result, so an HTTP failure is raised here wrapped in an
        /// AggregateException.
        /// </summary>
        public HtmlNode Load(string link)
        {
            var document = new HtmlDocument();
            document.LoadHtml(Client.GetStringAsync(link).Result);
            return document.DocumentNode;
        }

        public List<string> GetLinks(HtmlNode page, string xpath = "//a[@class='meta-title-link']")
        {
            return Select(page, xpath).Select((a) => GetLink(a)).ToList();
        }

        public string GetNextPage(HtmlNode page)
        {
            var next = page.SelectSingleNode("//a[@class='next']");
            return next == null ? null : GetLink(next);
        }

        public string GetLink(HtmlNode anchor)
        {
            return $"{url}/{anchor.GetAttributeValue("href", "")}";
        }

        public static IEnumerable<HtmlNode> Select(HtmlNode node, string xpath)
        {
            // SelectNodes gives null when nothing matches, so the empty fallback lets a page with
            // no links yield an empty list.
            return node.SelectNodes(xpath) ?? Enumerable.Empty<HtmlNode>();
        }
    }
}
