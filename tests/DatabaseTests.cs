/*
 * Checks the database that Reader.Start leaves behind and how CreateVerifyDatabase treats an
 * existing file. The first test reads the subscribed feeds, the followed feeds and the nine tiles.
 * The second makes a fresh temporary file and writes a Config row, which survives an unforced call
 * and is gone after a forced one.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Prime.DataLayer.Engine;
using Prime.DataLayerPCL.Storage;
using Xunit;

namespace Prime.Tests
{
    public class DatabaseTests
    {
        [Fact]
        public void CreatedDatabaseHoldsCatalogueSubscriptionsTilesAndFollows()
        {
            Reader.Start();

            IEnumerable<FeedsRow> subscribed = (IEnumerable<FeedsRow>)DBAdapter.GetSubsListWithCount();
            // The -1 and 0 rows head the list, and FeedTableTests shows they stay after
            // UnSubscribeAll.
            Assert.Equal(new[] { -1, 0, 10, 14, 16, 33, 40, 224, 230, 233, 500, 585, 2500, 2510 }, subscribed.Select(Row => Row.FeedID));
            Assert.Contains(((IEnumerable<FeedsRow>)DBAdapter.GetAllFeedsList()), Row => Row.FeedID == 2570 && !Row.IsSubscribed);

            IEnumerable<FollowingFeedsRow> follows = (IEnumerable<FollowingFeedsRow>)DBAdapter.GetFollowFeedsListWithCount();
            Assert.Equal(new[] { 4998, 4999, 5000, 5001, 5002, 5003, 5004, 5005 }, follows.Select(Row => Row.FeedID));
            Assert.Equal("#cats", follows.Single(Row => Row.FeedID == 5000).AuthorID);

            // There are nine tiles, 0 to 8, and a new database is expected to answer -1 for each.
            for (int tile = 0; tile < 9; tile++)
            {
                Assert.Equal(-1, DBAdapter.SetBookmarkIndexMap(FeedItemType.General, tile, -1));
            }
        }

        [Fact]
        public void CreateVerifyKeepsAnExistingFileUnlessForced()
        {
            string path = Path.Combine(Path.GetTempPath(), "prime-verify-" + System.Guid.NewGuid() + ".db");
            Assert.False(ReaderDataContext.DatabaseExists(path));
            Assert.True(ReaderDataContext.CreateVerifyDatabase(path));
            // Opened without a path, the context reaches the file the last CreateVerifyDatabase
            // call set up, as the counts below show.
            using (ReaderDataContext db = new ReaderDataContext())
            {
                db.Insert(new ConfigRow { SettingID = "k", Value = "v" });
            }

            Assert.True(ReaderDataContext.CreateVerifyDatabase(path));
            using (ReaderDataContext db = new ReaderDataContext())
            {
                Assert.Equal(1, db.Config.Count());
            }

            Assert.True(ReaderDataContext.CreateVerifyDatabase(path, true));
            using (ReaderDataContext db = new ReaderDataContext())
            {
                Assert.Equal(0, db.Config.Count());
            }

            Assert.True(ReaderDataContext.DeleteDatabase(path));
            Assert.False(ReaderDataContext.DatabaseExists(path));
        }
    }
}
