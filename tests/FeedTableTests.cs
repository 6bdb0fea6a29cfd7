/*
 * Checks how the feed table follows subscriptions, catalogue list changes and housekeeping. Each
 * test starts from Reader.Start, serves an RSS document built by Documents.Rss through a
 * FeedServer and stores its items with Reader.Store. It then reads the Feeds rows and the items
 * back through DBAdapter and ReaderDataContext.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Prime.DataLayer.Engine;
using Prime.DataLayer.RowModels;
using Prime.DataLayerPCL.Storage;
using Prime.ReaderEngine;
using Xunit;

namespace Prime.Tests
{
    public class FeedTableTests
    {
        /// <summary>
        /// Asks for the range FeedID to FeedID. Single throws unless exactly one row comes back, so
        /// absent rows are checked with Assert.Empty instead.
        /// </summary>
        private static FeedsRow Row(int FeedID)
        {
            return ((IEnumerable<FeedsRow>)DBAdapter.GetAllFeedsList(FeedID, FeedID)).Single();
        }

        [Fact]
        public void SubscriptionsChangeAndUnsubscribingDropsTheItems()
        {
            FeedList feeds = Reader.Start();
            Assert.Equal(120, feeds.GetFeedFromFeedName("Light Stalking").ID);
            Assert.Equal("Light Stalking", feeds.GetFeedFromFeedID(120).FeedName);
            // A lookup by an ID outside the list throws KeyNotFoundException, here 121 next to the
            // known 120.
            Assert.Throws<KeyNotFoundException>(() => feeds.GetFeedFromFeedID(121));
            using (FeedServer server = new FeedServer())
            {
                DBAdapter.SubscribeFeed(120);
                Assert.True(DBAdapter.GetIsSubscribed(120));
                Assert.Single(Reader.Store(feeds, server, "Light Stalking", Documents.Rss("A street at night")));
                Assert.Equal(1, Row(120).ItemCount);

                // Unsubscribing resets the item count to 0 and leaves no items to read for the
                // feed.
                DBAdapter.ChangeSubscribedStatus(120, false);
                Assert.False(DBAdapter.GetIsSubscribed(120));
                Assert.Equal(0, Row(120).ItemCount);
                int total, unread;
                Assert.Empty(DBAdapter.GetAllFeedsItems3(out total, out unread, Reader.Month, 120));

                DBAdapter.SubscribeFeeds(new[] { 120, 170 });
                DBAdapter.ChangeSubscribedStatuses(new[] { 10, 170 }, false);
                // 10 and 170 are gone and 120 is back between 40 and 224, so the list comes in
                // feed ID order.
                Assert.Equal(new[] { -1, 0, 14, 16, 33, 40, 120, 224, 230, 233, 500, 585, 2500, 2510 },
                    ((IEnumerable<FeedsRowModel>)DBAdapter.GetSubsListWithCount()).Select(Item => Item.FeedID));

                DBAdapter.UnSubscribeAll();
                Assert.Equal(new[] { -1, 0 }, ((IEnumerable<FeedsRowModel>)DBAdapter.GetSubsListWithCount()).Select(Item => Item.FeedID));

                Reader.Store(feeds, server, "Strobist", Documents.Rss("Flash"));
                DBAdapter.DeleteFeedAndItems(520);
                Assert.Empty((IEnumerable<FeedsRow>)DBAdapter.GetAllFeedsList(520, 520));
                using (ReaderDataContext db = new ReaderDataContext())
                {
                    Assert.Equal(0, db.FeedItems.Where(Item => Item.SourceID == 520).Count());
                }
            }
        }

        [Fact]
        public void UpdateFeedTableReconcilesOnlyANewListVersion()
        {
            FeedList feeds = Reader.Start();
            using (FeedServer server = new FeedServer())
            {
                Reader.Store(feeds, server, "Strobist", Documents.Rss("Flash"));
                feeds.RssFeedCollection.Remove("Strobist");
                feeds.RssFeedCollection.Add("New feed", new Feed("New feed", new Uri("http://example.org/feed"), 2600, FeedFormat.RSS, PublisherTypes.Pub_Unknown, null, null));
                feeds.RssFeedCollection["Light Stalking"] = new Feed("Light Stalking (renamed)", new Uri("http://example.org/ls"), 120, FeedFormat.RSS, PublisherTypes.Pub_Unknown, null, null);

                // With the list version as Reader.Start left it, this call changes nothing, and
                // 520 stays though it was removed from the collection.
                DBAdapter.UpdateFeedTable(feeds);
                Assert.Single((IEnumerable<FeedsRow>)DBAdapter.GetAllFeedsList(520, 520));

                using (ReaderDataContext db = new ReaderDataContext())
                {
                    // Setting the stored version to 3.1 makes the next call reconcile, after which
                    // the version reads 3.2.
                    db.Update(new ConfigRow { SettingID = "LISTVERSION", Value = "3.1" });
                }
                // The feed is subscribed before the update so the test can see the renamed feed
                // keep its subscription.
                DBAdapter.SubscribeFeed(120);
                DBAdapter.UpdateFeedTable(feeds);

                // The reconcile drops 520 with its items, adds 2600 unsubscribed, renames 120 and
                // keeps the -1 row.
                Assert.Empty((IEnumerable<FeedsRow>)DBAdapter.GetAllFeedsList(520, 520));
                Assert.False(Row(2600).IsSubscribed);
                Assert.Equal("Light Stalking (renamed)", Row(120).FeedName);
                Assert.True(Row(120).IsSubscribed);
                Assert.Equal(-1, Row(-1).FeedID);
                using (ReaderDataContext db = new ReaderDataContext())
                {
                    Assert.Equal(0, db.FeedItems.Where(Item => Item.SourceID == 520).Count());
                    Assert.Equal("3.2", db.Config.Where(Setting => Setting.SettingID == "LISTVERSION").First().Value);
                }
            }
        }

        [Fact]
        public void HousekeepingKeepsBookmarksAndRecountsTotals()
        {
            FeedList feeds = Reader.Start();
            using (FeedServer server = new FeedServer())
            {
                List<FeedItemsRowModel> stored = Reader.Store(feeds, server, "Digital Photography School", Documents.Rss("one", "two", "three"));
                Assert.NotNull(DBAdapter.GetLastUpdatedTimeStamp(feeds.GetFeedFromFeedID(500)));
                // Row -1 counts new items over all feeds, here the three just stored.
                Assert.Equal(3, Row(-1).NewItemCount);
                DBAdapter.MarkAllAsViewed();
                // After MarkAllAsViewed and the recount, new counts drop to 0 while item counts
                // stay.
                DBAdapter.UpdateTotalFeedCount2();
                Assert.Equal(0, Row(500).NewItemCount);
                Assert.Equal(0, Row(-1).NewItemCount);
                Assert.Equal(3, Row(-1).ItemCount);

                // Bookmarks "three" with a limit of 300. The expected titles show "one" newer than
                // the purge cut-off and "two" and "three" older.
                DBAdapter.ChangeBookMark(500, stored[2].FeedItemID, 300, true);
                // Items older than the cut-off go, bookmarked ones stay; so do all items of an
                // unsubscribed feed.
                DBAdapter.PurgeUnsubscribedAndOldItems(DateTime.Now.AddHours(-1.5));
                int total, unread;
                Assert.Equal(new[] { "one", "three" }, DBAdapter.GetAllFeedsItems3(out total, out unread, Reader.Month, 500).Select(Item => Item.Title));
                // Light Stalking is not subscribed in this test, so even items within the month
                // are purged.
                Reader.Store(feeds, server, "Light Stalking", Documents.Rss("unsubscribed"));
                DBAdapter.PurgeUnsubscribedAndOldItems(Reader.Month);
                Assert.Empty(DBAdapter.GetAllFeedsItems3(out total, out unread, Reader.Month, 120));

                // Only the bookmarked item survives emptying the cache. The counts for 500, -1 and
                // 0 all become 1, and the feed's last-update stamp is cleared.
                DBAdapter.DeleteAllItemsInCache();
                Assert.Equal(new[] { "three" }, DBAdapter.GetAllFeedsItems3(out total, out unread, Reader.Month, 500).Select(Item => Item.Title));
                Assert.Equal(1, Row(500).ItemCount);
                Assert.Equal(1, Row(-1).ItemCount);
                Assert.Equal(1, Row(0).ItemCount);
                Assert.Null(DBAdapter.GetLastUpdatedTimeStamp(feeds.GetFeedFromFeedID(500)));
            }
        }
    }
}
