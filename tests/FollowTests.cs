/*
 * Covers DBAdapter's following of user feeds: starting and stopping a follow, looking it up,
 * listing and bookmarking its items, purging old ones, marking them viewed, and the cap on how
 * many follows exist. Follow rows get their own IDs, which StartFollowing returns and writes back
 * into the Feed. The aggregate all-following and bookmarked-following rows are read through the
 * same detail and list calls as a single follow.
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
    public class FollowTests
    {
        /// <summary>
        /// Builds an Instagram user feed from the publisher's own URI and format without fetching
        /// it, so each follow made from it holds no items.
        /// </summary>
        private static Feed UserFeed(string AuthorID)
        {
            PubInstagram instagram = (PubInstagram)PublisherFactory.GetPublisher(PublisherTypes.Pub_Instagram);
            // StartFollowing replaces TEMPFEEDID with the follow's own ID, as the first test's
            // check of jane.ID shows.
            return new Feed(AuthorID + "-" + instagram.Name, instagram.GetRSSFeedUri(AuthorID), FollowFeedList.TEMPFEEDID, instagram.GetFeedFormat(), instagram.PublisherType, AuthorID, AuthorID.ToUpper())
            {
                FeedType = FeedTypes.FT_User
            };
        }

        [Fact]
        public void FollowLoadListBookmarkPurgeAndStop()
        {
            Reader.Start();
            using (FeedServer server = new FeedServer())
            {
                server.Documents["jane"] = Documents.Atom("one", "two", "three", "four");
                // The feed is declared RSS although the document is Atom; the format is expected
                // to be told from the document.
                Feed jane = new Feed("jane-Instagram", server.UriOf("jane"), FollowFeedList.TEMPFEEDID, FeedFormat.RSS, PublisherTypes.Pub_Instagram, "jane", "Jane") { FeedType = FeedTypes.FT_User };
                Assert.True(jane.RefreshFeed(Reader.Month, default, 50));

                // In a fresh database the first new follow is expected to get ID 5006.
                Assert.Equal(5006, DBAdapter.StartFollowing(jane, Reader.Month, 50, false));
                Assert.Equal(5006, jane.ID);
                Assert.True(DBAdapter.IsFollowing(jane));
                // Following the same feed again returns -999 and adds no row.
                Assert.Equal(-999, DBAdapter.StartFollowing(jane, Reader.Month, 50, false));
                Assert.Equal(5006, DBAdapter.GetFollowingFeedRow(PublisherTypes.Pub_Instagram, "jane").FeedID);
                // Rows are found by publisher and author together, so the same author under
                // another publisher is not found.
                Assert.Null(DBAdapter.GetFollowingFeedRow(PublisherTypes.Pub_Pinterest, "jane"));
                Assert.Contains((IEnumerable<FollowingFeedsRow>)DBAdapter.GetAllFollowFeedsList(), Row => Row.FeedID == 5006);
                Assert.Equal(4, DBAdapter.GetFollowFeedDetails(5006).NewItemCount);
                // The all-following row counts only jane's four items, since the starter follows
                // hold none.
                Assert.Equal(4, DBAdapter.GetFollowFeedDetails(FollowFeedList.ALLFOLLOWINGFEEDID).ItemCount);

                int total, unread;
                List<FeedItemsRowModel> items = DBAdapter.GetAllFollowFeedsItems(out total, out unread, Reader.Month, 5006);
                Assert.Equal(new[] { "one", "two", "three", "four" }, items.Select(Item => Item.Title));
                Assert.Equal("four", ((FollowingFeedItemsRow)DBAdapter.GetFollowItemDetails(items[3].FeedItemID)).Title);
                // The third argument acts as the bookmark limit (ItemTests shows a limit of 2
                // refusing a third bookmark), so 300 leaves room.
                Assert.True(DBAdapter.ChangeFollowBookMark(5006, items[3].FeedItemID, 300, true));
                Assert.Equal("four", DBAdapter.GetAllFollowFeedsItems(out total, out unread, Reader.Month, FollowFeedList.BOOKMARKEDFOLLOWINGFEEDID).Single().Title);

                // Items three and four are older than the cut-off; four is bookmarked and stays.
                DBAdapter.PurgeOldFollowItems(DateTime.Now.AddHours(-2.5));
                // Documents.Atom dates the entries 1 to 4 hours ago, so the 2.5-hour cut-off
                // removes only "three", leaving three items.
                Assert.Equal(new[] { "one", "two", "four" }, DBAdapter.GetAllFollowFeedsItems(out total, out unread, Reader.Month, 5006).Select(Item => Item.Title));
                Assert.Equal(3, DBAdapter.GetFollowFeedDetails(5006).ItemCount);

                DBAdapter.MarkAllFollowedAsViewed();
                DBAdapter.UpdateTotalFollowingFeedCount();
                Assert.Equal(0, DBAdapter.GetFollowFeedDetails(5006).NewItemCount);
                Assert.Equal(0, DBAdapter.GetFollowFeedDetails(FollowFeedList.ALLFOLLOWINGFEEDID).NewItemCount);

                DBAdapter.StopFollowing(jane);
                Assert.False(DBAdapter.IsFollowing(jane));
                // Stopping also removes jane's items from the all-following list, the bookmarked
                // "four" included.
                Assert.Empty(DBAdapter.GetAllFollowFeedsItems(out total, out unread, Reader.Month, FollowFeedList.ALLFOLLOWINGFEEDID));
            }
        }

        [Fact]
        public void FollowingStopsAtTheLimitAndTheBookmarkRowIsOnlyUnsubscribed()
        {
            Reader.Start();
            // The bookmark row and the six starter follows take seven places.
            for (int index = 7; index < AppSettings.MaxFollowings; index++)
            {
                // Places 0 to 6 are already taken, so adding indexes 7 to MaxFollowings − 1 fills
                // every place. Each new follow is expected to get an ID of 5006 or above.
                Assert.True(DBAdapter.StartFollowing(UserFeed("user" + index), Reader.Month, 50, false) >= 5006);
            }
            // With every place taken, StartFollowing returns -1.
            Assert.Equal(-1, DBAdapter.StartFollowing(UserFeed("onemore"), Reader.Month, 50, false));

            Feed bookmarks = UserFeed("bookmarks");
            bookmarks.ID = FollowFeedList.BOOKMARKEDFOLLOWINGFEEDID;
            // StopFollowing on the bookmark row's ID is expected only to clear IsSubscribed,
            // leaving the row in place for StartFollowingBookmark to re-subscribe.
            DBAdapter.StopFollowing(bookmarks);
            Assert.False(DBAdapter.GetFollowFeedDetails(FollowFeedList.BOOKMARKEDFOLLOWINGFEEDID).IsSubscribed);
            DBAdapter.StartFollowingBookmark();
            Assert.True(DBAdapter.GetFollowFeedDetails(FollowFeedList.BOOKMARKEDFOLLOWINGFEEDID).IsSubscribed);
        }
    }
}
