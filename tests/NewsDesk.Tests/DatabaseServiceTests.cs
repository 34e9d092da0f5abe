/*
 * Tests DatabaseService against a real database created in a temporary folder for each test. The
 * tests cover startup as the main window runs it, creating, renaming and deleting categories and
 * feeds, storing articles, read marks and retention, and wiping all data. They also cover folder
 * sync, where one database writes a JSON file per change and others apply those files at start and
 * while running. Sync tests stop sync and wait before their folders are disposed.
 */
using System.Text.Json;
using NewsDesk.Core;

namespace NewsDesk.Tests;

public class DatabaseServiceTests
{
    /// <summary>
    /// Builds a publish date in the same local yyyy-MM-dd HH:mm:ss form that RssEngine writes, so
    /// the retention window and the newest-first order compare it as they would a fetched date.
    /// </summary>
    private static string Hours(int hoursAgo) => DateTime.Now.AddHours(-hoursAgo).ToString("yyyy-MM-dd HH:mm:ss");

    private static NewsArticle Article(string id, string feedId, string publishDate) =>
        new() { Id = id, FeedId = feedId, Title = "T " + id, FeedName = "F", PublishDate = publishDate, Link = "https://example.com/" + id, Content = "<p>x</p>" };

    /// <summary>
    /// Use is called before the DatabaseService exists, so the database it creates sits under this
    /// test's folder; the startup test checks for the file there.
    /// </summary>
    private static async Task<DatabaseService> OpenAsync(TempFolder folder)
    {
        folder.Use();
        var db = new DatabaseService();
        await db.InitializeDatabaseAsync();
        return db;
    }

    /// <summary>
    /// Stops sync and waits out the watcher callbacks still in flight (they wait half a second
    /// before reading), so none of them runs after the test has deleted its database.
    /// </summary>
    private static async Task StopSyncAsync(params DatabaseService[] devices)
    {
        foreach (var db in devices) db.StopSync();
        await Task.Delay(1500);
    }

    [Fact]
    public async Task Startup_LoadsSettings_CreatesDatabase_AndStartsSyncWhenEnabled()
    {
        using var home = new TempFolder().Use();
        using var syncFolder = new TempFolder();
        // The first manager creates the DeviceId and saves it with sync turned on. The second
        // manager loads the same file, so it has to read that same id back.
        var first = new SettingsManager();
        await first.LoadSettingsAsync();
        first.CurrentSettings.EnableCloudSync = true;
        first.CurrentSettings.CloudSyncFolder = syncFolder.Path;
        await first.SaveSettingsAsync();

        // As MainWindow.StartupAsync does it.
        var settings = new SettingsManager();
        await settings.LoadSettingsAsync();
        var db = new DatabaseService();
        await db.InitializeDatabaseAsync();
        if (settings.CurrentSettings.EnableCloudSync && !string.IsNullOrWhiteSpace(settings.CurrentSettings.CloudSyncFolder))
            await db.InitializeSyncAsync(settings.CurrentSettings.CloudSyncFolder, settings.CurrentSettings.DeviceId);

        Assert.True(File.Exists(Path.Combine(home.Path, "ZenraRio", "NewsDesk", "NewsDesk.db")));
        await db.AddCategoryAsync(new Category { Name = "News" });
        // One added category must give exactly one JSON file in the sync folder. That file has to
        // carry the device id made by the first manager.
        var file = Assert.Single(Directory.GetFiles(syncFolder.Path, "*.json"));
        Assert.Contains(first.CurrentSettings.DeviceId, await File.ReadAllTextAsync(file));
        await StopSyncAsync(db);
    }

    [Fact]
    public async Task Categories_CreateRenameAndDeleteWithItsFeedsAndArticles()
    {
        using var home = new TempFolder();
        var db = await OpenAsync(home);
        var news = new Category { Name = "News" };
        var tech = new Category { Name = "Tech" };
        await db.AddCategoryAsync(news);
        await db.AddCategoryAsync(tech);
        // A second category named News still leaves two names, so a duplicate name is not stored,
        // and the call does not throw.
        await db.AddCategoryAsync(new Category { Name = "News" });
        Assert.Equal(new[] { "News", "Tech" }, (await db.GetCategoriesAsync()).Select(c => c.Name));

        news.Name = "World";
        await db.UpdateCategoryAsync(news);
        // Names come back sorted: after the rename, World follows Tech.
        Assert.Equal(new[] { "Tech", "World" }, (await db.GetCategoriesAsync()).Select(c => c.Name));
        Assert.Equal(news.Id, (await db.GetCategoryByNameAsync("World"))!.Id);
        Assert.Null(await db.GetCategoryByNameAsync("News"));

        var feed = new Feed { CategoryId = news.Id, Name = "F", Url = "https://example.com/rss" };
        var other = new Feed { CategoryId = tech.Id, Name = "G", Url = "https://example.com/g" };
        await db.AddFeedAsync(feed);
        await db.AddFeedAsync(other);
        await db.SaveArticlesAsync(new() { Article("a1", feed.Id, Hours(1)), Article("b1", other.Id, Hours(1)) });

        // Deleting News removes feed F and its article a1. Tech, feed G and the unread b1 remain,
        // which gives a total of one.
        await db.DeleteCategoryAsync(news.Id);
        Assert.Equal("Tech", Assert.Single(await db.GetCategoriesAsync()).Name);
        Assert.Equal(other.Id, Assert.Single(await db.GetAllFeedsAsync()).Id);
        Assert.Empty(await db.GetArticlesForFeedAsync(feed.Id, 24));
        Assert.Equal(1, await db.GetTotalUnreadCountAsync());
    }

    [Fact]
    public async Task OpmlImport_PutsFeedsIntoTheCategoryOfTheSameName()
    {
        using var home = new TempFolder();
        var db = await OpenAsync(home);
        // The loop of MainWindow.OnImportOpmlClicked, for two outlines under one parent.
        foreach (var url in new[] { "https://a.example/rss", "https://b.example/rss" })
        {
            // Looking the category up by name before each add makes the second outline reuse the
            // category the first one created. The result is one category holding two feeds.
            var cat = await db.GetCategoryByNameAsync("Importiert");
            if (cat == null) { cat = new Category { Name = "Importiert" }; await db.AddCategoryAsync(cat); }
            await db.AddFeedAsync(new Feed { CategoryId = cat.Id, Name = "Feed", Url = url });
        }
        var only = Assert.Single(await db.GetCategoriesAsync());
        Assert.Equal(2, (await db.GetFeedsByCategoryAsync(only.Id)).Count);
    }

    [Fact]
    public async Task Feeds_AddEditAndDeleteWithItsArticles()
    {
        using var home = new TempFolder();
        var db = await OpenAsync(home);
        var a = new Category { Name = "A" };
        var b = new Category { Name = "B" };
        await db.AddCategoryAsync(a);
        await db.AddCategoryAsync(b);
        var feed = new Feed { CategoryId = a.Id, Name = "Old", Url = "https://old.example/rss" };
        await db.AddFeedAsync(feed);
        // Adding a feed with an Id that is already stored must fail, with any exception type.
        await Assert.ThrowsAnyAsync<Exception>(() => db.AddFeedAsync(new Feed { Id = feed.Id, CategoryId = a.Id, Name = "Dup", Url = "u" }));

        feed.Name = "New"; feed.Url = "https://new.example/rss"; feed.CategoryId = b.Id;
        await db.UpdateFeedAsync(feed);
        Assert.Empty(await db.GetFeedsByCategoryAsync(a.Id));
        var stored = Assert.Single(await db.GetFeedsByCategoryAsync(b.Id));
        // CategoryName comes from the joined category row, so after the move to B it reads B.
        Assert.Equal(("New", "https://new.example/rss", "B"), (stored.Name, stored.Url, stored.CategoryName));

        await db.SaveArticlesAsync(new() { Article("x", feed.Id, Hours(1)) });
        // Deleting the feed also removes its article, which leaves no unread article at all.
        await db.DeleteFeedAsync(feed.Id);
        Assert.Empty(await db.GetAllFeedsAsync());
        Assert.Equal(0, await db.GetTotalUnreadCountAsync());
    }

    [Fact]
    public async Task Articles_StoredOnce_KeptByRetention_CountedAndMarkedRead()
    {
        using var home = new TempFolder();
        var db = await OpenAsync(home);
        var list = new List<NewsArticle> { Article("new", "f", Hours(1)), Article("old", "f", Hours(48)), Article("oldread", "f", Hours(48)), Article("new", "f", Hours(1)) };
        await db.SaveArticlesAsync(list);
        await db.SaveArticlesAsync(list);
        await db.SaveArticlesAsync(new() { Article("elsewhere", "g", Hours(1)) });
        // The list holds new twice and is saved twice, yet f counts three unread articles, so each
        // Id is stored once. The article elsewhere belongs to feed g and is not counted.
        Assert.Equal(3, await db.GetUnreadCountForFeedAsync("f"));

        await db.MarkArticleAsReadAsync("oldread");
        await db.MarkArticleAsReadAsync("new");
        Assert.Equal(1, await db.GetUnreadCountForFeedAsync("f"));
        // After oldread and new are marked, f has only old unread. The total adds elsewhere from
        // feed g, which gives two.
        Assert.Equal(2, await db.GetTotalUnreadCountAsync());

        // Unread articles always stay; read ones only within the retention hours; newest first.
        var shown = await db.GetArticlesForFeedAsync("f", 24);
        // With 24 hours, new stays as a read article one hour old, and old stays because it is
        // unread at 48 hours. oldread is read and 48 hours old, so it drops out. new comes first
        // as the later date.
        Assert.Equal(new[] { "new", "old" }, shown.Select(x => x.Id));
        Assert.Equal(new[] { true, false }, shown.Select(x => x.IsRead));
        Assert.Equal("T new", shown[0].Title);
        // With 72 hours oldread falls inside the window, so all three come back.
        Assert.Equal(3, (await db.GetArticlesForFeedAsync("f", 72)).Count);
    }

    [Fact]
    public async Task DeleteAllData_EmptiesEveryTable()
    {
        using var home = new TempFolder();
        var db = await OpenAsync(home);
        var cat = new Category { Name = "A" };
        await db.AddCategoryAsync(cat);
        await db.AddFeedAsync(new Feed { CategoryId = cat.Id, Name = "F", Url = "u" });
        // The article's feed id f is not the stored feed's id, so the checks below see each table
        // emptied on its own.
        await db.SaveArticlesAsync(new() { Article("a", "f", Hours(1)) });

        await db.DeleteAllDataAsync();
        Assert.Empty(await db.GetCategoriesAsync());
        Assert.Empty(await db.GetAllFeedsAsync());
        Assert.Equal(0, await db.GetTotalUnreadCountAsync());
    }

    [Fact]
    public async Task FolderSync_CarriesChangesBetweenDevices_EachFileOnce()
    {
        using var homeA = new TempFolder();
        using var homeB = new TempFolder();
        using var homeA2 = new TempFolder();
        using var shared = new TempFolder();

        var a = await OpenAsync(homeA);
        await a.InitializeSyncAsync(shared.Path, "device-a");
        var cat = new Category { Name = "News" };
        var feed = new Feed { CategoryId = cat.Id, Name = "F", Url = "https://example.com/rss" };
        await a.AddCategoryAsync(cat);
        await a.AddFeedAsync(feed);
        await a.SaveArticlesAsync(new() { Article("a1", feed.Id, Hours(1)), Article("a2", feed.Id, Hours(1)) });
        await a.MarkArticleAsReadAsync("a1");
        // One file per change, whose names sort in the order the changes were made.
        var ops = Directory.GetFiles(shared.Path, "*.json").Order().Select(f => JsonSerializer.Deserialize<SyncOperation>(File.ReadAllText(f))!.OperationType);
        // The category and the feed are INSERTs, the two articles form one INSERT_BATCH, and
        // marking a1 is a MARK_READ.
        Assert.Equal(new[] { "INSERT", "INSERT", "INSERT_BATCH", "MARK_READ" }, ops);

        // Device B applies what was there at its start.
        var b = await OpenAsync(homeB);
        int received = 0;
        // The handler is attached before InitializeSyncAsync so that the startup scan is counted.
        // Interlocked keeps the count right if the event is raised on another thread.
        b.OnExternalDataReceived += () => Interlocked.Increment(ref received);
        await b.InitializeSyncAsync(shared.Path, "device-b");
        Assert.Equal(4, received);
        Assert.Equal("News", Assert.Single(await b.GetFeedsByCategoryAsync(cat.Id)).CategoryName);
        // Only a2 is unread on B, because the MARK_READ for a1 is applied after the batch.
        Assert.Equal(1, await b.GetUnreadCountForFeedAsync(feed.Id));

        // A second scan of the same files applies nothing.
        await b.InitializeSyncAsync(shared.Path, "device-b");
        Assert.Equal(4, received);

        // Changes arriving while B runs are applied by its watcher, each once.
        await a.MarkArticleAsReadAsync("a2");
        // The condition is waited for instead of checked once, because B's watcher applies A's
        // file some time after A writes it.
        await TempFolder.WaitUntilAsync(async () => await b.GetUnreadCountForFeedAsync(feed.Id) == 0);
        await a.DeleteFeedAsync(feed.Id);
        await TempFolder.WaitUntilAsync(async () => (await b.GetAllFeedsAsync()).Count == 0);
        // Six is the four files from the startup scan plus the MARK_READ for a2 and the feed
        // deletion.
        Assert.Equal(6, received);

        // A fresh installation with A's device id skips A's files as its own.
        var a2 = await OpenAsync(homeA2);
        await a2.InitializeSyncAsync(shared.Path, "device-a");
        // Every file in the folder carries device-a, so the new database stays empty.
        Assert.Empty(await a2.GetCategoriesAsync());

        // Turned off, B writes nothing more.
        await StopSyncAsync(b, a, a2);
        await b.AddCategoryAsync(new Category { Name = "Local" });
        // The six files are A's changes alone. B wrote nothing back for what it applied, and
        // nothing for the new category after sync stopped.
        Assert.Equal(6, Directory.GetFiles(shared.Path, "*.json").Length);
    }
}
