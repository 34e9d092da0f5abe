/*
 * Stores categories, feeds and articles in one SQLite file, and mirrors each local change to other
 * devices by dropping one JSON file per change into a shared folder. Every write method first
 * changes the local tables and then calls WriteDeltaAsync. That method serializes the change as a
 * SyncOperation and names the file so that names sort in timestamp order. Incoming files arrive
 * through a startup scan and a FileSystemWatcher, and each one passes through
 * ProcessSingleSyncFileAsync. There the SyncHistory table ensures every file name is handled once,
 * operations from this device are skipped, and the rest are replayed through
 * ApplySyncOperationToLocalDbAsync. Every method opens its own short-lived connection from the
 * shared connection string.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;

namespace NewsDesk.Core
{
    /// <summary>
    /// Call InitializeDatabaseAsync, or SetDatabasePath, before anything else, since every other
    /// method builds connections from _connectionString; InitializeSyncAsync is optional and may be
    /// called again to switch folders, and StopSync turns sharing off without touching local data.
    /// </summary>
    public class DatabaseService
    {
        /// <summary>
        /// Empty until SetDatabasePath runs; InitializeDatabaseAsync uses that emptiness to decide
        /// whether the path still needs to be set.
        /// </summary>
        private string _connectionString = string.Empty;
        private string _currentDbPath = string.Empty;
        /// <summary>
        /// Watches the sync folder for new JSON files; null before sync starts and after StopSync.
        /// </summary>
        private FileSystemWatcher? _syncWatcher;
        /// <summary>
        /// Empty means sync is off: WriteDeltaAsync then writes nothing, and InitializeSyncAsync
        /// returns before scanning or watching.
        /// </summary>
        private string _syncFolder = string.Empty;
        /// <summary>
        /// Stamped into every outgoing SyncOperation and compared with incoming ones, so this
        /// device never replays its own changes.
        /// </summary>
        private string _deviceId = string.Empty;

        /// <summary>
        /// Raised once per foreign operation applied, both during the startup scan and from watcher
        /// callbacks, so handlers may run off the UI thread.
        /// </summary>
        public event Action? OnExternalDataReceived;

        /// <summary>
        /// Places the database under the user's local application data folder and creates the
        /// folder if it is missing; Cache=Shared lets connections opened by this process share one
        /// cache.
        /// </summary>
        public void SetDatabasePath()
        {
            string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string directory = Path.Combine(localAppData, "ZenraRio", "NewsDesk");
            Directory.CreateDirectory(directory);

            _currentDbPath = Path.Combine(directory, "NewsDesk.db");
            _connectionString = $"Data Source={_currentDbPath};Cache=Shared";
        }

        public async Task InitializeDatabaseAsync()
        {
            if (string.IsNullOrEmpty(_connectionString))
            {
                SetDatabasePath();
            }

            using var conn = new SqliteConnection(_connectionString);
            await conn.OpenAsync();

            // WAL lets readers run while a writer is active, which matters because watcher
            // callbacks can write while the UI reads; mmap_size allows up to 256 MiB of the file
            // to be memory-mapped.
            var pragmaCmd = conn.CreateCommand();
            pragmaCmd.CommandText = @"
                PRAGMA journal_mode=WAL;
                PRAGMA synchronous=NORMAL;
                PRAGMA temp_store=MEMORY;
                PRAGMA mmap_size=268435456;

                CREATE TABLE IF NOT EXISTS Categories (Id TEXT PRIMARY KEY, Name TEXT NOT NULL UNIQUE);
                CREATE TABLE IF NOT EXISTS Feeds (Id TEXT PRIMARY KEY, CategoryId TEXT NOT NULL, Name TEXT NOT NULL, Url TEXT NOT NULL);
                CREATE TABLE IF NOT EXISTS Articles (Id TEXT PRIMARY KEY, FeedId TEXT NOT NULL, Title TEXT, FeedName TEXT, PublishDate TEXT, Link TEXT, Content TEXT, IsRead INTEGER DEFAULT 0);
                
                CREATE TABLE IF NOT EXISTS SyncHistory (FileName TEXT PRIMARY KEY);

                CREATE INDEX IF NOT EXISTS IDX_Articles_FeedId ON Articles(FeedId);
                CREATE INDEX IF NOT EXISTS IDX_Articles_IsRead ON Articles(IsRead);
                CREATE INDEX IF NOT EXISTS IDX_Articles_PublishDate ON Articles(PublishDate);
                CREATE INDEX IF NOT EXISTS IDX_Feeds_CategoryId ON Feeds(CategoryId);
            ";
            await pragmaCmd.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// Folder and device id are stored before the existence check, so they stay set even when
        /// the folder is missing, and WriteDeltaAsync checks the folder again on each write.
        /// </summary>
        public async Task InitializeSyncAsync(string folderPath, string deviceId)
        {
            _syncFolder = folderPath;
            _deviceId = deviceId;

            if (string.IsNullOrWhiteSpace(_syncFolder) || !Directory.Exists(_syncFolder)) return;

            // Files already in the folder are replayed before the watcher starts, so changes made
            // while this device was offline are applied first and in name order.
            await ProcessPendingSyncFilesAsync();

            // Any previous watcher is disposed before the new one replaces it, so calling this
            // again with another folder doesn't leave two watchers feeding the same database.
            if (_syncWatcher != null)
            {
                _syncWatcher.EnableRaisingEvents = false;
                _syncWatcher.Dispose();
            }

            _syncWatcher = new FileSystemWatcher(_syncFolder, "*.json")
            {
                EnableRaisingEvents = true
            };
            // The handler waits half a second before reading, giving the writing device time to
            // finish the file; ProcessSingleSyncFileAsync also retries the read itself.
            _syncWatcher.Created += async (s, e) => 
            {
                await Task.Delay(500);
                await ProcessSingleSyncFileAsync(e.FullPath);
            };

            // Files written while the first scan ran, before the watcher existed, are picked up by
            // a second scan; SyncHistory skips the ones already applied.
            await ProcessPendingSyncFilesAsync();

            // Runs on the thread pool without being awaited, so start-up does not wait for the
            // sweep and the caller never sees its errors.
            _ = Task.Run(() => CleanupOldSyncFiles());
        }

        /// <summary>
        /// Only the watcher and folder are cleared; _deviceId and SyncHistory stay, so a later
        /// InitializeSyncAsync still skips files handled before.
        /// </summary>
        public void StopSync()
        {
            if (_syncWatcher != null)
            {
                _syncWatcher.EnableRaisingEvents = false;
                _syncWatcher.Dispose();
                _syncWatcher = null;
            }
            _syncFolder = string.Empty;
        }

        /// <summary>
        /// Deletes sync files created more than seven days ago and removes their SyncHistory rows,
        /// so the history shrinks along with the folder. For example, a file created eight days ago
        /// is removed and one created six days ago stays.
        /// </summary>
        private void CleanupOldSyncFiles()
        {
            try
            {
                string[] files = Directory.GetFiles(_syncFolder, "*.json");
                var threshold = DateTime.UtcNow.AddDays(-7);
                using var conn = new SqliteConnection(_connectionString);
                conn.Open();

                foreach (var file in files)
                {
                    var info = new FileInfo(file);
                    if (info.CreationTimeUtc < threshold)
                    {
                        info.Delete();
                        var cmd = new SqliteCommand("DELETE FROM SyncHistory WHERE FileName = @fn", conn);
                        cmd.Parameters.AddWithValue("@fn", info.Name);
                        cmd.ExecuteNonQuery();
                    }
                }
            }
            catch { }
        }

        private async Task ProcessPendingSyncFilesAsync()
        {
            try
            {
                // Names begin with a zero-padded timestamp and all paths share the same folder
                // prefix, so ordering the paths as text replays operations oldest first; a file
                // starting 0000000000000000042 comes before one starting 0000000000000000100.
                var files = Directory.GetFiles(_syncFolder, "*.json").OrderBy(f => f).ToList();
                foreach (var file in files) await ProcessSingleSyncFileAsync(file);
            }
            catch { }
        }

        /// <summary>
        /// Handles one file: it skips the file if its name is already in SyncHistory, reads it with
        /// retries, and applies it unless it came from this device. It then records the name so the
        /// file is never applied twice.
        /// </summary>
        private async Task ProcessSingleSyncFileAsync(string filePath)
        {
            string fileName = Path.GetFileName(filePath);
            
            using var conn = new SqliteConnection(_connectionString);
            await conn.OpenAsync();

            var historyCmd = new SqliteCommand("SELECT COUNT(*) FROM SyncHistory WHERE FileName = @fn", conn);
            historyCmd.Parameters.AddWithValue("@fn", fileName);
            // This check also skips files this device wrote itself, because WriteDeltaAsync
            // records their names when writing them.
            if (Convert.ToInt32(await historyCmd.ExecuteScalarAsync()) > 0) return;

            string json = string.Empty;
            // Makes up to three reads half a second apart, for files still locked by the writer;
            // if all three fail, json stays empty.
            for (int i = 0; i < 3; i++) {
                try { json = await File.ReadAllTextAsync(filePath); break; }
                catch { await Task.Delay(500); }
            }
            // Returning here records nothing, so an unreadable or empty file is tried again on the
            // next startup scan.
            if (string.IsNullOrEmpty(json)) return;

            try
            {
                var op = JsonSerializer.Deserialize<SyncOperation>(json);
                // Operations from this device are not applied, but they still fall through to the
                // history insert below.
                if (op != null && op.DeviceId != _deviceId)
                {
                    await ApplySyncOperationToLocalDbAsync(op, conn);
                    OnExternalDataReceived?.Invoke();
                }

                // Reached only if parsing and applying succeed; if either throws, the catch skips
                // this insert and the file is retried on the next scan.
                var insertCmd = new SqliteCommand("INSERT OR IGNORE INTO SyncHistory (FileName) VALUES (@fn)", conn);
                insertCmd.Parameters.AddWithValue("@fn", fileName);
                await insertCmd.ExecuteNonQueryAsync();
            }
            catch { }
        }

        /// <summary>
        /// Replays one operation on the given connection: TableName picks the payload type and
        /// OperationType picks the statement, and unknown values do nothing. JsonData is itself a
        /// JSON document, serialized separately from the envelope by WriteDeltaAsync.
        /// </summary>
        private async Task ApplySyncOperationToLocalDbAsync(SyncOperation op, SqliteConnection conn)
        {
            switch (op.TableName)
            {
                case "Category":
                    var cat = JsonSerializer.Deserialize<Category>(op.JsonData);
                    if (cat == null) break;
                    // INSERT OR REPLACE handles both inserts and updates and gives the same row
                    // when an operation is replayed twice; because Name is UNIQUE, an existing row
                    // with the same name but another Id is replaced as well.
                    if (op.OperationType == "INSERT" || op.OperationType == "UPDATE")
                    {
                        var cmd = new SqliteCommand("INSERT OR REPLACE INTO Categories (Id, Name) VALUES (@id, @name)", conn);
                        cmd.Parameters.AddWithValue("@id", cat.Id);
                        cmd.Parameters.AddWithValue("@name", cat.Name);
                        await cmd.ExecuteNonQueryAsync();
                    }
                    else if (op.OperationType == "DELETE")
                    {
                        // Deletes the articles, then the feeds, then the category, the same
                        // cascade DeleteCategoryAsync runs locally; only the payload's Id is used.
                        var cmd = new SqliteCommand("DELETE FROM Articles WHERE FeedId IN (SELECT Id FROM Feeds WHERE CategoryId = @id); DELETE FROM Feeds WHERE CategoryId = @id; DELETE FROM Categories WHERE Id = @id;", conn);
                        cmd.Parameters.AddWithValue("@id", cat.Id);
                        await cmd.ExecuteNonQueryAsync();
                    }
                    break;

                case "Feed":
                    var f = JsonSerializer.Deserialize<Feed>(op.JsonData);
                    if (f == null) break;
                    if (op.OperationType == "INSERT" || op.OperationType == "UPDATE")
                    {
                        // A feed whose category is not present yet is still stored; the feed
                        // queries use LEFT JOIN and show a fallback category name for it.
                        var cmd = new SqliteCommand("INSERT OR REPLACE INTO Feeds (Id, CategoryId, Name, Url) VALUES (@id, @cid, @name, @url)", conn);
                        cmd.Parameters.AddWithValue("@id", f.Id);
                        cmd.Parameters.AddWithValue("@cid", f.CategoryId);
                        cmd.Parameters.AddWithValue("@name", f.Name);
                        cmd.Parameters.AddWithValue("@url", f.Url);
                        await cmd.ExecuteNonQueryAsync();
                    }
                    else if (op.OperationType == "DELETE")
                    {
                        // Articles are removed before the feed, so none are left pointing at a
                        // deleted FeedId.
                        var cmd = new SqliteCommand("DELETE FROM Articles WHERE FeedId = @id; DELETE FROM Feeds WHERE Id = @id;", conn);
                        cmd.Parameters.AddWithValue("@id", f.Id);
                        await cmd.ExecuteNonQueryAsync();
                    }
                    break;

                case "Article":
                    // The batch runs in one transaction so all its articles land together; INSERT
                    // OR IGNORE leaves existing rows, including their IsRead flag, untouched, and
                    // new rows start unread through the column default.
                    if (op.OperationType == "INSERT_BATCH")
                    {
                        var articles = JsonSerializer.Deserialize<List<NewsArticle>>(op.JsonData);
                        if (articles == null) break;
                        using var trans = conn.BeginTransaction();
                        var insertCmd = new SqliteCommand("INSERT OR IGNORE INTO Articles (Id, FeedId, Title, FeedName, PublishDate, Link, Content) VALUES (@id, @fid, @t, @fn, @pd, @l, @c)", conn, trans);
                        insertCmd.Parameters.Add("@id", SqliteType.Text); insertCmd.Parameters.Add("@fid", SqliteType.Text); insertCmd.Parameters.Add("@t", SqliteType.Text);
                        insertCmd.Parameters.Add("@fn", SqliteType.Text); insertCmd.Parameters.Add("@pd", SqliteType.Text); insertCmd.Parameters.Add("@l", SqliteType.Text);
                        insertCmd.Parameters.Add("@c", SqliteType.Text);

                        foreach (var a in articles)
                        {
                            insertCmd.Parameters["@id"].Value = a.Id; insertCmd.Parameters["@fid"].Value = a.FeedId;
                            insertCmd.Parameters["@t"].Value = a.Title; insertCmd.Parameters["@fn"].Value = a.FeedName;
                            insertCmd.Parameters["@pd"].Value = a.PublishDate; insertCmd.Parameters["@l"].Value = a.Link;
                            insertCmd.Parameters["@c"].Value = a.Content;
                            await insertCmd.ExecuteNonQueryAsync();
                        }
                        trans.Commit();
                    }
                    else if (op.OperationType == "MARK_READ")
                    {
                        // The payload is the article id serialized as a JSON string, so it is read
                        // back as a string; an empty id is ignored.
                        var articleId = JsonSerializer.Deserialize<string>(op.JsonData) ?? "";
                        if (string.IsNullOrEmpty(articleId)) break;
                        var cmd = new SqliteCommand("UPDATE Articles SET IsRead = 1 WHERE Id = @id", conn);
                        cmd.Parameters.AddWithValue("@id", articleId);
                        await cmd.ExecuteNonQueryAsync();
                    }
                    break;

                case "Global":
                    // The DELETE_ALL payload is not read; SyncHistory is kept, so files handled
                    // before the wipe are not replayed afterwards.
                    if (op.OperationType == "DELETE_ALL")
                    {
                        var cmd = new SqliteCommand("DELETE FROM Articles; DELETE FROM Feeds; DELETE FROM Categories;", conn);
                        await cmd.ExecuteNonQueryAsync();
                    }
                    break;
            }
        }

        /// <summary>
        /// Does nothing while sync is off. Otherwise the file is written first and its name is then
        /// recorded in SyncHistory, so when this device's own watcher sees the new file, the
        /// history check skips it.
        /// </summary>
        private async Task WriteDeltaAsync(string tableName, string operation, object data)
        {
            if (string.IsNullOrEmpty(_syncFolder) || !Directory.Exists(_syncFolder)) return;

            var op = new SyncOperation {
                DeviceId = _deviceId, TableName = tableName, OperationType = operation,
                JsonData = JsonSerializer.Serialize(data)
            };

            // D19 pads the timestamp to 19 digits so names sort by time as plain text, for example
            // 42 becomes 0000000000000000042; the operation id after the underscore separates two
            // operations with the same timestamp as long as their ids differ.
            string fileName = $"{op.Timestamp:D19}_{op.Id}.json";
            string targetPath = Path.Combine(_syncFolder, fileName);

            try {
                await File.WriteAllTextAsync(targetPath, JsonSerializer.Serialize(op));
                
                using var conn = new SqliteConnection(_connectionString);
                await conn.OpenAsync();
                var historyCmd = new SqliteCommand("INSERT OR IGNORE INTO SyncHistory (FileName) VALUES (@fn)", conn);
                historyCmd.Parameters.AddWithValue("@fn", fileName);
                await historyCmd.ExecuteNonQueryAsync();
            } catch { }
        }

        /// <summary>
        /// INSERT OR IGNORE leaves the table unchanged when the Id or the unique Name already
        /// exists.
        /// </summary>
        public async Task AddCategoryAsync(Category c) {
            using var conn = new SqliteConnection(_connectionString); await conn.OpenAsync();
            var cmd = new SqliteCommand("INSERT OR IGNORE INTO Categories (Id, Name) VALUES (@id, @name)", conn);
            cmd.Parameters.AddWithValue("@id", c.Id); cmd.Parameters.AddWithValue("@name", c.Name);
            await cmd.ExecuteNonQueryAsync();
            await WriteDeltaAsync("Category", "INSERT", c);
        }

        /// <summary>
        /// An unknown Id updates no row; a Name already used by another category makes the
        /// statement throw to the caller before any delta is written.
        /// </summary>
        public async Task UpdateCategoryAsync(Category c) {
            using var conn = new SqliteConnection(_connectionString); await conn.OpenAsync();
            var cmd = new SqliteCommand("UPDATE Categories SET Name = @name WHERE Id = @id", conn);
            cmd.Parameters.AddWithValue("@id", c.Id); cmd.Parameters.AddWithValue("@name", c.Name);
            await cmd.ExecuteNonQueryAsync();
            await WriteDeltaAsync("Category", "UPDATE", c);
        }

        /// <summary>
        /// The delta carries a Category with only Id set, which is all the receiving side uses for
        /// DELETE.
        /// </summary>
        public async Task DeleteCategoryAsync(string id) {
            using var conn = new SqliteConnection(_connectionString); await conn.OpenAsync();
            var cmd = new SqliteCommand("DELETE FROM Articles WHERE FeedId IN (SELECT Id FROM Feeds WHERE CategoryId = @id); DELETE FROM Feeds WHERE CategoryId = @id; DELETE FROM Categories WHERE Id = @id;", conn);
            cmd.Parameters.AddWithValue("@id", id);
            await cmd.ExecuteNonQueryAsync();
            await WriteDeltaAsync("Category", "DELETE", new Category { Id = id });
        }

        /// <summary>
        /// Uses a plain INSERT, unlike AddCategoryAsync: a duplicate Id throws to the caller and no
        /// delta is written.
        /// </summary>
        public async Task AddFeedAsync(Feed f) {
            using var conn = new SqliteConnection(_connectionString); await conn.OpenAsync();
            var cmd = new SqliteCommand("INSERT INTO Feeds (Id, CategoryId, Name, Url) VALUES (@id, @cid, @name, @url)", conn);
            cmd.Parameters.AddWithValue("@id", f.Id); cmd.Parameters.AddWithValue("@cid", f.CategoryId);
            cmd.Parameters.AddWithValue("@name", f.Name); cmd.Parameters.AddWithValue("@url", f.Url);
            await cmd.ExecuteNonQueryAsync();
            await WriteDeltaAsync("Feed", "INSERT", f);
        }

        public async Task UpdateFeedAsync(Feed f) {
            using var conn = new SqliteConnection(_connectionString); await conn.OpenAsync();
            var cmd = new SqliteCommand("UPDATE Feeds SET CategoryId = @cid, Name = @name, Url = @url WHERE Id = @id", conn);
            cmd.Parameters.AddWithValue("@id", f.Id); cmd.Parameters.AddWithValue("@cid", f.CategoryId);
            cmd.Parameters.AddWithValue("@name", f.Name); cmd.Parameters.AddWithValue("@url", f.Url);
            await cmd.ExecuteNonQueryAsync();
            await WriteDeltaAsync("Feed", "UPDATE", f);
        }

        public async Task DeleteFeedAsync(string id) {
            using var conn = new SqliteConnection(_connectionString); await conn.OpenAsync();
            var cmd = new SqliteCommand("DELETE FROM Articles WHERE FeedId = @id; DELETE FROM Feeds WHERE Id = @id;", conn);
            cmd.Parameters.AddWithValue("@id", id);
            await cmd.ExecuteNonQueryAsync();
            await WriteDeltaAsync("Feed", "DELETE", new Feed { Id = id });
        }

        /// <summary>
        /// Clears the three content tables but not SyncHistory, then tells other devices to do the
        /// same.
        /// </summary>
        public async Task DeleteAllDataAsync() {
            using var conn = new SqliteConnection(_connectionString); await conn.OpenAsync();
            var cmd = new SqliteCommand("DELETE FROM Articles; DELETE FROM Feeds; DELETE FROM Categories;", conn);
            await cmd.ExecuteNonQueryAsync();
            await WriteDeltaAsync("Global", "DELETE_ALL", "");
        }

        /// <summary>
        /// Inserts only articles not yet stored and sends just those to other devices, so
        /// refetching a feed doesn't resend articles that were already saved here.
        /// </summary>
        public async Task SaveArticlesAsync(List<NewsArticle> articles)
        {
            if (articles == null || articles.Count == 0) return;
            var newArticles = new List<NewsArticle>();

            using var conn = new SqliteConnection(_connectionString);
            await conn.OpenAsync();
            // Check and insert share one transaction, so a duplicate Id inside the same list is
            // caught: the first copy is inserted, and the second sees a count of 1 and is skipped.
            using var trans = conn.BeginTransaction();

            var cmd = new SqliteCommand("INSERT OR IGNORE INTO Articles (Id, FeedId, Title, FeedName, PublishDate, Link, Content) VALUES (@id, @fid, @t, @fn, @pd, @l, @c)", conn, trans);
            cmd.Parameters.Add("@id", SqliteType.Text); cmd.Parameters.Add("@fid", SqliteType.Text); cmd.Parameters.Add("@t", SqliteType.Text);
            cmd.Parameters.Add("@fn", SqliteType.Text); cmd.Parameters.Add("@pd", SqliteType.Text); cmd.Parameters.Add("@l", SqliteType.Text);
            cmd.Parameters.Add("@c", SqliteType.Text);

            var checkCmd = new SqliteCommand("SELECT COUNT(*) FROM Articles WHERE Id = @id", conn, trans);
            checkCmd.Parameters.Add("@id", SqliteType.Text);

            foreach (var a in articles)
            {
                checkCmd.Parameters["@id"].Value = a.Id;
                // COUNT(*) comes back as a long; the null fallback keeps the cast from failing.
                if ((long)(await checkCmd.ExecuteScalarAsync() ?? 0L) == 0)
                {
                    newArticles.Add(a);
                    cmd.Parameters["@id"].Value = a.Id; cmd.Parameters["@fid"].Value = a.FeedId;
                    cmd.Parameters["@t"].Value = a.Title; cmd.Parameters["@fn"].Value = a.FeedName;
                    cmd.Parameters["@pd"].Value = a.PublishDate; cmd.Parameters["@l"].Value = a.Link;
                    cmd.Parameters["@c"].Value = a.Content;
                    await cmd.ExecuteNonQueryAsync();
                }
            }
            // The delta is written only after the commit, so other devices hear only about rows
            // actually saved here.
            trans.Commit();
            if (newArticles.Count > 0) await WriteDeltaAsync("Article", "INSERT_BATCH", newArticles);
        }

        public async Task MarkArticleAsReadAsync(string id)
        {
            using var conn = new SqliteConnection(_connectionString);
            await conn.OpenAsync();
            var cmd = new SqliteCommand("UPDATE Articles SET IsRead = 1 WHERE Id = @id", conn);
            cmd.Parameters.AddWithValue("@id", id);
            await cmd.ExecuteNonQueryAsync();
            // On a device that does not hold this article yet, the replayed update matches no row.
            await WriteDeltaAsync("Article", "MARK_READ", id);
        }

        public async Task<List<Category>> GetCategoriesAsync() {
            var list = new List<Category>();
            using var conn = new SqliteConnection(_connectionString); await conn.OpenAsync();
            // Rows come back sorted by name.
            using var reader = await new SqliteCommand("SELECT Id, Name FROM Categories ORDER BY Name", conn).ExecuteReaderAsync();
            while (await reader.ReadAsync()) { list.Add(new Category { Id = reader.GetString(0), Name = reader.GetString(1) }); }
            return list;
        }

        /// <summary>
        /// Name is UNIQUE, so at most one row matches; returns null when none does.
        /// </summary>
        public async Task<Category?> GetCategoryByNameAsync(string name) {
            using var conn = new SqliteConnection(_connectionString); await conn.OpenAsync();
            var cmd = new SqliteCommand("SELECT Id, Name FROM Categories WHERE Name = @name", conn); cmd.Parameters.AddWithValue("@name", name);
            using var reader = await cmd.ExecuteReaderAsync();
            if (await reader.ReadAsync()) return new Category { Id = reader.GetString(0), Name = reader.GetString(1) };
            return null;
        }

        /// <summary>
        /// LEFT JOIN keeps feeds whose category row is missing; they get a fixed fallback name
        /// instead of being dropped.
        /// </summary>
        public async Task<List<Feed>> GetFeedsByCategoryAsync(string catId) {
            var list = new List<Feed>();
            using var conn = new SqliteConnection(_connectionString); await conn.OpenAsync();
            var cmd = new SqliteCommand("SELECT f.Id, f.CategoryId, f.Name, f.Url, c.Name as CategoryName FROM Feeds f LEFT JOIN Categories c ON f.CategoryId = c.Id WHERE f.CategoryId = @cid ORDER BY f.Name", conn);
            cmd.Parameters.AddWithValue("@cid", catId);
            using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync()) list.Add(new Feed { Id = reader.GetString(0), CategoryId = reader.GetString(1), Name = reader.GetString(2), Url = reader.GetString(3), CategoryName = reader.IsDBNull(4) ? "Unbekannt" : reader.GetString(4) });
            return list;
        }

        /// <summary>
        /// Uses the same join and mapping as GetFeedsByCategoryAsync, over every feed.
        /// </summary>
        public async Task<List<Feed>> GetAllFeedsAsync() {
            var list = new List<Feed>();
            using var conn = new SqliteConnection(_connectionString); await conn.OpenAsync();
            using var reader = await new SqliteCommand("SELECT f.Id, f.CategoryId, f.Name, f.Url, c.Name as CategoryName FROM Feeds f LEFT JOIN Categories c ON f.CategoryId = c.Id ORDER BY f.Name", conn).ExecuteReaderAsync();
            while (await reader.ReadAsync()) list.Add(new Feed { Id = reader.GetString(0), CategoryId = reader.GetString(1), Name = reader.GetString(2), Url = reader.GetString(3), CategoryName = reader.IsDBNull(4) ? "Unbekannt" : reader.GetString(4) });
            return list;
        }

        /// <summary>
        /// Unread articles are always returned, and read ones only when published within the last
        /// retentionHours; with 24, the cutoff is 24 hours before now in local time.
        /// </summary>
        public async Task<List<NewsArticle>> GetArticlesForFeedAsync(string feedId, int retentionHours)
        {
            var list = new List<NewsArticle>();
            using var conn = new SqliteConnection(_connectionString); await conn.OpenAsync();
            // The cutoff is compared as text, so it filters correctly only while PublishDate is
            // stored in the same yyyy-MM-dd HH:mm:ss layout; the newest-first ordering relies on
            // the same text order.
            string cutoff = DateTime.Now.AddHours(-retentionHours).ToString("yyyy-MM-dd HH:mm:ss");
            var cmd = new SqliteCommand("SELECT Id, FeedId, Title, FeedName, PublishDate, Link, Content, IsRead FROM Articles WHERE FeedId = @fid AND (IsRead = 0 OR PublishDate >= @cutoff) ORDER BY PublishDate DESC", conn);
            cmd.Parameters.AddWithValue("@fid", feedId); cmd.Parameters.AddWithValue("@cutoff", cutoff);
            using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync()) list.Add(new NewsArticle { Id = reader.GetString(0), FeedId = reader.GetString(1), Title = reader.GetString(2), FeedName = reader.GetString(3), PublishDate = reader.GetString(4), Link = reader.GetString(5), Content = reader.GetString(6), IsRead = reader.GetInt32(7) == 1 });
            return list;
        }

        /// <summary>
        /// Counts every unread article of the feed; this matches the unread rows
        /// GetArticlesForFeedAsync returns, since that method never filters out unread ones.
        /// </summary>
        public async Task<int> GetUnreadCountForFeedAsync(string feedId) {
            using var conn = new SqliteConnection(_connectionString); await conn.OpenAsync();
            var cmd = new SqliteCommand("SELECT COUNT(*) FROM Articles WHERE FeedId = @fid AND IsRead = 0", conn);
            cmd.Parameters.AddWithValue("@fid", feedId); return Convert.ToInt32(await cmd.ExecuteScalarAsync());
        }

        /// <summary>
        /// Counts unread articles over the whole table, which equals the sum of the per-feed counts
        /// for every FeedId present.
        /// </summary>
        public async Task<int> GetTotalUnreadCountAsync() {
            using var conn = new SqliteConnection(_connectionString); await conn.OpenAsync();
            return Convert.ToInt32(await new SqliteCommand("SELECT COUNT(*) FROM Articles WHERE IsRead = 0", conn).ExecuteScalarAsync());
        }
    }
}
