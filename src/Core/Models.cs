/*
 * The records DatabaseService stores and MainWindow shows. Category and Feed get a fresh unique Id
 * when created, so a new one can be stored as it is; every text member starts empty, never null,
 * because DatabaseService binds them as parameters and reads them back with GetString.
 */
using System;

namespace NewsDesk.Core
{
    public class Category
    {
        public string Id { get; set; } = Guid.NewGuid().ToString();
        public string Name { get; set; } = string.Empty;
    }

    public class Feed
    {
        public string Id { get; set; } = Guid.NewGuid().ToString();
        public string CategoryId { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string Url { get; set; } = string.Empty;
        /// <summary>
        /// Filled by the feed queries from the joined category row.
        /// </summary>
        public string CategoryName { get; set; } = string.Empty;
        /// <summary>
        /// True while the last refresh of this feed failed; RssEngine keeps that mark by feed id, so
        /// it holds for Feed objects loaded afresh from the database.
        /// </summary>
        public bool HasError => RssEngine.FailedFeedIds.ContainsKey(Id);
    }

    public class NewsArticle
    {
        public string Id { get; set; } = string.Empty;
        public string FeedId { get; set; } = string.Empty;
        public string Title { get; set; } = string.Empty;
        public string FeedName { get; set; } = string.Empty;
        /// <summary>
        /// Local time as yyyy-MM-dd HH:mm:ss, which GetArticlesForFeedAsync compares and sorts as text.
        /// </summary>
        public string PublishDate { get; set; } = string.Empty;
        public string Link { get; set; } = string.Empty;
        public string Content { get; set; } = string.Empty;
        public bool IsRead { get; set; }
    }

    /// <summary>
    /// One change as written to the sync folder. Timestamp is UTC ticks, so it grows with time and
    /// file names padded from it sort in time order; Id tells apart two operations of the same tick.
    /// </summary>
    public class SyncOperation
    {
        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        public long Timestamp { get; set; } = DateTime.UtcNow.Ticks;
        public string DeviceId { get; set; } = string.Empty;
        public string TableName { get; set; } = string.Empty;
        public string OperationType { get; set; } = string.Empty;
        public string JsonData { get; set; } = string.Empty;
    }
}
