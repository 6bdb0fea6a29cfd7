/*
 * Stores and reads an RSS reader's feeds and items in SQLite through ReaderDataContext, using two
 * parallel sets of tables: news feeds (Feeds, FeedItems, plus BookmarkMap and Config) and followed
 * author feeds (FollowingFeeds, FollowingFeedItems). Most methods open their own context in a
 * using block, so calls share nothing but the database; InitiateBookmarkMapTable,
 * InitiateFollowFeedTable and the follow-ID helpers write through a context passed in. Feed rows
 * carry stored counters (ItemCount, NewItemCount, BookmarkCount) that the write methods keep in
 * step, and special rows such as FeedList.ALLNEWSFEEDID, FeedList.BOOKMARKEDFEEDID and their
 * follow counterparts hold totals. A refresh runs UpdateFeedsInDB or UpdateFollowFeedsInDB, which
 * insert new items deduplicated by Link, trim each feed to its newest items, recount the feed row
 * and then recompute the aggregate row. List-returning reads copy rows out of the query so they
 * stay usable after the context is disposed.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Prime.DataLayerPCL.Storage;
using Prime.ReaderEngine;
using Prime.DataLayer.RowModels;
using SQLite;

namespace Prime.DataLayer.Engine
{
    /// <summary>
    /// The class has to be static and non-nested because ToList2 is declared as an extension
    /// method, which C# only allows in such a class.
    /// </summary>
    public static class DBAdapter
    {
        /// <summary>
        /// Config key whose value is compared with FeedList.THISLISTVERSION in UpdateFeedTable;
        /// InitiateFeedTable writes it, and UpdateFeedTable reads it with First, so that row must
        /// exist before any update runs.
        /// </summary>
        const string LISTVERSIONSETTING = "LISTVERSION";


        /// <summary>
        /// Subscribing only flips the flag and zeroes the row's counters through
        /// ChangeSubscribedStatus; items arrive on a later UpdateFeedsInDB call.
        /// </summary>
        public static void SubscribeFeed(int FeedID)
        {
            ChangeSubscribedStatus(FeedID, true);

        }

        /// <summary>
        /// Batch form of SubscribeFeed; ChangeSubscribedStatuses applies all IDs inside one
        /// transaction.
        /// </summary>
        public static void SubscribeFeeds(int[] FeedID)
        {
            ChangeSubscribedStatuses(FeedID, true);

        }
        /// <summary>
        /// Creates the bookmark tile slots on the passed context, each empty (FeedItemID -1,
        /// SourceTable 0). SetBookmarkIndexMap reads a slot with Single, so each index is expected
        /// to exist exactly once.
        /// </summary>
        public static void InitiateBookmarkMapTable(ReaderDataContext FeedDB)
        {
            // The bound of 9 yields slots 0 through 8; ResetBookmarkIndexMap later clears these
            // rows back to -1 instead of deleting them.
            for (var index = 0; index < 9; index++)
            { 
                var aRow = new BookmarkMapRow { BookmarkIndex = index, SourceTable = 0, FeedItemID = -1 };
                FeedDB.Insert(aRow);
            }
        }
        
        /// <summary>
        /// Seeds the Feeds table with one unsubscribed, zero-count row per feed in the list, then
        /// records the list version. The rows are written through the context opened inside this
        /// method.
        /// </summary>
        public static void InitiateFeedTable(FeedList feedList, ReaderDataContext FeedDB)
        {
            using (var db = new ReaderDataContext())
            {
                foreach (Feed aFeed in feedList.RssFeedCollection.Values)
                {
                    // LastUpdatedTimeStamp null marks the feed as never fetched;
                    // ChangeSubscribedStatus and DeleteAllItemsInCache put it back to null the
                    // same way.
                    var aRow = new FeedsRow { FeedID = aFeed.ID, FeedName = aFeed.FeedName, IsSubscribed = false, ItemCount = 0, NewItemCount = 0, LastUpdatedTimeStamp = null };
                    db.Insert(aRow);
                }
                // Storing the version here is what lets UpdateFeedTable find a LISTVERSION row and
                // skip reconciliation until THISLISTVERSION changes.
                var configRow = new ConfigRow { SettingID = LISTVERSIONSETTING, Value = FeedList.THISLISTVERSION };
                db.Insert(configRow);
                
            }
        }


        /// <summary>
        /// Reconciles the Feeds table with a new feed list, but only when the stored list version
        /// differs from FeedList.THISLISTVERSION: known feeds are renamed in place, new ones
        /// inserted unsubscribed, and positive-ID rows missing from the list deleted along with
        /// their items. Everything happens inside one transaction.
        /// </summary>
        public static void UpdateFeedTable(FeedList FeedListParam)
        {
            // if new list then add and remove the old one
            using (var db = new ReaderDataContext())
            {
                db.BeginTransaction();
                // First throws InvalidOperationException when no LISTVERSION row exists, so
                // InitiateFeedTable must have run on this database beforehand.
                if (db.Config.Where(theConfig => theConfig.SettingID == LISTVERSIONSETTING).Select(theConfig => theConfig.Value).First() != FeedList.THISLISTVERSION)
                {
                    // Declared as IEnumerable, so the Where/First below filters in memory, and
                    // each lookup enumerates the deferred query again rather than reusing one
                    // snapshot.
                    IEnumerable<FeedsRow> userFeeds = db.Feeds.Select(theFeeds => theFeeds);

                    foreach (Feed aFeed in FeedListParam.RssFeedCollection.Values)
                    {
                        FeedsRow UserFeed;

                        // First throws InvalidOperationException when the feed has no row yet; the
                        // catch turns that into null, which selects the insert branch.
                        try
                        {
                            UserFeed = userFeeds.Where(theFeeds => theFeeds.FeedID == aFeed.ID).First();
                        }
                        catch (InvalidOperationException)
                        {

                            UserFeed = null;
                        }

                        if (UserFeed != null)
                        {
                            //This next line is here so that i don't have to preserve items too
                            UserFeed.FeedName = aFeed.FeedName;
                            // Only FeedName changes; FeedID, IsSubscribed and the counters stay,
                            // so item rows linked by SourceID remain attached to the renamed feed.
                            db.Update(UserFeed);
                        }
                        else
                        {
                            // Same shape as the rows InitiateFeedTable writes: unsubscribed, zero
                            // counts, never updated.
                            var aRow = new FeedsRow { FeedID = aFeed.ID, FeedName = aFeed.FeedName, IsSubscribed = false, ItemCount = 0, NewItemCount = 0, LastUpdatedTimeStamp = null };
                            db.Insert(aRow);
                        }
                    }

                    // GetAllFeedsList returns a List copied out of its own context, cast back from
                    // object, so deleting rows below doesn't disturb this loop.
                    foreach (FeedsRow dbFeedRow in (IEnumerable<FeedsRow>)GetAllFeedsList())
                    {
                        // Rows with an ID of 0 or below are never deleted here, whether or not the
                        // new list contains them.
                        if (dbFeedRow.FeedID > 0)
                        {
                            Feed topCheck = null;
                            try
                            {
                                // First throws when the list has no feed with this ID; the empty
                                // catch leaves topCheck null, which marks the row for removal.
                                topCheck = FeedListParam.RssFeedCollection.Values.Where(theFeed => theFeed.ID == dbFeedRow.FeedID).First();
                            }
                            catch (InvalidOperationException)
                            {
                            }

                            if (topCheck == null)
                            {
                                // No IsBookmarked filter applies, so bookmarked items of the
                                // removed feed are deleted as well.
                                var filteredFeedsItemRows = db.FeedItems.Where(feedsItemTab => feedsItemTab.SourceID == dbFeedRow.FeedID);
                                var filteredFeedsRow = db.Feeds.Where(feedsTab => feedsTab.FeedID == dbFeedRow.FeedID);

                                // Items go before their feed row, both inside the same
                                // transaction.
                                db.DeleteItems(filteredFeedsItemRows);
                                db.DeleteItems(filteredFeedsRow);

                            }
                        }
                    }

                    // Writing THISLISTVERSION makes the next call skip the whole reconciliation
                    // block.
                    var configRow = db.Config.Where(theConfig => theConfig.SettingID == LISTVERSIONSETTING).First();

                    configRow.Value = FeedList.THISLISTVERSION;
                    db.Update(configRow);
                   
                }
                // Commit runs whether or not the versions differed; when they matched, the
                // transaction holds no writes.
                db.Commit();

            }
        }

        /// <summary>
        /// Recomputes the ALLNEWSFEEDID row from the items of subscribed feeds with a positive ID.
        /// Only the Previewed column is selected, and both counts are taken in memory. For example,
        /// subscribed feeds holding 10, 5 and 0 items with 4 unpreviewed give ItemCount 15 and
        /// NewItemCount 4.
        /// </summary>
        public static void UpdateTotalFeedCount2()
        {
            using (var db = new ReaderDataContext())
            {

                // The bound parameter 0 turns the condition into F.FeedID > 0, leaving out the
                // rows at 0 and below.
                var total = db.DB.Query<FeedItemsRow>("select FI.Previewed from FeedItemsRow FI inner join FeedsRow F on FI.SourceID == F.FeedID WHERE F.IsSubscribed == 1 AND F.FeedID > ?",0);
                // The casts to short keep only the low 16 bits, so more than 32767 items would
                // come out negative.
                short totalFeedItems = (short)total.Count;
                short totalUnreadFeedItems = (short)total.Where(aMember => aMember.Previewed == false).Count();
                // Single throws if the ALLNEWSFEEDID row is missing or duplicated.
                var allItemsRow = db.Feeds.Where(feedTab => feedTab.FeedID == FeedList.ALLNEWSFEEDID).Single();
                allItemsRow.LastUpdatedTimeStamp = null;
                allItemsRow.ItemCount = totalFeedItems;
                allItemsRow.NewItemCount = totalUnreadFeedItems;
                db.Update(allItemsRow);
            }

        }


        //this "mark as read"
        public static void MarkAllAsViewed()
        {
            // Flags every news item as previewed, including items of unsubscribed feeds, and
            // zeroes NewItemCount on Feeds rows with FeedID 5 or more; rows below 5 keep their
            // stored NewItemCount. All updates share one transaction.
            using (var db = new ReaderDataContext())
            {
                db.BeginTransaction();
                // Each row is updated on its own, so the cost grows with the whole FeedItems
                // table.
                var feedItemsTab = from feedsItemTab in db.FeedItems select feedsItemTab;
                foreach (FeedItemsRow feedItemRow in feedItemsTab)
                {
                    feedItemRow.Previewed = true;
                    db.Update(feedItemRow);
                }
                var feedsRows = from feedsTab in db.Feeds where feedsTab.FeedID >= 5 select feedsTab;
                foreach (FeedsRow feedsRow in feedsRows)
                {
                    feedsRow.NewItemCount = 0;
                    db.Update(feedsRow);
                }

                db.Commit();
            }
        }

        /// <summary>
        /// Removes one feed row and every item whose SourceID matches it, bookmarked ones included.
        /// The queries are deferred, so although they are built first, they run inside the
        /// transaction; aggregate counts are not recomputed here.
        /// </summary>
        public static void DeleteFeedAndItems(int FeedID)
        {
            using (var db = new ReaderDataContext())
            {

                var FeedItemTab = from feedsItemTab in db.FeedItems where feedsItemTab.SourceID == FeedID select feedsItemTab;
                var FeedsTab = from feedsTab in db.Feeds where feedsTab.FeedID == FeedID select feedsTab;
                 db.BeginTransaction();
                db.DeleteItems(FeedItemTab);
                db.DeleteItems(FeedsTab);
                 db.Commit();
            }
        }

        /// <summary>
        /// Clears the item cache of both table sets, keeping only bookmarked items, then rewrites
        /// every feed counter to match what remains. Since only bookmarks survive, each feed's
        /// ItemCount becomes its BookmarkCount and the aggregate row gets their sum; all of it
        /// commits as one transaction.
        /// </summary>
        public static void DeleteAllItemsInCache()
        {
            using (var db = new ReaderDataContext())
            {
                // Deferred queries, so they select the rows only when DeleteItems runs them after
                // BeginTransaction.
                var FeedItemTab = from feedsItemTab in db.FeedItems where feedsItemTab.IsBookmarked == false select feedsItemTab;
                
                var FollowingFeedItemTab = from followFeedsItemTab in db.FollowingFeedItems where followFeedsItemTab.IsBookmarked == false select followFeedsItemTab;
                db.BeginTransaction();
                db.DeleteItems(FeedItemTab);
                db.DeleteItems(FollowingFeedItemTab);
                // Row 0 keeps its bookmark total, since the bookmarked items stay.
                var FeedsTab = from feedTab in db.Feeds where feedTab.FeedID > 0 select feedTab;
                int CountTotal = 0;
                foreach (var FeedRow in FeedsTab)
                {
                    FeedRow.LastUpdatedTimeStamp = null;
                    FeedRow.LatestItemTimeStamp = null;
                    // Relies on BookmarkCount matching the bookmarked items kept, which
                    // ChangeBookMark and UnBookMarkAll maintain. For example, feeds with
                    // BookmarkCount 2 and 3 end with ItemCount 2 and 3, and CountTotal 5 goes to
                    // the ALLNEWSFEEDID row.
                    FeedRow.ItemCount = FeedRow.BookmarkCount;
                    CountTotal += FeedRow.BookmarkCount;
                    FeedRow.NewItemCount = 0;
                    db.Update(FeedRow);
                }


                // Iterating the matches instead of calling Single means a missing aggregate row is
                // simply not updated rather than throwing.
                var allItemsRow = from feedTab in db.Feeds where feedTab.FeedID == FeedList.ALLNEWSFEEDID select feedTab;
                foreach (var allitemsRow in allItemsRow)
                {
                    allitemsRow.LastUpdatedTimeStamp = null;
                    allitemsRow.LatestItemTimeStamp = null;
                    allitemsRow.ItemCount = CountTotal;
                    allitemsRow.NewItemCount = 0;
                    db.Update(allitemsRow);
                }

                // GetNextFollowingFeedID hands out IDs from SEEDFOLLOWINGFEEDID upward, so this
                // bound picks the generated follow feeds.
                var FollowFeedsTab = from feedTab in db.FollowingFeeds where feedTab.FeedID >= FollowFeedList.SEEDFOLLOWINGFEEDID select feedTab;

                // Resetting keeps news bookmarks out of the follow total.
                CountTotal = 0;

                foreach (var FeedRow in FollowFeedsTab)
                {
                    // Follow rows store DateTime.MinValue.Ticks, which is 0, where news rows use
                    // null for "never".
                    FeedRow.LastUpdatedTimeStamp = DateTime.MinValue.Ticks;
                    FeedRow.LatestItemTimeStamp = DateTime.MinValue.Ticks;
                    FeedRow.ItemCount = FeedRow.BookmarkCount;
                    CountTotal += FeedRow.BookmarkCount;
                    FeedRow.NewItemCount = 0;
                    db.Update(FeedRow);
                }

                var allFollowItemsRow = from feedTab in db.FollowingFeeds where feedTab.FeedID == FollowFeedList.ALLFOLLOWINGFEEDID select feedTab;
                foreach (var allitemsRow in allFollowItemsRow)
                {
                    allitemsRow.LastUpdatedTimeStamp = DateTime.MinValue.Ticks;
                    allitemsRow.LatestItemTimeStamp = DateTime.MinValue.Ticks;
                    allitemsRow.ItemCount = CountTotal;
                    allitemsRow.NewItemCount = 0;
                    db.Update(allitemsRow);
                }

                db.Commit();
            }
        }

        /// <summary>
        /// First throws if the feed has no row. Null means the feed was never fetched, or was reset
        /// by a subscription change or cache clear.
        /// </summary>
        public static Int64? GetLastUpdatedTimeStamp(Feed TheFeed)
        {
            using (var db = new ReaderDataContext())
            {
                return (from feedsTab in db.Feeds where feedsTab.FeedID == TheFeed.ID select feedsTab.LastUpdatedTimeStamp).First();
            }
        }

        /// <summary>
        /// Only flips IsSubscribed on subscribed rows with FeedID above 5. Unlike
        /// ChangeSubscribedStatus, it neither deletes items nor resets counters.
        /// </summary>
        public static void UnSubscribeAll()
        {
            using (var db = new ReaderDataContext())
            {
                db.BeginTransaction();
                var userFeeds = from feedsTab in db.Feeds where feedsTab.FeedID > 5 && feedsTab.IsSubscribed == true select feedsTab;

                foreach (FeedsRow userFeed in userFeeds)
                {
                    userFeed.IsSubscribed = false;
                    db.Update(userFeed);

                }
                db.Commit();

            }
        }

        /// <summary>
        /// Points a bookmark tile slot at an item and returns the FeedItemID it held before, -1 for
        /// an empty slot. For example, slot 3 holding item 42, set to item 57, returns 42 and now
        /// stores 57 with SourceTable set from FeedSourceType.
        /// </summary>
        public static int SetBookmarkIndexMap(FeedItemType FeedSourceType, int TileIndexToSet, int FeedItemID)
        {
            using (var db = new ReaderDataContext())
            {
                var oldFeedItemID = -1;
                // Single throws when the slot index doesn't exist or appears more than once, so
                // TileIndexToSet must be one of the slots InitiateBookmarkMapTable created.
                var aMapRow = (from BMMaps in db.BookmarkMap where BMMaps.BookmarkIndex == TileIndexToSet select BMMaps).Single();
                if (aMapRow != null)
                {
                    oldFeedItemID = aMapRow.FeedItemID;
                    aMapRow.FeedItemID = FeedItemID;
                    aMapRow.SourceTable = (short)FeedSourceType;
                    db.Update(aMapRow);
                }
                return oldFeedItemID;
            }
        }

        /// <summary>
        /// Finds the tile slot showing an item, matching both FeedItemID and source table, since
        /// news and follow item IDs come from separate tables. Returns the slot index, or -1 when
        /// no slot holds that item.
        /// </summary>
        public static int GetBookmarkIndexMap(FeedItemType FeedSourceType, int FeedItemID)
        {
            using (var db = new ReaderDataContext())
            {
                var results = from BMMaps in db.BookmarkMap where (BMMaps.FeedItemID == FeedItemID & BMMaps.SourceTable == (short)FeedSourceType) select BMMaps;
                BookmarkMapRow aMapRow = null;
                // Count runs before First so an absent match yields -1 instead of the exception
                // First would throw.
                if (results.Count() > 0)
                {
                    aMapRow = results.First();
                }
                if (aMapRow != null)
                {
                    return aMapRow.BookmarkIndex;
                }
                else
                {
                    return -1;
                }
            }
        }

        /// <summary>
        /// Empties every slot by setting FeedItemID to -1 inside one transaction; rows and
        /// SourceTable values stay.
        /// </summary>
        public static void ResetBookmarkIndexMap()
        {
            using (var db = new ReaderDataContext())
            {
                db.BeginTransaction();
                var BMMaps = from ABMMap in db.BookmarkMap select ABMMap;
                foreach (var BMMap in BMMaps)
                {
                    BMMap.FeedItemID = -1;
                    db.Update(BMMap);
                }
                db.Commit();
            }
        }

        /// <summary>
        /// Applies one subscription state to many feeds inside one transaction. Single throws for
        /// an unknown or duplicated ID, which stops the loop before Commit. A repeated ID is read
        /// again after its update, finds the flag already set and is skipped.
        /// </summary>
        public static void ChangeSubscribedStatuses(int[] FeedIDs, bool IsSubscribed)
        {
            using (var db = new ReaderDataContext())
            {
                db.BeginTransaction();
                foreach (var feedID in FeedIDs)
                {
                    var feed = db.Feeds.Where(feedsTab => feedsTab.FeedID == feedID).Single();
                    // Only a real change touches the row, so re-subscribing an already subscribed
                    // feed keeps its items and counts.
                    if (feed.IsSubscribed != IsSubscribed)
                    {
                        feed.IsSubscribed = IsSubscribed;
                        if (!IsSubscribed)
                        {
                            // All items of the feed go on unsubscribe, bookmarked ones included,
                            // since no IsBookmarked filter applies.
                            var FeedItemTab = from feedsItemTab in db.FeedItems where feedsItemTab.SourceID == feedID select feedsItemTab;

                            db.DeleteItems(FeedItemTab);
                        }
                        // Clearing the timestamp and counts makes the feed look never fetched; the
                        // ALLNEWSFEEDID total is not recomputed here.
                        feed.LastUpdatedTimeStamp = null;
                        feed.NewItemCount = 0;
                        feed.ItemCount = 0;
                        db.Update(feed);

                    }
                }
                db.Commit();
            }
        }
        /// <summary>
        /// Single-feed form of ChangeSubscribedStatuses with the same rules: nothing changes when
        /// the flag already matches, and unsubscribing deletes all of the feed's items.
        /// </summary>
        public static void ChangeSubscribedStatus(int FeedID, bool IsSubscribed)
        {
            using (var db = new ReaderDataContext())
            {
                var feed = db.Feeds.Where(feedsTab => feedsTab.FeedID == FeedID).Single();
                if (feed.IsSubscribed != IsSubscribed)
                {
                    feed.IsSubscribed = IsSubscribed;
                    if (!IsSubscribed)
                    {
                        var FeedItemTab = from feedsItemTab in db.FeedItems where feedsItemTab.SourceID == FeedID select feedsItemTab;

                        db.DeleteItems(FeedItemTab);
                    }
                    feed.LastUpdatedTimeStamp = null;
                    feed.NewItemCount = 0;
                    feed.ItemCount = 0;
                    db.Update(feed);
                    db.Commit();

                }
            }
        }

        /// <summary>
        /// Deletes non-bookmarked news items that either belong to an unsubscribed feed or were
        /// published before CutOffDate. The inner join means items whose SourceID has no feed row
        /// are not matched; feed counters are not recomputed here.
        /// </summary>
        public static void PurgeUnsubscribedAndOldItems(DateTime CutOffDate)
        {
            using (var db = new ReaderDataContext())
            {
                db.BeginTransaction();
                var filteredFeedsItemRows = (from feedItemsTab in db.FeedItems join feedsTab in db.Feeds on feedItemsTab.SourceID equals feedsTab.FeedID
                                            where (((feedsTab.IsSubscribed == false)||(feedItemsTab.Published < CutOffDate)) && (feedItemsTab.IsBookmarked == false)) 
                                             select feedItemsTab);
                
                db.DeleteItems(filteredFeedsItemRows);
                db.Commit();
            }


        }

        /// <summary>
        /// Single throws when the feed row is missing or duplicated.
        /// </summary>
        public static bool GetIsSubscribed(int FeedId)
        {
            using (var DB = new ReaderDataContext())
            {
                return (from feedsTab in DB.Feeds where feedsTab.FeedID == FeedId select feedsTab.IsSubscribed).Single();
            }
        }

        /// <summary>
        /// Refreshes one news feed in three steps. It first inserts fetched items that are new by
        /// Link and not older than PurgeDate, then trims the feed's non-bookmarked items to the
        /// newest MaxItemsPerFeed, and then recounts the feed row. Once the context is closed it
        /// recomputes the ALLNEWSFEEDID total. It returns the feed's unpreviewed count, not the
        /// number of items inserted.
        /// </summary>
        public static int UpdateFeedsInDB(Feed FeedToUpdate, DateTime PurgeDate, short MaxItemsPerFeed, bool TryKeepNewCount)
        {
            int itemsAdded = 0;
            short totalNewItems = 0;

            using (var db = new ReaderDataContext())
            {
                // With no fetched items the insert step is skipped, but trimming and recounting
                // still run.
                if (FeedToUpdate.FeedItems != null)
                {

                    db.BeginTransaction();
                    // The query is deferred, so each Any below reads the stored links again,
                    // including ones inserted earlier in this loop; an item repeated within one
                    // batch is stored once.
                    IEnumerable<string> feedItemRow = from feedTab in db.FeedItems where feedTab.SourceID == FeedToUpdate.ID select feedTab.Link;


                    foreach (FeedItem aItem in FeedToUpdate.FeedItems)
                    {
                        // Items older than PurgeDate are never stored.
                        if ((aItem.Published >= PurgeDate))
                        {
                            if (feedItemRow.Where(selectedFeed => selectedFeed == aItem.Link).Any() == false)
                            {
                                // Description processing is paid only for items that will actually
                                // be inserted.
                                if (!aItem.IsItemDescriptionProcessed)
                                {
                                    aItem.ProcessDescription();
                                }

                                FeedItemsRow newFeedRow = new FeedItemsRow()
                                {
                                    ID = aItem.ID,
                                    Author = aItem.Author,
                                    SourceFeedName = FeedToUpdate.FeedName,
                                    PlainTextDescription = aItem.PlainTextDescription,
                                    Published = aItem.Published,
                                    Title = aItem.Title,
                                    SourceID = aItem.SourceID,
                                    ImageUrl = aItem.ImageUrl,
                                    IsBookmarked = false,
                                    Previewed = false,
                                    AuthorID = aItem.AuthorID,
                                    PublisherType = (int)aItem.Publisher.PublisherType,
                                    Link = aItem.Link
                                };

                                itemsAdded++;

                                db.Insert(newFeedRow);
                                // Counts insertions, not items seen, so old or duplicate items
                                // don't use up the limit. With a MaxItemsPerFeed of 0 the check
                                // never matches: every new item goes in and the trim below removes
                                // it again.
                                if (itemsAdded == MaxItemsPerFeed)
                                {
                                    break;
                                }
                            }
                        }

                    }
                    
                    // Inserts commit on their own before the trim starts a second transaction.
                    db.Commit();
                }

                db.BeginTransaction();
                //feed cleanup
                var oldFeedsItemTab = db.FeedItems.Where(feedsItemTab =>feedsItemTab.SourceID == FeedToUpdate.ID && feedsItemTab.IsBookmarked == false).OrderByDescending(feedsItemTab => feedsItemTab.Published).Skip(MaxItemsPerFeed);
                // Running the query once here skips DeleteItems when nothing lies beyond the
                // limit.
                if (oldFeedsItemTab.AsEnumerable().Count() > 0)
                {
                    db.DeleteItems(oldFeedsItemTab);
                }
                db.Commit();

                // Counted after the trim and including bookmarked items; continuing the example,
                // 53 rows with 10 unpreviewed store ItemCount 53 and NewItemCount 10.
                var feedItemCount = (short)db.FeedItems.Where(feedItemsTab => feedItemsTab.SourceID == FeedToUpdate.ID).Count();
                totalNewItems = (short)db.FeedItems.Where(feedItemsTab => feedItemsTab.SourceID == FeedToUpdate.ID && feedItemsTab.Previewed == false).Count();

                //and update the FeedTab

                var feedSTab = db.Feeds.Where(feedTab => feedTab.FeedID == FeedToUpdate.ID).Single();
                // Copies the feed object's nullable timestamp as is, so a null value marks the
                // feed as never fetched again.
                feedSTab.LastUpdatedTimeStamp = FeedToUpdate.LastUpdatedTimeStamp;
                feedSTab.ItemCount = feedItemCount;
                feedSTab.NewItemCount = totalNewItems;
                // This update runs after the last Commit, outside any transaction.
                db.Update(feedSTab);
                

            }
            // Runs after the using block, on its own context, once this feed's counts are written.
            UpdateTotalFeedCount2();
            return totalNewItems;
        }



        /// <summary>
        /// Returns items with an image from subscribed feeds, newest first, as row models numbered
        /// by RowID.
        /// </summary>
        public static List<FeedItemsRowModel> GetImageGallery(int Count = 100)
        {
            using (var db = new ReaderDataContext())
            {
                var feedList = (from feedsItemTab in db.FeedItems
                                join feedsTab in db.Feeds on feedsItemTab.SourceID equals feedsTab.FeedID
                                where ((feedsItemTab.ImageUrl != null) && (feedsTab.IsSubscribed == true))
                                orderby feedsItemTab.Published descending
                                select new FeedItemsRowModel(feedsItemTab));
            


                int rowIDCounter = 0;
                List<FeedItemsRowModel> theResultingFeeds = feedList.ToList();
                // RowID is the position in the returned list: the newest item gets 0, the next 1,
                // and so on.
                theResultingFeeds.ForEach(p => p.RowID = rowIDCounter++);

                return theResultingFeeds;

            }
        }

        public static object GetSubsListWithCount() // List<Feeds>
        {
            using (var db = new ReaderDataContext())
            {
                // FeedID >= -1 keeps rows from -1 upward; ordering by FeedID puts the lowest IDs
                // first, and each row is wrapped in FeedsRowModel. The result is a
                // List<FeedsRowModel> typed as object.
                var feedList = from feedsTab in db.Feeds where feedsTab.IsSubscribed == true && feedsTab.FeedID >=-1 orderby feedsTab.FeedID select new FeedsRowModel(feedsTab);

                return feedList.ToList();
            }
        }


        /// <summary>
        /// Copies a query into a List sized in advance. Count runs one query for the size and the
        /// foreach runs the select, so the table is read twice; if rows change in between, the list
        /// simply grows past its initial capacity.
        /// </summary>
        public static IEnumerable<T> ToList2<T>(this TableQuery<T> SqlLiteTableQuery)
        {


            List<T> newList = new List<T>(SqlLiteTableQuery.Count());
            
            foreach (T aRow in SqlLiteTableQuery)
            {
               newList.Add(aRow);
            }

            return newList;


        }

        /// <summary>
        /// Same copying as ToList2 without extension syntax. Returning the query itself would defer
        /// reading until after the caller's using block had disposed the context.
        /// </summary>
        public static IEnumerable<T> MapSQLiteResults<T>(TableQuery<T> SqlLiteTableQuery)
        {


           List<T> newList = new List<T>(SqlLiteTableQuery.Count());
            foreach (T aRow in SqlLiteTableQuery)
            {
                newList.Add(aRow);
            }
            return newList;
        }

        public static object GetAllFeedsList(int FromID, int ToID)
        {
            using (var db = new ReaderDataContext())
            {
                // Both bounds are inclusive, so FromID 1 and ToID 3 return the rows 1, 2 and 3 in
                // ID order.
                var feedsRows = db.Feeds.Where(feedsTab => (feedsTab.FeedID >= FromID) && (feedsTab.FeedID <= ToID)).OrderBy(feedsTab => feedsTab.FeedID);
                return MapSQLiteResults(feedsRows);
            }
        }

        public static object GetAllFeedsList()
        {
            using (var db = new ReaderDataContext())
            {
                // Returns every Feeds row, the special rows at 0 and below included, as a List
                // typed as object.
                return MapSQLiteResults(db.Feeds.OrderBy(feedsTab => feedsTab.FeedID));
            }
        }

        /// <summary>
        /// Pages through items. Any negative FeedID is treated as the all-items row -1. Without a
        /// search term, counts come from stored row -1. With a term, they are computed live over
        /// all cached items, subscribed or not.
        /// </summary>
        [Obsolete]
        public static List<FeedItemsRow> GetFeedsItems(int PageNumber, out int Total, out int NewItemsCount, DateTime CutOffDate, int FeedID, string SearchTerm = null, int PageSize = 10)
        {
            // A using declaration, so the context is disposed when the method returns, after the
            // ToList calls have read the rows.
            using var db = new ReaderDataContext();

            if (FeedID < 0)
            {

                if (SearchTerm == null)
                {
                    Total = (from feedsTab in db.Feeds where feedsTab.FeedID == FeedList.ALLNEWSFEEDID select feedsTab.ItemCount).First();
                    NewItemsCount = (from feedsTab in db.Feeds where feedsTab.FeedID == FeedList.ALLNEWSFEEDID select feedsTab.NewItemCount).First();

                    // Pages are zero-based: with PageSize 10, PageNumber 0 returns rows 0-9 and
                    // PageNumber 2 skips 20 rows. This branch neither joins on Feeds nor applies
                    // CutOffDate, so items of any feed appear.
                    return (from feedsItemTab in db.FeedItems orderby feedsItemTab.Published descending select feedsItemTab).Skip(PageNumber * PageSize).Take(PageSize).ToList();

                }
                else
                {
                    // The search branch runs three queries, two counts and the page, each with the
                    // same Title/PlainTextDescription match.
                    Total = (from feedsItemTab in db.FeedItems where feedsItemTab.Title.Contains(SearchTerm) || feedsItemTab.PlainTextDescription.Contains(SearchTerm) select feedsItemTab).Count();
                    NewItemsCount = (from feedsItemTab in db.FeedItems where feedsItemTab.Previewed == false && (feedsItemTab.Title.Contains(SearchTerm) || feedsItemTab.PlainTextDescription.Contains(SearchTerm)) select feedsItemTab).Count();
                    return (from feedsItemTab in db.FeedItems where feedsItemTab.Title.Contains(SearchTerm) || feedsItemTab.PlainTextDescription.Contains(SearchTerm) orderby feedsItemTab.Published descending select feedsItemTab).Skip(PageNumber * PageSize).Take(PageSize).ToList();

                }



            }
            else
            {
                // Total is the stored ItemCount, which CutOffDate does not limit, so it can be
                // larger than the number of items the pages reach.
                Total = (from feedsTab in db.Feeds where feedsTab.FeedID == FeedID select feedsTab.ItemCount).First();
                // Sum over a single row gives its NewItemCount; First on the line above already
                // throws if the row is missing.
                NewItemsCount = (from feedsTab in db.Feeds where feedsTab.FeedID == FeedID select feedsTab.NewItemCount).Sum();

                return (from feedsItemTab in db.FeedItems where feedsItemTab.SourceID == FeedID && feedsItemTab.Published >= CutOffDate orderby feedsItemTab.Published descending select feedsItemTab).Skip(PageNumber * PageSize).Take(PageSize).ToList();
            }

        }

        /// <summary>
        /// Counts unpreviewed news items of subscribed feeds whose title or plain-text description
        /// contains SearchTerm; follow items are not included.
        /// </summary>
        public static int GetSearchCountBG(string SearchTerm)
        {
            using (var db = new ReaderDataContext())
            {

                    return ((from feedsItemTab in db.FeedItems
                             join feedsTab in db.Feeds on feedsItemTab.SourceID equals feedsTab.FeedID
                             where ((feedsItemTab.Previewed == false) &&
                             (feedsTab.IsSubscribed == true) &&
                             ((feedsItemTab.Title.Contains(SearchTerm)) ||
                             (feedsItemTab.PlainTextDescription.Contains(SearchTerm))))
                             select feedsItemTab.FeedItemID).Count());
            }
        }

        /// <summary>
        /// FeedID -1 returns every item of the subscribed feeds, FeedID 0 returns bookmarks, and
        /// any other ID returns that feed's items published on or after CutOffDate.
        /// </summary>
        [Obsolete]
        public static List<FeedItemsRowModel> GetAllFeedsItems2(out int Total, out int NewItemsCount, DateTime CutOffDate, int FeedID, string SearchTerm = null)
        {
            // The context stays open until the method returns, after each branch has copied its
            // results with ToList.
            using var db = new ReaderDataContext();

            // An exact comparison: other negative IDs fall through to the per-feed branch at the
            // end.
            if (FeedID == FeedList.ALLNEWSFEEDID)
            {

                if (SearchTerm == null)
                {
                    // Counts come from the stored aggregate row, while the list is built live from
                    // subscribed feeds, so the two agree only as far as UpdateTotalFeedCount2 kept
                    // the row current.
                    Total = (from feedsTab in db.Feeds where feedsTab.FeedID == FeedList.ALLNEWSFEEDID select feedsTab.ItemCount).First();
                    NewItemsCount = (from feedsTab in db.Feeds where feedsTab.FeedID == FeedList.ALLNEWSFEEDID select feedsTab.NewItemCount).First();

                    int rowIDCounter = 0;

                    // No paging and no CutOffDate: every item of every subscribed feed is
                    // returned.
                    var returnedFeedsItems = (from feedsItemTab in db.FeedItems
                                              join feedsTab in db.Feeds on feedsItemTab.SourceID equals feedsTab.FeedID
                                              where (feedsTab.IsSubscribed == true)
                                              orderby feedsItemTab.Published descending select new FeedItemsRowModel(feedsItemTab)).ToList();

                                             returnedFeedsItems.ForEach(p => p.RowID = rowIDCounter++);

                    return returnedFeedsItems;
                    
                }
                    
                else
                {

                    int rowIDCounter = 0;

                    var returnedFeedsItems2 = (from feedsItemTab in db.FeedItems
                                               join feedsTab in db.Feeds on feedsItemTab.SourceID equals feedsTab.FeedID
                                               where ((feedsTab.IsSubscribed == true) && (feedsItemTab.Title.Contains(SearchTerm) || feedsItemTab.PlainTextDescription.Contains(SearchTerm)))
                                               orderby feedsItemTab.Published descending
                                               select new FeedItemsRowModel(feedsItemTab)).ToList();

                    int newItemsCount = 0;

                    // RowID numbering and the unpreviewed count happen in the same pass over the
                    // list.
                    returnedFeedsItems2.ForEach(p => { p.RowID = rowIDCounter++; newItemsCount = p.Previewed == false ? newItemsCount+1 : newItemsCount; });

                    Total = returnedFeedsItems2.Count;

                    NewItemsCount = newItemsCount;

                    return returnedFeedsItems2;

                }

            }


            // Reached only when FeedID is not ALLNEWSFEEDID, because that branch always returns.
            if (FeedID == FeedList.BOOKMARKEDFEEDID)
            {
                Total = 0;
                NewItemsCount = 0;

                    int rowIDCounter = 0;

                // Only news items are read, and the inner join drops bookmarked items whose feed
                // row no longer exists; subscription is not checked.
                var bookmarkedItemsQuery = (from feedsItemTab in db.FeedItems
                                            join feedsTab in db.Feeds on feedsItemTab.SourceID equals feedsTab.FeedID
                                            where ((feedsItemTab.IsBookmarked == true))
                                            orderby feedsItemTab.Published descending
                                            select new FeedItemsRowModel(feedsItemTab));


                // Count and ToList each run the query, so Total and the list come from two
                // separate reads.
                Total = bookmarkedItemsQuery.Count();
                
                var bookmarkedItemsList = bookmarkedItemsQuery.ToList();
                int newItemsCount = 0;
                    bookmarkedItemsList.ForEach(p => { p.RowID = rowIDCounter++; newItemsCount = p.Previewed == false ? newItemsCount + 1 : newItemsCount; });
                NewItemsCount = newItemsCount;


                    return bookmarkedItemsList;
            }

            // Per-feed branch: Total is the stored ItemCount, while the list is limited to items
            // published on or after CutOffDate.
            Total = (from feedsTab in db.Feeds where feedsTab.FeedID == FeedID select feedsTab.ItemCount).First();
            NewItemsCount = (from feedsTab in db.Feeds where feedsTab.FeedID == FeedID select feedsTab.NewItemCount).Sum();

             int rowIDCounter2 = 0;
            

            var returnedFeedsItemsX = (from feedsItemTab in db.FeedItems where feedsItemTab.SourceID == FeedID &&  feedsItemTab.Published >= CutOffDate orderby feedsItemTab.Published descending select new FeedItemsRowModel(feedsItemTab)).ToList();

                returnedFeedsItemsX.ForEach(p => p.RowID = rowIDCounter2++);

            return returnedFeedsItemsX;

        }

        public static FeedItemsRowModel GetItemDetailsViewModel(int FeedItemID)
        {
            using (var db = new ReaderDataContext())
            {

                // First throws InvalidOperationException when no item has that ID.
                return (from feedsItemTab in db.FeedItems where feedsItemTab.FeedItemID == FeedItemID select new FeedItemsRowModel(feedsItemTab)).First();

            }
        }

        public static object GetItemDetails(int FeedItemID) // List<Feeds>
        {
            using (var db = new ReaderDataContext())
            {
                // Returns the raw FeedItemsRow typed as object; throws like the method above when
                // the ID is missing.
                return (from feedItemsTab in db.FeedItems where feedItemsTab.FeedItemID == FeedItemID select feedItemsTab).First();
            }
        }

        

        /// <summary>
        /// Sets or clears an item's bookmark and moves the bookmark row's ItemCount and the item's
        /// feed BookmarkCount by one, returning false without writing when adding would exceed
        /// MaxBookmarkedItems. For example, a limit of 5 with ItemCount already 5 refuses the
        /// bookmark. The counters move on every call regardless of the item's previous flag, so
        /// callers pass only real changes.
        /// </summary>
        public static bool ChangeBookMark(int FeedID, int FeedItemID, int MaxBookmarkedItems, bool isBookmarked)
        {
            using (var db = new ReaderDataContext())
            {

                var bookmarkFeedRow = db.Feeds.Where(feedIsTab => feedIsTab.FeedID == FeedList.BOOKMARKEDFEEDID).First();
                // The limit applies only when adding; removing a bookmark always goes through.
                if ((isBookmarked == true) && (bookmarkFeedRow.ItemCount >= MaxBookmarkedItems)) { return false;  }

                db.BeginTransaction();
                var feedItemToChange = db.FeedItems.Where(feedItemsTab => feedItemsTab.FeedItemID == FeedItemID).First();

                feedItemToChange.IsBookmarked = isBookmarked;
            
                bookmarkFeedRow.ItemCount = isBookmarked == true ? bookmarkFeedRow.ItemCount + 1 : bookmarkFeedRow.ItemCount - 1;
                // FeedID must be the item's own feed, since its BookmarkCount is what
                // DeleteAllItemsInCache later uses as the surviving item count.
                var thisFeed = db.Feeds.Where(feedIsTab => feedIsTab.FeedID == FeedID).First();
                if (isBookmarked == true) { thisFeed.BookmarkCount++; } else { thisFeed.BookmarkCount--;  }

                db.Update(bookmarkFeedRow);
                db.Update(feedItemToChange);
                db.Update(thisFeed);
                db.Commit();
                return true;

            }
        }


        /// <summary>
        /// Clears every news bookmark: items lose the flag, each Feeds row's BookmarkCount drops to
        /// 0, and the BOOKMARKEDFEEDID row's ItemCount is set to 0. Follow items are not touched.
        /// Returns how many items had been bookmarked.
        /// </summary>
        public static int UnBookMarkAll()
        {
            int totalToUnBookMark = 0;
            using (var db = new ReaderDataContext())
            {
                // ToList copies the rows first so they can be changed and written back in one
                // UpdateAll call.
                var bookmarkedItemsRows = (from feedsItem in db.FeedItems where feedsItem.IsBookmarked == true select feedsItem).ToList();
                totalToUnBookMark = bookmarkedItemsRows.Count();
                if (totalToUnBookMark > 0)
                {
                    foreach (var feedItem in bookmarkedItemsRows) { feedItem.IsBookmarked = false; }
                    db.UpdateAll(bookmarkedItemsRows);
                    
                }
                

               var subItemsWithBookMark = db.Feeds.Where(feedsRow => feedsRow.BookmarkCount > 0).ToList();

                if (subItemsWithBookMark.Count() > 0)
                {
                    foreach (var feedsRow in subItemsWithBookMark) { feedsRow.BookmarkCount = 0; }

                    db.UpdateAll(subItemsWithBookMark);
                }

                // First throws if the BOOKMARKEDFEEDID row is missing, after the updates above
                // have already been sent.
                var bookmarkFeedRow = db.Feeds.Where(feedsRow => feedsRow.FeedID == FeedList.BOOKMARKEDFEEDID).First();
                bookmarkFeedRow.ItemCount = 0;
                db.Update(bookmarkFeedRow);
                db.Commit();
            }
            return totalToUnBookMark;

            
        }



        //////////////////FOLLOW FUNCS//////////////////////////////

        public static object GetAllFollowFeedsList()
        {
            using (var db = new ReaderDataContext())
            {
                // Follow feeds with a positive ID, ordered by publisher type, copied into a List
                // typed as object.
                return MapSQLiteResults(db.FollowingFeeds.Where(followfeedsTab => followfeedsTab.FeedID > 0).OrderBy(followfeedsTab => followfeedsTab.PublisherType));
            }
        }
        
        public static object GetFollowFeedsListWithCount() // List<Feeds>
        {
            using (var db = new ReaderDataContext())
            {
                // Only subscribed follow feeds with a positive ID, in ID order; ToList2 copies
                // them before the context closes.
                return db.FollowingFeeds.Where(followfeedsTab => followfeedsTab.FeedID > 0 && followfeedsTab.IsSubscribed == true).OrderBy(followfeedsTab => followfeedsTab.FeedID).ToList2();
            }
        }

        /// <summary>
        /// The bookmarked follow row is only marked unsubscribed, so its row and items stay for
        /// StartFollowingBookmark to show again. Any other followed feed loses its row and all its
        /// items, bookmarked ones included. Totals are recomputed after the context closes.
        /// </summary>
        public static void StopFollowing(Feed FeedToUnsubscribe)
        {
            using (var db = new ReaderDataContext())
            {
                db.BeginTransaction();
                if (FeedToUnsubscribe.ID == FollowFeedList.BOOKMARKEDFOLLOWINGFEEDID) {
                    var bookMarkedFollow = db.FollowingFeeds.Where(feedsTab => feedsTab.FeedID == FeedToUnsubscribe.ID);
                    // Count before FirstOrDefault ensures updateFeed is not null when it is
                    // changed.
                    if(bookMarkedFollow.Count() > 0)
                    {
                        FollowingFeedsRow updateFeed = bookMarkedFollow.FirstOrDefault();
                        updateFeed.IsSubscribed = false;
                        db.Update(updateFeed);
                    }
                }
                else
                {
                    // Items are deleted before their feed row, inside the same transaction.
                    var filteredFollowFeedsItemRows = db.FollowingFeedItems.Where(feedsItemTab => feedsItemTab.SourceID == FeedToUnsubscribe.ID);
                    db.DeleteItems(filteredFollowFeedsItemRows);

                    var followFeedsTab = db.FollowingFeeds.Where(feedsTab => feedsTab.FeedID == FeedToUnsubscribe.ID);
                    db.DeleteItems(followFeedsTab);
                }
                db.Commit();
            }
            UpdateTotalFollowingFeedCount();
        }

        /// <summary>
        /// Deletes non-bookmarked follow items published before CutOffDate, then stores the count of
        /// the remaining items on each follow feed at 5000 and above.
        /// </summary>
        public static void PurgeOldFollowItems(DateTime CutOffDate)
        {
            using (var db = new ReaderDataContext())
            {
                // The delete commits before the recount starts its own transaction.
                db.BeginTransaction();
                var filteredFollowFeedsItemRows = from followFeedItemsTab in db.FollowingFeedItems where ((followFeedItemsTab.Published < CutOffDate) && (followFeedItemsTab.IsBookmarked == false)) select followFeedItemsTab;

                db.DeleteItems(filteredFollowFeedsItemRows);

                db.Commit();

                db.BeginTransaction();
                var followFeedsRows = db.FollowingFeeds.Where(followFeedsTab => followFeedsTab.FeedID >= FollowFeedList.SEEDFOLLOWINGFEEDID);

                foreach (var anitem in followFeedsRows)
                {
                   // One count query per follow feed; bookmarked items are counted, NewItemCount
                   // is not recomputed, and the ALLFOLLOWINGFEEDID row is not touched.
                   var ItemCount = db.FollowingFeedItems.Where(followFeedItemsTab => followFeedItemsTab.SourceID == anitem.FeedID).Count();
                    anitem.ItemCount = ItemCount;
                    db.Update(anitem);
                }
                
                db.Commit();
            }
        }

        public static void MarkAllFollowedAsViewed()
        {
            // Flags every follow item as previewed and zeroes NewItemCount on generated follow
            // feeds; the ALLFOLLOWINGFEEDID row keeps its count until
            // UpdateTotalFollowingFeedCount runs.
            using (var db = new ReaderDataContext())
            {
                var followFeedItemsTab = from followfeedsItemTab in db.FollowingFeedItems select followfeedsItemTab;
                foreach (var followFeedItemRow in followFeedItemsTab)
                {
                    followFeedItemRow.Previewed = true;
                    db.Update(followFeedItemRow);
                }
                var followFeedsRows = from followFeedsTab in db.FollowingFeeds where followFeedsTab.FeedID >= FollowFeedList.SEEDFOLLOWINGFEEDID select followFeedsTab;
                foreach (FollowingFeedsRow followFeedsRow in followFeedsRows)
                {
                    followFeedsRow.NewItemCount = 0;
                    db.Update(followFeedsRow);
                }

                db.Commit();
            }
        }

        /// <summary>
        /// Records SEEDFOLLOWINGFEEDID as the last issued follow ID, so the next
        /// GetNextFollowingFeedID call returns the seed plus one.
        /// </summary>
        static void InitLastFollowingFeedIDGeneratedSetting(ReaderDataContext FeedDB)
        {
            var aRow = new ConfigRow { SettingID = FollowFeedList.LASTFOLLOWINGFEEDIDSETTING, Value = FollowFeedList.SEEDFOLLOWINGFEEDID.ToString() };
            FeedDB.Insert(aRow);
        }

        /// <summary>
        /// Inserts the two fixed follow rows, the all-following total and the bookmark row, both
        /// subscribed with counters at 0 and timestamps at DateTime.MinValue.Ticks. The
        /// last-issued-ID setting is not created here; GetNextFollowingFeedID adds it on first use.
        /// </summary>
        public static void InitiateFollowFeedTable(ReaderDataContext FeedDB)
        {
            var aRow = new FollowingFeedsRow { FeedID = FollowFeedList.ALLFOLLOWINGFEEDID, FeedName = "<all following>", IsSubscribed = true, ItemCount = 0, LastUpdatedTimeStamp = DateTime.MinValue.Ticks , LatestItemTimeStamp = DateTime.MinValue.Ticks, NewItemCount = 0 };
            FeedDB.Insert(aRow);
            var bRow = new FollowingFeedsRow { FeedID = FollowFeedList.BOOKMARKEDFOLLOWINGFEEDID, FeedName = "<bookmarked>", IsSubscribed = true, ItemCount = 0, LastUpdatedTimeStamp = DateTime.MinValue.Ticks, LatestItemTimeStamp = DateTime.MinValue.Ticks, NewItemCount = 0 };

            FeedDB.Insert(bRow);
        }

        /// <summary>
        /// Same three cases as GetAllFeedsItems2 (all items, bookmarks, one feed), but the
        /// all-items branches use raw SQL, and a search also covers followed items.
        /// </summary>
        public static List<FeedItemsRowModel> GetAllFeedsItems3(out int Total, out int NewItemsCount, DateTime CutOffDate, int FeedID, string SearchTerm = null)
        {

            using (var db = new ReaderDataContext())
            {
                if (FeedID == FeedList.ALLNEWSFEEDID)
                {

                    if (SearchTerm == null)
                    {
                        Total = (from feedsTab in db.Feeds where feedsTab.FeedID == FeedList.ALLNEWSFEEDID select feedsTab.ItemCount).First();
                        NewItemsCount = (from feedsTab in db.Feeds where feedsTab.FeedID == FeedList.ALLNEWSFEEDID select feedsTab.NewItemCount).First();

                        int rowIDCounter = 0;

                        // FI.* maps onto FeedItemsRowModel by column name; the counts above come
                        // from the stored aggregate row, not from this list.
                        var returnedFeedsItems = db.DB.Query<FeedItemsRowModel>("select FI.* from FeedItemsRow  FI inner join                                              FeedsRow F  on  FI.SourceID ==  F.FeedID where  F.IsSubscribed == 1 order by FI.Published desc").ToList();
                        
                        returnedFeedsItems.ForEach(p => p.RowID = rowIDCounter++);

                        return returnedFeedsItems;
                        
                    }

                    else
                    {

                        int rowIDCounter = 0;

                        // The term goes in as a bound parameter, so it is never spliced into the
                        // SQL, but any % or _ inside it still acts as a LIKE wildcard; SQLite's
                        // LIKE ignores case for ASCII letters.
                        var likeTerm = "%" + SearchTerm + "%";


                        // The UNION adds matches from subscribed follow feeds to those of
                        // subscribed news feeds and drops rows that are identical in every column.
                        // It needs both item tables to yield the same number of columns from *,
                        // and the final order by Published sorts the combined result.
                        var returnedFeedsItems2 = db.DB.Query<FeedItemsRowModel>("select FI.* from FeedItemsRow FI inner join FeedsRow F  on FI.SourceID == F.FeedID where F.IsSubscribed == 1 and (FI.Title like ? or FI.PlainTextDescription like ?)  UNION select FFI.* from FollowingFeedItemsRow FFI inner join FollowingFeedsRow FF  on FFI.SourceID == FF.FeedID where FF.IsSubscribed == 1 and (FFI.Title like ? or FFI.PlainTextDescription like ?) order by  Published desc", likeTerm, likeTerm, likeTerm, likeTerm).ToList();

                        int newItemsCount = 0;

                        returnedFeedsItems2.ForEach(p => { p.RowID = rowIDCounter++; newItemsCount = p.Previewed == false ? newItemsCount + 1 : newItemsCount; });



                        // Total and NewItemsCount here cover news and follow matches together.
                        Total = returnedFeedsItems2.Count;
                        
                        NewItemsCount = newItemsCount;
                        return returnedFeedsItems2;

                    }



                }


                if (FeedID == FeedList.BOOKMARKEDFEEDID)
                {
                    Total = 0;
                    NewItemsCount = 0;

                    int rowIDCounter = 0;

                    // Same bookmark query as GetAllFeedsItems2: news items only, with the inner
                    // join dropping items whose feed row is gone.
                    var bookmarkedItemsQuery = (from feedsItemTab in db.FeedItems
                                                join feedsTab in db.Feeds on feedsItemTab.SourceID equals feedsTab.FeedID
                                                where ((feedsItemTab.IsBookmarked == true))
                                                orderby feedsItemTab.Published descending
                                                select new FeedItemsRowModel(feedsItemTab));


                    Total = bookmarkedItemsQuery.Count();
                    
                    var bookmarkedItemsList = bookmarkedItemsQuery.ToList();
                    int newItemsCount = 0;
                    bookmarkedItemsList.ForEach(p => { p.RowID = rowIDCounter++; newItemsCount = p.Previewed == false ? newItemsCount + 1 : newItemsCount; });

                    NewItemsCount = newItemsCount;


                    return bookmarkedItemsList;
                }
                else
                {
                    // Total is the stored ItemCount while the list is limited by CutOffDate; First
                    // throws for an unknown FeedID.
                    Total = db.Feeds.Where(feedsTab => feedsTab.FeedID == FeedID).Select(feedsTab => feedsTab.ItemCount).First();
                    NewItemsCount = (from feedsTab in db.Feeds where feedsTab.FeedID == FeedID select feedsTab.NewItemCount).Sum();
                    int rowIDCounter = 0;
                    var returnedFeedsItems = (from feedsItemTab in db.FeedItems where feedsItemTab.SourceID == FeedID && feedsItemTab.Published >= CutOffDate orderby feedsItemTab.Published descending select new FeedItemsRowModel(feedsItemTab)).ToList();
                    returnedFeedsItems.ForEach(p => p.RowID = rowIDCounter++);
                    return returnedFeedsItems;
                }
            }
        
        }

        /// <summary>
        /// Issues the next follow feed ID from the Config setting that holds the last ID issued. A
        /// missing row (First throws) or an unparsable value (int.Parse throws) is caught and leads
        /// to seeding the setting and returning SEEDFOLLOWINGFEEDID itself. Otherwise the stored
        /// value plus one is saved and returned: a stored "12" returns 13 and stores "13".
        /// </summary>
        static int GetNextFollowingFeedID(ReaderDataContext FeedDB)
        {
            int? nextID = null;

            ConfigRow aSetting = null;

            try
            {
                aSetting = FeedDB.Config.Where(theConfig => theConfig.SettingID == FollowFeedList.LASTFOLLOWINGFEEDIDSETTING).First();
                nextID = int.Parse(aSetting.Value);
            }
            catch
            {
                nextID = null;
            }
            if (nextID == null)
            {
                InitLastFollowingFeedIDGeneratedSetting(FeedDB);
                return FollowFeedList.SEEDFOLLOWINGFEEDID;
            }
            else
            {
                var tempInt = nextID.Value + 1;
                aSetting.Value = tempInt.ToString();
                // Written through the caller's context, so it joins whatever transaction that
                // caller has open.
                FeedDB.Update(aSetting);
                return tempInt;
            }
        }

        public static void StartFollowingBookmark()
        {
            using (var db = new ReaderDataContext())
            {
                // First throws if InitiateFollowFeedTable never created the bookmark row; this
                // undoes the unsubscribe StopFollowing applies to it.
                FollowingFeedsRow aRow = db.FollowingFeeds.Where(followFeedsTab => followFeedsTab.FeedID == FollowFeedList.BOOKMARKEDFOLLOWINGFEEDID).First();
                aRow.IsSubscribed = true;
                db.Update(aRow);
            }
        }

        /// <summary>
        /// Starts following an author and returns the new follow feed ID, -1 when
        /// AppSettings.MaxFollowings is reached, or -999 when a row with the same publisher type
        /// and AuthorID already exists. The new row is inserted subscribed and empty, and then
        /// UpdateFollowFeedsInDB stores the feed's first items.
        /// </summary>
        public static int StartFollowing(Feed FeedToFollow, DateTime PurgeDate, short MaxItemsPerFeed, bool TryKeepNewCount)
        {
            int CurrentFeedID;

            using (var db = new ReaderDataContext())
            {
                // Publisher type plus AuthorID identifies a followed author; IsFollowing and
                // GetFollowingFeedRow use the same pair.
                var ExistingFeeds = db.FollowingFeeds.Where(followFeedsTab => followFeedsTab.PublisherType == (int)FeedToFollow.FeedPublisherType && followFeedsTab.AuthorID == FeedToFollow.AuthorID).Count();

                if (ExistingFeeds == 0)
                {

                    // The limit counts every follow row with an ID above ALLFOLLOWINGFEEDID.
                    var TotalExistingFeeds = db.FollowingFeeds.Where(followFeedsTab => followFeedsTab.FeedID > FollowFeedList.ALLFOLLOWINGFEEDID).Count();

                   if (TotalExistingFeeds >= AppSettings.MaxFollowings)
                    {
                        return -1;
                    }

                    CurrentFeedID = GetNextFollowingFeedID(db);
                    // The new ID is written back onto the feed object, because
                    // UpdateFollowFeedsInDB looks up items and the feed row by FeedToFollow.ID.
                    FeedToFollow.ID = CurrentFeedID;

                    FollowingFeedsRow NewFeed = new FollowingFeedsRow { FeedID = CurrentFeedID, FeedName = FeedToFollow.FeedName, AuthorID = FeedToFollow.AuthorID, AuthorName = FeedToFollow.AuthorName, PublisherType = (int)FeedToFollow.FeedPublisherType, FeedType = (Int16)FeedToFollow.FeedType, IsSubscribed = true, ItemCount = 0, LastUpdatedTimeStamp = DateTime.MinValue.Ticks, LatestItemTimeStamp = DateTime.MinValue.Ticks, NewItemCount = 0 };
                    db.Insert(NewFeed);

                    // Called while this method's context is still open; UpdateFollowFeedsInDB
                    // opens its own context and reads the row inserted just above.
                    UpdateFollowFeedsInDB(FeedToFollow, PurgeDate, MaxItemsPerFeed, false);
                    UpdateTotalFollowingFeedCount();
                    return CurrentFeedID;
                }

            }

            return -999;

        }

        public static bool IsFollowing(Feed FeedToCheck)
        {
            using (var db = new ReaderDataContext())
            {
                try
                {
                    // True when a follow row exists for the same publisher type and AuthorID.
                    return (db.FollowingFeeds.Where(followFeedsTab => followFeedsTab.PublisherType == (int)FeedToCheck.FeedPublisherType && followFeedsTab.AuthorID == FeedToCheck.AuthorID)).Any();
                }
                catch (InvalidOperationException)
                {
                    return false;
                }
            }
        }

        public static FollowingFeedsRow GetFollowingFeedRow(PublisherTypes SearchPublisher, string SearchAuthorID)
        {

            using (var db = new ReaderDataContext())
            {
                try
                {
                    // First throws InvalidOperationException when nothing matches, and the catch
                    // turns that into a null result.
                    return (db.FollowingFeeds.Where(followFeedsTab => followFeedsTab.PublisherType == (int)SearchPublisher && followFeedsTab.AuthorID == SearchAuthorID)).First();
                }
                catch (InvalidOperationException)
                {
                    return null;
                }
            }

        }

        /// <summary>
        /// Follow counterpart of UpdateFeedsInDB, with the same insert-by-Link, PurgeDate, trim and
        /// recount rules, plus tracking of the newest Published date among the inserted items.
        /// Unlike the news version it returns how many items were inserted, not the unpreviewed
        /// count.
        /// </summary>
        public static int UpdateFollowFeedsInDB(Feed FeedToUpdate, DateTime PurgeDate, short MaxItemsPerFeed, bool TryKeepNewCount)
        {
            int itemsAdded = 0;
            short totalNewItems = 0;

            // Starts at DateTime.MinValue, so when nothing is inserted, LatestItemTimeStamp ends
            // up as MinValue ticks, which is 0.
            DateTime lastUpdateDT = DateTime.MinValue;

            using (var db = new ReaderDataContext())
            {
                if (FeedToUpdate.FeedItems != null)
                {

                    db.BeginTransaction();
                    // Deferred like its news counterpart: each Any reads the stored links again,
                    // so a Link repeated within one batch is inserted once.
                    IEnumerable<string> feedItemRow = from feedTab in db.FollowingFeedItems where feedTab.SourceID == FeedToUpdate.ID select feedTab.Link;


                    foreach (FeedItem aItem in FeedToUpdate.FeedItems)
                    {
                        if (aItem.Published >= PurgeDate)
                        {
                            if (feedItemRow.Where(selectedFeed => selectedFeed == aItem.Link).Any() == false)
                            {
                                if (!aItem.IsItemDescriptionProcessed)
                                {
                                    aItem.ProcessDescription();
                                }

                                FollowingFeedItemsRow newFeedRow = new FollowingFeedItemsRow()
                                {
                                    ID = aItem.ID,
                                    Author = aItem.Author,
                                    SourceFeedName = FeedToUpdate.FeedName,
                                    PlainTextDescription = aItem.PlainTextDescription,
                                    Published = aItem.Published,
                                    Title = aItem.Title,
                                    SourceID = aItem.SourceID,
                                    ImageUrl = aItem.ImageUrl,
                                    IsBookmarked = false,
                                    Previewed = false,
                                    AuthorID = aItem.AuthorID,
                                    Link = aItem.Link,
                                    PublisherType = (int)aItem.Publisher.PublisherType
                                };


                                if (aItem.Published > lastUpdateDT)
                                {
                                    lastUpdateDT = aItem.Published;
                                }

                                   itemsAdded++;
                               
                                    db.Insert(newFeedRow);
                                // Counts insertions only; a MaxItemsPerFeed of 0 never matches,
                                // and the trim below then removes every non-bookmarked item.
                                if (itemsAdded == MaxItemsPerFeed)
                                {
                                    break;
                                }
                            }

                        }

                    }

                    db.Commit();

                }

                    db.BeginTransaction();
                    //feed cleanup

                var followFeedItemsTab = db.FollowingFeedItems.Where(feedsItemTab => feedsItemTab.SourceID == FeedToUpdate.ID && feedsItemTab.IsBookmarked == false).OrderByDescending(feedsItemTab => feedsItemTab.Published).Skip(MaxItemsPerFeed);
                if (followFeedItemsTab.AsEnumerable().Count() > 0)
                {
                    db.DeleteItems(followFeedItemsTab);
                }

                db.Commit();

                // Recounted after the trim, bookmarked items included.
                var feedItemCount = (short)db.FollowingFeedItems.Where(feedItemsTab => feedItemsTab.SourceID == FeedToUpdate.ID).Count();
                totalNewItems = (short)db.FollowingFeedItems.Where(feedItemsTab => feedItemsTab.SourceID == FeedToUpdate.ID && feedItemsTab.Previewed == false).Count();


                //and update the FeedTab

                var followFeedsRow = db.FollowingFeeds.Where(followFeedsTab => followFeedsTab.FeedID == FeedToUpdate.ID).Single();
                followFeedsRow.LatestItemTimeStamp = lastUpdateDT.Ticks;
                // A null timestamp on the feed object becomes MinValue ticks, since follow rows
                // store ticks instead of null.
                followFeedsRow.LastUpdatedTimeStamp = FeedToUpdate.LastUpdatedTimeStamp == null ? DateTime.MinValue.Ticks : FeedToUpdate.LastUpdatedTimeStamp.Value;
                followFeedsRow.ItemCount = feedItemCount;
                followFeedsRow.NewItemCount = totalNewItems;
                db.Update(followFeedsRow);
                db.Commit();

            }
            // Recomputes the ALLFOLLOWINGFEEDID totals on a fresh context after this feed's row is
            // written.
            UpdateTotalFollowingFeedCount();
            return itemsAdded;
        }

        public static FollowingFeedsRow GetFollowFeedDetails(int FollowFeedID)
        {
            using (var db = new ReaderDataContext())
            {
                // FirstOrDefault returns null for an unknown ID instead of throwing.
                return db.FollowingFeeds.Where(feedsTab => feedsTab.FeedID == FollowFeedID).OrderBy(feedsTab => feedsTab.FeedID).FirstOrDefault();
            }
        }

        public static object GetFollowItemDetails(int FeedItemID) // List<Feeds>
        {
            using (var db = new ReaderDataContext())
            {
                // First throws when no follow item has that ID; the row is returned typed as
                // object.
                return (from feedItemsTab in db.FollowingFeedItems where feedItemsTab.FeedItemID == FeedItemID select feedItemsTab).First();
            }
        }

        /// <summary>
        /// Follow counterpart of ChangeBookMark with the same limit check and one-step counter
        /// moves, applied to the BOOKMARKEDFOLLOWINGFEEDID row and the item's follow feed.
        /// </summary>
        public static bool ChangeFollowBookMark(int FeedID, int FeedItemID, int MaxBookmarkedItems, bool isBookmarked)
        {
            using (var db = new ReaderDataContext())
            {
                var bookmarkFeedRow = db.FollowingFeeds.Where(feedIsTab => feedIsTab.FeedID == FollowFeedList.BOOKMARKEDFOLLOWINGFEEDID).First();
                if ((isBookmarked == true) && (bookmarkFeedRow.ItemCount >= MaxBookmarkedItems)) { return false; }

                db.BeginTransaction();
                // The follow item row is held through a FeedItemsRow variable; only IsBookmarked
                // is changed on it.
                FeedItemsRow feedItemToChange = db.FollowingFeedItems.Where(feedItemsTab => feedItemsTab.FeedItemID == FeedItemID).First();
                feedItemToChange.IsBookmarked = isBookmarked;
                bookmarkFeedRow.ItemCount = isBookmarked == true ? bookmarkFeedRow.ItemCount + 1 : bookmarkFeedRow.ItemCount - 1;
                var thisFeed = db.FollowingFeeds.Where(feedIsTab => feedIsTab.FeedID == FeedID).First();
                if (isBookmarked == true) { thisFeed.BookmarkCount++; } else { thisFeed.BookmarkCount--; }
                db.Update(bookmarkFeedRow);
                db.Update(thisFeed);
                db.Update(feedItemToChange);
                db.Commit();
                return true;
            }
        }

        public static void UpdateTotalFollowingFeedCount()
        {
            using (var db = new ReaderDataContext())
            {
                // Same computation as UpdateTotalFeedCount2 for follow feeds, bounded at
                // SEEDFOLLOWINGFEEDID and above; the short casts wrap past 32767 in the same way.
                var total = db.DB.Query<FollowingFeedItemsRow>("select FFIT.Previewed from FollowingFeedItemsRow FFIT inner join FollowingFeedsRow FFT on FFIT.SourceID == FFT.FeedID WHERE FFT.IsSubscribed == 1 AND FFT.FeedID >= ?",FollowFeedList.SEEDFOLLOWINGFEEDID);
                short totalFeedItems = (short)total.Count;
                short totalUnreadFeedItems = (short)total.Where(aMember => aMember.Previewed == false).Count();

                var FeedForUpdate = db.FollowingFeeds.Where(followFeedsTab => followFeedsTab.FeedID == FollowFeedList.ALLFOLLOWINGFEEDID).Single();

                // The total row's timestamps are reset to MinValue ticks on every recount.
                FeedForUpdate.LastUpdatedTimeStamp = DateTime.MinValue.Ticks;
                FeedForUpdate.LatestItemTimeStamp = DateTime.MinValue.Ticks;
                FeedForUpdate.ItemCount = totalFeedItems;
                FeedForUpdate.NewItemCount = totalUnreadFeedItems;

                db.Update(FeedForUpdate);
            }
        }

        /// <summary>
        /// Same three cases as the news readers, but over the follow tables, and the all-following
        /// counts are computed from the returned list instead of a stored row.
        /// </summary>
        public static List<FeedItemsRowModel> GetAllFollowFeedsItems(out int Total, out int NewItemsCount, DateTime CutOffDate, int FeedID, string SearchTerm = null)
        {
            using (var db = new ReaderDataContext())
            {

                if (FeedID == FollowFeedList.ALLFOLLOWINGFEEDID)
                {
                    if (SearchTerm == null)
                    {
                        int rowIDCounter = 0;

                        var returnedFeedsItems = (from feedsItemTab in db.FollowingFeedItems
                                                  join feedsTab in db.FollowingFeeds on feedsItemTab.SourceID equals feedsTab.FeedID
                                                  where (feedsTab.IsSubscribed == true)
                                                  orderby feedsItemTab.Published descending
                                                  select new FeedItemsRowModel(feedsItemTab)).ToList();

                        int newItemCount = 0;
                        // Each unpreviewed item adds one: a list of 20 with 6 unpreviewed gives
                        // Total 20 and NewItemsCount 6.
                        returnedFeedsItems.ForEach(p => { p.RowID = rowIDCounter++; newItemCount += (p.Previewed == false) ? 1 : 0; });

                        Total = returnedFeedsItems.Count;

                        NewItemsCount = newItemCount;


                        return returnedFeedsItems;
                    }
                    else
                    {

                        int rowIDCounter = 0;

                        var returnedFeedsItems2 = (from followfeedsItemTab in db.FollowingFeedItems
                                                   join followfeedsTab in db.FollowingFeeds on followfeedsItemTab.SourceID equals followfeedsTab.FeedID
                                                   where ((followfeedsTab.IsSubscribed == true) && (followfeedsItemTab.Title.Contains(SearchTerm) || followfeedsItemTab.PlainTextDescription.Contains(SearchTerm)))
                                                   orderby followfeedsItemTab.Published descending
                                                   select new FeedItemsRowModel(followfeedsItemTab)).ToList();

                        var newItemsCount = 0;

                        returnedFeedsItems2.ForEach(p => { p.RowID = rowIDCounter++; newItemsCount = p.Previewed == false ? newItemsCount + 1 : newItemsCount; });

                        Total = returnedFeedsItems2.Count;

                        NewItemsCount = newItemsCount;

                        return returnedFeedsItems2;

                    }



                }


                // Reached only for IDs other than ALLFOLLOWINGFEEDID, since that branch always
                // returns.
                if (FeedID == FollowFeedList.BOOKMARKEDFOLLOWINGFEEDID)
                {
                    Total = 0;
                    NewItemsCount = 0;

                    int rowIDCounter = 0;

                    // Unlike the news bookmark query, this one also requires the follow feed to be
                    // subscribed.
                    var bookmarkedItemsQuery = (from feedsItemTab in db.FollowingFeedItems
                                                join feedsTab in db.FollowingFeeds on feedsItemTab.SourceID equals feedsTab.FeedID
                                                where ((feedsItemTab.IsBookmarked == true) && (feedsTab.IsSubscribed == true))
                                                orderby feedsItemTab.Published descending
                                                select new FeedItemsRowModel(feedsItemTab));


                    Total = bookmarkedItemsQuery.Count();

                    var bookmarkedItemsList = bookmarkedItemsQuery.ToList();
                    int newItemsCount = 0;
                    bookmarkedItemsList.ForEach(p => { p.RowID = rowIDCounter++; newItemsCount = p.Previewed == false ? newItemsCount + 1 : newItemsCount; });

                    NewItemsCount = newItemsCount;


                    return bookmarkedItemsList;
                }
                else
                {

                    int rowIDCounter = 0;

                    var feedsItemRows = db.FollowingFeedItems.Where(feedsItemTab => feedsItemTab.SourceID == FeedID && feedsItemTab.Published >= CutOffDate).OrderByDescending(feedsItemTab => feedsItemTab.Published);

                    var returnedFeedsItemsQuery = feedsItemRows.Select(feedsItemTab => new FeedItemsRowModel(feedsItemTab));

                    // Total comes from a count over items on or after CutOffDate, so here it
                    // always equals the list length, unlike the news readers' stored ItemCount.
                    Total = returnedFeedsItemsQuery.Count();

                    var returnedFeedsItems = returnedFeedsItemsQuery.ToList();

                    int newItemsCount = 0;
                    returnedFeedsItems.ForEach(p => { p.RowID = rowIDCounter++; newItemsCount = p.Previewed == false ? newItemsCount + 1 : newItemsCount; });
                
                    NewItemsCount = newItemsCount;

                    return returnedFeedsItems;
                }
            }
        }
    }
}
