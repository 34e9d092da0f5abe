/*
 * Tests AdBlockService through its shared Instance against two lists served over local HTTP, one
 * in hosts-file form and one in filter-rule form. The first test checks which lines give blocked
 * domains, that a listed domain also covers its subdomains, and that a list which can't be fetched
 * is skipped. The second test checks that a whitelisted page host, or a parent of it, turns
 * blocking off. Both tests change the same singleton, so each one empties the whitelist where the
 * other test could be affected.
 */
using NewsDesk.Core;

namespace NewsDesk.Tests;

public class AdBlockServiceTests
{
    /// <summary>
    /// localhost is rejected because the domain pattern needs a dot. On the Tracker line the domain
    /// is the second field, so the words after it don't matter.
    /// </summary>
    private const string Hosts = """
        # hosts-file list
        127.0.0.1 localhost
        0.0.0.0 ads.example.com
        127.0.0.1 Tracker.Example.NET # inline comment
        """;

    /// <summary>
    /// Only the banners, pixel and bare lines give domains here. The rule with a path fails the
    /// domain pattern, the @@ rule is skipped, and the element-hiding rule fails because it
    /// contains '#'.
    /// </summary>
    private const string Filters = """
        [Adblock Plus 2.0]
        ! comment
        ||banners.example.org^
        ||pixel.example.io^$third-party
        ||example.edu/ads/*
        @@||good.example.com^
        bare.example.info
        example.biz##.ad-box
        """;

    private static readonly AdBlockService Blocker = AdBlockService.Instance;

    [Fact]
    public async Task Lists_BlockTheirDomainsAndSubdomains_SkipOtherRules_AndSurviveAnUnreachableList()
    {
        using var server = new TestHttpServer(new() { ["/hosts.txt"] = Hosts, ["/filters.txt"] = Filters });
        Blocker.LoadWhitelist(new());
        await Blocker.LoadListsAsync(new() { "http://127.0.0.1:1/missing.txt", server.BaseUrl + "/hosts.txt", server.BaseUrl + "/filters.txt" });
        const string page = "https://news.example/article";

        foreach (var url in new[] { "https://ads.example.com/a.js", "http://x.ADS.example.com/b", "https://tracker.example.net/t",
                                    "https://banners.example.org/i.png", "https://cdn.pixel.example.io/p", "https://bare.example.info/" })
            Assert.True(Blocker.IsAdDomain(url, page), url);

        // example.com passes although ads.example.com is listed, because matching only walks from
        // a host up to its parents. "not a url" fails Uri.TryCreate.
        foreach (var url in new[] { "https://example.com/", "https://news.example/img.png", "https://example.edu/ads/x", "https://good.example.com/",
                                    "https://example.biz/", "http://localhost/", "not a url" })
            Assert.False(Blocker.IsAdDomain(url, page), url);
    }

    [Fact]
    public async Task WhitelistedPages_LetTheirRequestsThrough()
    {
        using var server = new TestHttpServer(new() { ["/hosts.txt"] = Hosts });
        await Blocker.LoadListsAsync(new() { server.BaseUrl + "/hosts.txt" });
        Blocker.LoadWhitelist(new() { "www.news.example", "Blog.Example" });

        Assert.False(Blocker.IsAdDomain("https://ads.example.com/a.js", "https://www.news.example/story"));
        Assert.False(Blocker.IsAdDomain("https://ads.example.com/a.js", "https://en.blog.example/post"));
        Assert.True(Blocker.IsAdDomain("https://ads.example.com/a.js", "https://news.example/story"));
        Assert.False(Blocker.IsAdDomain("https://ads.example.com/a.js", ""));
        Blocker.LoadWhitelist(new());
    }
}
