/*
 * Drives FeedList.RefreshFeeds over a database whose only subscribed feed is pointed at a local
 * FeedServer. The tests check progress events, the skipping of recently fetched feeds, the purge
 * and mark-all options, and cancellation. Reader.Refresh blocks until the background run reports
 * completion. The cancellation test calls RefreshFeeds directly, so the fetch is still running
 * when CancelBackground is called. The server's request count shows whether a refresh actually
 * fetched.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Prime.DataLayer.Engine;
using Prime.DataLayerPCL.Storage;
using Prime.ReaderEngine;
using Xunit;

namespace Prime.Tests
{
    public class RefreshTests
    {
        private static void WaitFor(Func<bool> Condition)
        {
            // The result of SpinUntil is not used; the condition is asserted again so that a
            // timeout fails the test.
            SpinWait.SpinUntil(Condition, 5000);
            Assert.True(Condition());
        }

        /// <summary>
        /// A new database whose only subscribed feed is Digital Photography School.
        /// </summary>
        private static FeedList StartWithOneFeed()
        {
            FeedList feeds = Reader.Start();
            // Unsubscribing everything first leaves 500 as the only subscribed feed once
            // SubscribeFeed runs.
            DBAdapter.UnSubscribeAll();
            DBAdapter.SubscribeFeed(500);
            return feeds;
        }

        [Fact]
        public void RefreshFetchesSubscribedFeedsWithProgressAndCompletion()
        {
            FeedList feeds = StartWithOneFeed();
            using (FeedServer server = new FeedServer())
            {
                server.Documents["dps"] = Documents.Rss("Cat on a wall", "Dog in the park");
                Reader.Serve(feeds, "Digital Photography School", server.UriOf("dps"));
                // The handlers may run on the refresh's own thread, so the events are gathered in
                // concurrent queues.
                ConcurrentQueue<string> before = new ConcurrentQueue<string>();
                ConcurrentQueue<string> after = new ConcurrentQueue<string>();
                // Pre-progress is expected first for an aggregate feed named "<all items>", then
                // for the feed itself.
                feeds.FeedRefreshPreProgress += (Sender, Progress, Feed) => before.Enqueue(((Feed)Feed).FeedName);
                // Post-progress pairs the feed name with Progress, which is expected to be the 2
                // new items.
                feeds.FeedRefreshPostProgress += (Sender, Progress, Feed) => after.Enqueue(((Feed)Feed).FeedName + ":" + Progress);

                Assert.True(Reader.Refresh(feeds));

                // Polled, so the check doesn't depend on whether the last post-progress event
                // lands before or after the completion event.
                WaitFor(() => after.Contains("Digital Photography School:2"));
                Assert.Equal(new[] { "<all items>", "Digital Photography School" }, before);
                Assert.Equal(2, feeds.NewItems);
                int total, unread;
                Assert.Equal(new[] { "Cat on a wall", "Dog in the park" },
                    DBAdapter.GetAllFeedsItems3(out total, out unread, Reader.Month, FeedList.ALLNEWSFEEDID).Select(Item => Item.Title));
                Assert.Equal(2, unread);
            }
        }

        [Fact]
        public void RecentlyFetchedFeedsAreSkippedUntilTheRefreshTimeIsReset()
        {
            FeedList feeds = StartWithOneFeed();
            using (FeedServer server = new FeedServer())
            {
                server.Documents["dps"] = Documents.Rss("Cat on a wall");
                Reader.Serve(feeds, "Digital Photography School", server.UriOf("dps"));
                Assert.True(Reader.Refresh(feeds));
                Assert.Equal(1, server.Requests);
                // The second refresh makes no request, because the feed was fetched just before.
                Assert.True(Reader.Refresh(feeds));
                Assert.Equal(1, server.Requests);

                // Resetting the last refresh time makes the next refresh fetch again.
                feeds.ResetLastRefreshTime();
                Assert.True(Reader.Refresh(feeds));
                Assert.Equal(2, server.Requests);

                // A new catalogue knows the last fetch once it has read the settings back.
                FeedList restarted = new FeedList(new AppSettings());
                // AppSettings.IsolatedStore is static, so the new FeedList reads the same
                // MemorySettingsStore and the request count stays 2.
                Reader.Serve(restarted, "Digital Photography School", server.UriOf("dps"));
                restarted.GetLastFeedsSettings();
                Assert.True(Reader.Refresh(restarted));
                Assert.Equal(2, server.Requests);
            }
        }

        [Fact]
        public void PurgeAndMarkAllOptionsRunBeforeTheFetch()
        {
            FeedList feeds = StartWithOneFeed();
            using (ReaderDataContext db = new ReaderDataContext())
            {
                // Rows are inserted straight into the database, one 60 days old and one 2 days
                // old.
                db.Insert(new FeedItemsRow { SourceID = 500, SourceFeedName = "Digital Photography School", Title = "old", Link = "http://example.org/old", Published = DateTime.Now.AddDays(-60) });
                db.Insert(new FeedItemsRow { SourceID = 500, SourceFeedName = "Digital Photography School", Title = "recent", Link = "http://example.org/recent", Published = DateTime.Now.AddDays(-2) });
            }
            using (FeedServer server = new FeedServer())
            {
                server.Documents["dps"] = Documents.Rss("Cat on a wall");
                Reader.Serve(feeds, "Digital Photography School", server.UriOf("dps"));
                // Purge and mark-all-viewed are both switched on.
                Assert.True(Reader.Refresh(feeds, true, true));

                int total, unread;
                // A 90-day window would still list "old", so its absence shows the purge ran.
                // "recent" is previewed and the fetched item is not, which shows the marking ran
                // before the fetch.
                var items = DBAdapter.GetAllFeedsItems3(out total, out unread, DateTime.Now.AddDays(-90), 500);
                Assert.Equal(new[] { "Cat on a wall", "recent" }, items.Select(Item => Item.Title));
                Assert.Equal(new[] { false, true }, items.Select(Item => Item.Previewed));
            }
        }

        [Fact]
        public void CancelBackgroundStopsTheRunningFetch()
        {
            FeedList feeds = StartWithOneFeed();
            using (FeedServer server = new FeedServer())
            {
                // Each response is held for 10 seconds, so the fetch is still waiting when it is
                // cancelled.
                server.DelayMilliseconds = 10000;
                server.Documents["dps"] = Documents.Rss("Cat on a wall");
                Reader.Serve(feeds, "Digital Photography School", server.UriOf("dps"));
                // Called directly rather than through Reader.Refresh, which would wait for
                // completion.
                feeds.RefreshFeeds(false, false, true, false);
                Assert.True(feeds.IsBusy);
                // Requests is counted on arrival, before the delay, so this confirms the fetch is
                // under way.
                WaitFor(() => server.Requests == 1);

                Stopwatch clock = Stopwatch.StartNew();
                feeds.CancelBackground();
                Assert.False(feeds.IsBusy);
                // Cancellation must return well within the 10-second delay and leave the feed with
                // no stored timestamp.
                Assert.True(clock.ElapsedMilliseconds < 5000);
                Assert.Null(DBAdapter.GetLastUpdatedTimeStamp(feeds.GetFeedFromFeedID(500)));
            }
        }
    }
}
