/*
 * Checks DBAdapter's item queries over a fresh database filled through Reader.Store. The areas
 * covered are the all-news list, the gallery and detail lookups, search counts across subscribed
 * and followed feeds, bookmarks with their limit, and the bookmark tile map. Light Stalking is
 * stored alongside as an unsubscribed feed, so each query is checked for leaving its item out. The
 * older list calls are also checked for releasing the database to another thread once they return.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Prime.DataLayer.Engine;
using Prime.DataLayer.RowModels;
using Prime.DataLayerPCL.Storage;
using Prime.ReaderEngine;
using Xunit;

namespace Prime.Tests
{
    public class ItemTests
    {
        /// <summary>
        /// Runs a read on a thread-pool thread and reports whether it finishes within three
        /// seconds; false means an earlier call is still holding the database. A read that throws
        /// makes Wait throw an AggregateException instead.
        /// </summary>
        private static bool OtherThreadGetsTheDatabase()
        {
            return Task.Run(() => DBAdapter.GetIsSubscribed(500)).Wait(3000);
        }

        [Fact]
        public void ItemListsGalleryAndDetails()
        {
            FeedList feeds = Reader.Start();
            using (FeedServer server = new FeedServer())
            {
                List<FeedItemsRowModel> stored = Reader.Store(feeds, server, "Digital Photography School", Documents.Rss("Cat on a wall", "Dog in the park"));
                Reader.Store(feeds, server, "Light Stalking", Documents.Rss("Unsubscribed feed item"));
                int total, unread;

                // ALLNEWSFEEDID lists subscribed feeds only, so the Light Stalking item is absent.
                List<FeedItemsRowModel> all = DBAdapter.GetAllFeedsItems3(out total, out unread, Reader.Month, FeedList.ALLNEWSFEEDID);
                Assert.Equal(new[] { "Cat on a wall", "Dog in the park" }, all.Select(Item => Item.Title));
                // RowID is expected to follow the list position, starting at 0.
                Assert.Equal(new[] { 0, 1 }, all.Select(Item => Item.RowID));
                Assert.Equal(2, total);
                Assert.Equal(2, unread);
                Assert.Equal(2, stored.Count);
                // Every Rss item carries an image, yet the gallery holds 2 of the 3 stored items,
                // leaving out the unsubscribed one.
                Assert.Equal(2, DBAdapter.GetImageGallery().Count);

                FeedItemsRowModel details = DBAdapter.GetItemDetailsViewModel(stored[1].FeedItemID);
                Assert.Equal("Dog in the park", details.Title);
                Assert.Equal("http://example.org/rss/1", ((FeedItemsRow)DBAdapter.GetItemDetails(stored[1].FeedItemID)).Link);
                // An ID with no item throws InvalidOperationException rather than returning null.
                Assert.Throws<InvalidOperationException>(() => DBAdapter.GetItemDetailsViewModel(-5));
            }
        }

        [Fact]
        public void OlderItemListsReleaseTheDatabase()
        {
            FeedList feeds = Reader.Start();
            using (FeedServer server = new FeedServer())
            {
                Reader.Store(feeds, server, "Digital Photography School", Documents.Rss("A cat on a wall", "Dog in the park", "cats and dogs"));
                int total, unread;
#pragma warning disable CS0612
                // CS0612 is the obsolete-member warning, silenced for these older calls. Of the
                // three items, this call is expected to return only the second, "Dog in the park".
                Assert.Equal(new[] { "Dog in the park" }, DBAdapter.GetFeedsItems(1, out total, out unread, Reader.Month, -1, null, 1).Select(Item => Item.Title));
                // Each older call is followed by this check, so a call that keeps the database
                // after returning blocks the read and fails the test.
                Assert.True(OtherThreadGetsTheDatabase());
                // The "cat" filter matches "A cat on a wall" and "cats and dogs" but not "Dog in
                // the park".
                Assert.Equal(2, DBAdapter.GetAllFeedsItems2(out total, out unread, Reader.Month, -1, "cat").Count);
                Assert.Equal(2, total);
                Assert.True(OtherThreadGetsTheDatabase());
                Assert.Equal(3, DBAdapter.GetAllFeedsItems2(out total, out unread, Reader.Month, 500).Count);
#pragma warning restore CS0612
                Assert.True(OtherThreadGetsTheDatabase());
            }
        }

        [Fact]
        public void SearchListsAndCountsUnreadMatchesOfSubscribedAndFollowedFeeds()
        {
            FeedList feeds = Reader.Start();
            using (FeedServer server = new FeedServer())
            {
                Reader.Store(feeds, server, "Digital Photography School", Documents.Rss("A cat on a wall", "Dog in the park", "cats and dogs"));
                Reader.Store(feeds, server, "Light Stalking", Documents.Rss("Unsubscribed cat"));
                // The follow starts with ID 9999 and is fetched before StartFollowing stores it
                // under its own ID.
                Feed follow = new Feed("jane-Instagram", server.UriOf("jane"), 9999, FeedFormat.RSS, PublisherTypes.Pub_Instagram, "jane", "Jane");
                server.Documents["jane"] = Documents.Atom("Followed cat");
                Assert.True(follow.RefreshFeed(Reader.Month, default, 50));
                DBAdapter.StartFollowing(follow, Reader.Month, 50, false);
                int total, unread;

                // The count covers only unread matches in subscribed feeds: "A cat on a wall" and
                // "cats and dogs" give 2, while the unsubscribed and followed cats are left out.
                Assert.Equal(2, DBAdapter.GetSearchCountBG("cat"));
                Assert.Equal(0, DBAdapter.GetSearchCountBG("zebra"));
                Assert.True(OtherThreadGetsTheDatabase());
                // The all-news search does include the followed match, giving 3. Titles are sorted
                // because the order across the two tables is not checked.
                Assert.Equal(new[] { "A cat on a wall", "cats and dogs", "Followed cat" },
                    DBAdapter.GetAllFeedsItems3(out total, out unread, Reader.Month, FeedList.ALLNEWSFEEDID, "cat").Select(Item => Item.Title).OrderBy(Title => Title));
                Assert.Equal(3, unread);
                Assert.Equal("Followed cat", DBAdapter.GetAllFollowFeedsItems(out total, out unread, Reader.Month, FollowFeedList.ALLFOLLOWINGFEEDID, "cat").Single().Title);

                DBAdapter.MarkAllAsViewed();
                // Once everything is marked viewed no match is unread, so the count drops to 0.
                Assert.Equal(0, DBAdapter.GetSearchCountBG("cat"));
            }
        }

        [Fact]
        public void BookmarksKeepTheLimitAndUnbookmarkAllClearsThem()
        {
            FeedList feeds = Reader.Start();
            using (FeedServer server = new FeedServer())
            {
                List<FeedItemsRowModel> stored = Reader.Store(feeds, server, "Digital Photography School", Documents.Rss("A cat on a wall", "Dog in the park", "cats and dogs"));
                // The limit of 2 admits two bookmarks and refuses the third; removing one then
                // frees a place, which the third takes.
                Assert.True(DBAdapter.ChangeBookMark(500, stored[0].FeedItemID, 2, true));
                Assert.True(DBAdapter.ChangeBookMark(500, stored[1].FeedItemID, 2, true));
                Assert.False(DBAdapter.ChangeBookMark(500, stored[2].FeedItemID, 2, true));
                int total, unread;
                Assert.Equal(2, DBAdapter.GetAllFeedsItems3(out total, out unread, Reader.Month, FeedList.BOOKMARKEDFEEDID).Count);
                Assert.True(DBAdapter.ChangeBookMark(500, stored[1].FeedItemID, 2, false));
                Assert.True(DBAdapter.ChangeBookMark(500, stored[2].FeedItemID, 2, true));

                // UnBookMarkAll returns how many bookmarks it cleared, here items 0 and 2.
                Assert.Equal(2, DBAdapter.UnBookMarkAll());

                Assert.Empty(DBAdapter.GetAllFeedsItems3(out total, out unread, Reader.Month, FeedList.BOOKMARKEDFEEDID));
                // Per-feed bookmark counts are also expected back at 0.
                Assert.All((IEnumerable<FeedsRow>)DBAdapter.GetAllFeedsList(), Row => Assert.Equal(0, Row.BookmarkCount));
                Assert.Equal(0, ((IEnumerable<FeedsRow>)DBAdapter.GetAllFeedsList(0, 0)).Single().ItemCount);
            }
        }

        [Fact]
        public void BookmarkTilesMapItemsOfEachTable()
        {
            Reader.Start();
            // General and FollowFeed items are mapped separately. The General entry is refused
            // with -1, while the FollowFeed entry returns its tile index 42 and is found only
            // under FollowFeed.
            Assert.Equal(-1, DBAdapter.SetBookmarkIndexMap(FeedItemType.General, 3, 42));
            Assert.Equal(42, DBAdapter.SetBookmarkIndexMap(FeedItemType.FollowFeed, 3, 42));
            Assert.Equal(3, DBAdapter.GetBookmarkIndexMap(FeedItemType.FollowFeed, 42));
            Assert.Equal(-1, DBAdapter.GetBookmarkIndexMap(FeedItemType.General, 42));
            // The reset clears the FollowFeed entry, so its lookup returns -1 again.
            DBAdapter.ResetBookmarkIndexMap();
            Assert.Equal(-1, DBAdapter.GetBookmarkIndexMap(FeedItemType.FollowFeed, 42));
            // For General item 9 the call throws, where for item 3 it returned -1.
            Assert.Throws<InvalidOperationException>(() => DBAdapter.SetBookmarkIndexMap(FeedItemType.General, 9, 42));
        }
    }
}
