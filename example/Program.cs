/*
 * Runs a whole reader session in one process. It backs AppSettings with an in-memory store, builds
 * the feed list from those settings, creates the database in the background, subscribes feed 100
 * and refreshes. Each background step is followed by a wait on a ManualResetEventSlim that its
 * completion handler sets, so the steps run in order. It ends by printing the stored items and a
 * search count, then bookmarks the first item and reads it back through the bookmark list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Prime.DataLayer.Engine;
using Prime.DataLayer.RowModels;
using Prime.Interface;
using Prime.ReaderEngine;

namespace Prime.Example
{
    /// <summary>
    /// The caller's own settings store; the library leaves it to the calling app. The tests use it too.
    /// </summary>
    public class MemorySettingsStore : ISettingsStore
    {
        /// <summary>
        /// Values are kept boxed as object, so a read must ask for the exact type that was written:
        /// an int stored and read back as long throws InvalidCastException.
        /// </summary>
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>();

        public bool ContainsKey(string Key) { return _values.ContainsKey(Key); }
        /// <summary>
        /// A missing key gives DefaultValue, but a key present with another type still throws on
        /// the cast.
        /// </summary>
        public T GetKeyValueOrDefault<T>(string Key, T DefaultValue) { return ContainsKey(Key) ? (T)_values[Key] : DefaultValue; }
        public T GetKeyValue<T>(string Key) { return (T)_values[Key]; }
        public bool RemoveKey(string Key) { return _values.Remove(Key); }
        public bool SetKeyValue<T>(string Key, T Value) { _values[Key] = Value; return true; }
        /// <summary>
        /// Unlike SetKeyValue, Dictionary.Add throws ArgumentException when the key already exists,
        /// so this never returns false.
        /// </summary>
        public bool AddKeyValue<T>(string Key, T Value) { _values.Add(Key, Value); return true; }
    }

    /// <summary>
    /// Does the calling app's part: settings, catalogue, database, refresh, list, search, bookmark.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] Args)
        {
            // The store is assigned before the AppSettings below is built, and the tests keep the
            // same order.
            AppSettings.IsolatedStore = new MemorySettingsStore();
            AppSettings settings = new AppSettings();
            FeedList feeds = new FeedList(settings);

            string path = Args.Length > 0 ? Args[0] : Path.Combine(Path.GetTempPath(), "prime-example.db");
            // The completion handler sets this, and Main waits on it so that the subscribe call
            // below runs only after creation has reported.
            ManualResetEventSlim created = new ManualResetEventSlim();
            DBJobsHelper helper = new DBJobsHelper(feeds);
            helper.BackgroundProcessingComplete += (Sender, Successful, Error) =>
            {
                Console.WriteLine("Database {0}: {1}", path, Successful ? "created" : "failed, " + Error.Message);
                created.Set();
            };
            helper.StartDBCreateAsync(path, true);
            created.Wait();

            DBAdapter.SubscribeFeed(100);
            Console.WriteLine("Subscribed: {0}", feeds.GetFeedFromFeedID(100).FeedName);

            ManualResetEventSlim refreshed = new ManualResetEventSlim();
            feeds.FeedRefreshPreProgress += (Sender, Progress, Feed) => Console.WriteLine("  fetching {0}", ((Feed)Feed).FeedName);
            feeds.FeedRefreshPostProgress += (Sender, Progress, Feed) => Console.WriteLine("  fetched {0}: {1}", ((Feed)Feed).FeedName, Progress);
            feeds.BackgroundProcessingComplete += (Sender, Successful, Error) =>
            {
                Console.WriteLine("Refresh complete: {0}, {1} new items", Successful, feeds.NewItems);
                refreshed.Set();
            };
            feeds.RefreshFeeds(true, false, true, true);
            refreshed.Wait();
            // Besides the completion event, this waits until the list no longer reports itself
            // busy before the database is read.
            SpinWait.SpinUntil(() => !feeds.IsBusy);

            int total, unread;
            List<FeedItemsRowModel> items = DBAdapter.GetAllFeedsItems3(out total, out unread, settings.CutOffDate, FeedList.ALLNEWSFEEDID);
            Console.WriteLine("Stored items: {0} ({1} unread)", total, unread);
            foreach (FeedItemsRowModel item in items)
            {
                Console.WriteLine("  {0} | {1} | {2}", item.Title, item.SourceFeedName, item.ImageUrl);
            }

            Console.WriteLine("Unread items holding \"light\": {0}", DBAdapter.GetSearchCountBG("light"));

            // Guards items[0], which would throw ArgumentOutOfRangeException on an empty list.
            if (items.Count > 0)
            {
                DBAdapter.ChangeBookMark(items[0].SourceID, items[0].FeedItemID, AppSettings.MAXBOOKMARKEDITEMS, true);
            }
            // Reuses total and unread, overwriting the counts printed above; BOOKMARKEDFEEDID
            // takes the place of the all-news ID.
            foreach (FeedItemsRowModel bookmark in DBAdapter.GetAllFeedsItems3(out total, out unread, settings.CutOffDate, FeedList.BOOKMARKEDFEEDID))
            {
                Console.WriteLine("Bookmarked: {0}", bookmark.Title);
            }
        }
    }
}
