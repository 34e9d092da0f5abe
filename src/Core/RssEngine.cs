/*
 * Downloads a feed and turns its RSS 2.0 items (channel/item) or Atom entries (feed/entry) into
 * NewsArticles. An article's Id is built from the feed's id and the item's guid or id, else its
 * link, so refetching gives the same Ids and SaveArticlesAsync stores each item once. A feed that
 * can't be downloaded or read gives an empty list and is remembered by id in FailedFeedIds, which
 * Feed.HasError reads, until it next loads fine.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace NewsDesk.Core
{
    public class RssEngine
    {
        private static readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(30) };
        private static readonly XNamespace Atom = "http://www.w3.org/2005/Atom";
        private static readonly XNamespace ContentNs = "http://purl.org/rss/1.0/modules/content/";

        /// <summary>
        /// Ids of the feeds whose last fetch failed; concurrent because up to five fetches run at once.
        /// </summary>
        internal static readonly ConcurrentDictionary<string, bool> FailedFeedIds = new();

        public async Task<List<NewsArticle>> GetArticlesFromFeedAsync(Feed feed)
        {
            try
            {
                var root = XDocument.Parse(await _http.GetStringAsync(feed.Url)).Root;
                string fetchTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                List<NewsArticle> articles;

                if (root?.Name == "rss")
                {
                    articles = root.Elements("channel").Elements("item").Select(i => NewArticle(feed, fetchTime,
                        key: (string?)i.Element("guid"),
                        title: (string?)i.Element("title"),
                        link: (string?)i.Element("link"),
                        content: Html(i.Element(ContentNs + "encoded") ?? i.Element("description")),
                        date: (string?)i.Element("pubDate"))).ToList();
                }
                else if (root?.Name == Atom + "feed")
                {
                    articles = root.Elements(Atom + "entry").Select(e =>
                    {
                        var links = e.Elements(Atom + "link").ToList();
                        var link = links.FirstOrDefault(l => ((string?)l.Attribute("rel") ?? "alternate") == "alternate") ?? links.FirstOrDefault();
                        return NewArticle(feed, fetchTime,
                            key: (string?)e.Element(Atom + "id"),
                            title: (string?)e.Element(Atom + "title"),
                            link: (string?)link?.Attribute("href"),
                            content: Html(e.Element(Atom + "content") ?? e.Element(Atom + "summary")),
                            date: (string?)e.Element(Atom + "published") ?? (string?)e.Element(Atom + "updated"));
                    }).ToList();
                }
                else
                {
                    throw new FormatException("Neither an RSS 2.0 nor an Atom document.");
                }

                FailedFeedIds.TryRemove(feed.Id, out _);
                return articles;
            }
            catch
            {
                FailedFeedIds[feed.Id] = true;
                return new List<NewsArticle>();
            }
        }

        /// <summary>
        /// key is the item's guid (RSS) or id (Atom); without one the link stands in for it.
        /// </summary>
        private static NewsArticle NewArticle(Feed feed, string fetchTime, string? key, string? title, string? link, string content, string? date)
        {
            link = link?.Trim() ?? "";
            return new NewsArticle
            {
                Id = $"{feed.Id}_{(key ?? link).Trim()}",
                FeedId = feed.Id,
                FeedName = feed.Name,
                Title = title?.Trim() ?? "",
                Link = link,
                Content = content,
                PublishDate = DateTimeOffset.TryParse(date, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var d)
                    ? d.LocalDateTime.ToString("yyyy-MM-dd HH:mm:ss") : fetchTime
            };
        }

        /// <summary>
        /// The element's HTML: its text, which holds escaped or CDATA HTML, or its child markup for
        /// Atom's type="xhtml".
        /// </summary>
        private static string Html(XElement? e) => e == null ? "" : e.HasElements ? string.Concat(e.Nodes()) : e.Value;
    }
}
