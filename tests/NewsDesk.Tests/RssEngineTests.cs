/*
 * Tests RssEngine on an RSS 2.0 document and an Atom document served over local HTTP, and on feeds
 * that can't be fetched or read. The RSS test runs the refresh loop twice into a real database,
 * showing that refetched items keep their Ids and are stored once. The Atom test checks which
 * link, content and date are chosen. The last test checks that failures are marked on the feeds
 * until a fetch succeeds.
 */
using NewsDesk.Core;

namespace NewsDesk.Tests;

public class RssEngineTests
{
    /// <summary>
    /// Item one has a guid, content:encoded and a pubDate. Item two has none of these, so its Id
    /// comes from its link, its content from the escaped description, and its date from the fetch
    /// time.
    /// </summary>
    private const string Rss = """
        <?xml version="1.0" encoding="utf-8"?>
        <rss version="2.0" xmlns:content="http://purl.org/rss/1.0/modules/content/">
          <channel><title>Example</title>
            <item><title>First</title><link>https://example.com/1</link><guid>item-1</guid>
              <description>short</description><content:encoded><![CDATA[<p>full <b>one</b></p>]]></content:encoded>
              <pubDate>Tue, 10 Jun 2003 04:00:00 GMT</pubDate></item>
            <item><title>Second</title><link>https://example.com/2</link><description>&lt;p&gt;two&lt;/p&gt;</description></item>
          </channel>
        </rss>
        """;

    /// <summary>
    /// The first entry's edit link must lose to the alternate one, and its updated date stands in
    /// for the missing published. The second entry's link has no rel, which counts as alternate,
    /// and it has only a summary.
    /// </summary>
    private const string Atom = """
        <?xml version="1.0" encoding="utf-8"?>
        <feed xmlns="http://www.w3.org/2005/Atom"><title>Example</title>
          <entry><title>Entry</title><id>urn:entry:1</id>
            <link rel="edit" href="https://example.com/edit/1"/><link rel="alternate" href="https://example.com/e1"/>
            <updated>2003-12-13T18:30:02Z</updated><summary>s</summary><content type="html">&lt;p&gt;body&lt;/p&gt;</content></entry>
          <entry><title>Other</title><id>urn:entry:2</id><link href="https://example.com/e2"/><summary>only summary</summary></entry>
        </feed>
        """;

    /// <summary>
    /// Converts the expected UTC moment into local time, in the format NewArticle writes, so the
    /// date assertions hold in any time zone.
    /// </summary>
    private static string Local(string utc) => DateTimeOffset.Parse(utc).LocalDateTime.ToString("yyyy-MM-dd HH:mm:ss");

    [Fact]
    public async Task RssFeed_IsReadIntoArticles_AndStoredOnceWhenRefreshedTwice()
    {
        using var server = new TestHttpServer(new() { ["/rss"] = Rss });
        using var home = new TempFolder().Use();
        var db = new DatabaseService();
        await db.InitializeDatabaseAsync();
        await db.AddFeedAsync(new Feed { CategoryId = "c", Name = "Example", Url = server.BaseUrl + "/rss" });
        var engine = new RssEngine();

        // As MainWindow.RefreshAllFeedsAsync does it, twice.
        List<NewsArticle> articles = new();
        for (int run = 0; run < 2; run++)
        {
            foreach (var f in await db.GetAllFeedsAsync())
            {
                articles = await engine.GetArticlesFromFeedAsync(f);
                await db.SaveArticlesAsync(articles);
            }
        }
        var feed = Assert.Single(await db.GetAllFeedsAsync());
        // Two unread articles after two runs means the second run gave the same two Ids.
        Assert.Equal(2, await db.GetUnreadCountForFeedAsync(feed.Id));
        Assert.False(feed.HasError);

        var first = articles[0];
        Assert.Equal((feed.Id, "Example", "First", "https://example.com/1", "<p>full <b>one</b></p>", Local("2003-06-10T04:00:00Z")),
            (first.FeedId, first.FeedName, first.Title, first.Link, first.Content, first.PublishDate));
        var second = articles[1];
        Assert.Equal("<p>two</p>", second.Content);
        // Without a pubDate the fetch time is stored, so it lies within a minute of now.
        Assert.True(DateTime.Now - DateTime.Parse(second.PublishDate) < TimeSpan.FromMinutes(1));
        Assert.NotEqual(first.Id, second.Id);
    }

    [Fact]
    public async Task AtomFeed_IsReadIntoArticles()
    {
        using var server = new TestHttpServer(new() { ["/atom"] = Atom });
        // The feed is never stored, because the engine needs only its Id, Name and Url.
        var feed = new Feed { Name = "Atom", Url = server.BaseUrl + "/atom" };
        var articles = await new RssEngine().GetArticlesFromFeedAsync(feed);

        Assert.Equal(2, articles.Count);
        var e = articles[0];
        Assert.Equal((feed.Id, "Entry", "https://example.com/e1", "<p>body</p>", Local("2003-12-13T18:30:02Z")), (e.FeedId, e.Title, e.Link, e.Content, e.PublishDate));
        Assert.Equal(("https://example.com/e2", "only summary"), (articles[1].Link, articles[1].Content));
        // A second engine gives the same Ids, since they come from the feed's Id and each entry's
        // id.
        Assert.Equal(articles.Select(a => a.Id), (await new RssEngine().GetArticlesFromFeedAsync(feed)).Select(a => a.Id));
        Assert.NotEqual(articles[0].Id, articles[1].Id);
    }

    [Fact]
    public async Task UnreachableOrUnreadableFeed_GivesNoArticles_AndShowsTheErrorUntilItLoads()
    {
        using var server = new TestHttpServer(new() { ["/page"] = "<html><body>not a feed</body></html>", ["/rss"] = Rss });
        using var home = new TempFolder().Use();
        var db = new DatabaseService();
        await db.InitializeDatabaseAsync();
        var engine = new RssEngine();
        // Each Feed gets a new Guid, so marks left in the static FailedFeedIds by other tests
        // don't reach these feeds.
        var broken = new Feed { CategoryId = "c", Name = "Broken", Url = "http://127.0.0.1:1/rss" };
        var page = new Feed { CategoryId = "c", Name = "Page", Url = server.BaseUrl + "/page" };
        await db.AddFeedAsync(broken);
        await db.AddFeedAsync(page);

        Assert.Empty(await engine.GetArticlesFromFeedAsync(broken));
        // The page downloads, but its root is html, neither rss nor an Atom feed, so it fails like
        // the unreachable one.
        Assert.Empty(await engine.GetArticlesFromFeedAsync(page));
        // HasError is read on Feed objects loaded afresh from the database, which works because
        // the marks are kept by id.
        Assert.All(await db.GetAllFeedsAsync(), f => Assert.True(f.HasError));

        page.Url = server.BaseUrl + "/rss";
        await db.UpdateFeedAsync(page);
        Assert.Equal(2, (await engine.GetArticlesFromFeedAsync(page)).Count);
        // Once the page loads, its mark is cleared, while Broken keeps its own.
        Assert.Equal(new[] { ("Broken", true), ("Page", false) }, (await db.GetAllFeedsAsync()).Select(f => (f.Name, f.HasError)));
    }
}
