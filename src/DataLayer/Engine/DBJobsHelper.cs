/*
 * Builds the local database on a background task and reports the outcome through the
 * BackgroundProcessingComplete event. StartDBCreateAsync runs CreateDB on the thread pool, and the
 * continuation hands the finished task to _bgWorker_RunWorkerCompleted, which turns a fault, a
 * false result or success into one event call. CreateDB creates or verifies the database file,
 * then sets up the feed and bookmark tables and subscribes a fixed set of feed ids. It then
 * follows one preset hashtag feed and several preset user feeds from two publishers.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Prime.DataLayerPCL;
using Prime.DataLayerPCL.Storage;
using Prime.ReaderEngine;

namespace Prime.DataLayer.Engine
{
    public class DBJobsHelper
    {
        // define the event handlers
        public delegate void BackgroundFeedProcessingEventHandler(object Sender, bool Successful, Exception ErrorException);
        /// <summary>
        /// Raised once for each StartDBCreateAsync call, if a handler is attached, with (true,
        /// null) on success and (false, exception) otherwise.
        /// </summary>
        public event BackgroundFeedProcessingEventHandler BackgroundProcessingComplete;

        /// <summary>
        /// Feed list from the constructor; CreateDB uses it only to fill the feed table.
        /// </summary>
        FeedList _primeFeeds;

        public DBJobsHelper(FeedList PrimeFeeds)
        {
            this._primeFeeds = PrimeFeeds;
        }

        /// <summary>
        /// Returns void, so callers cannot await it; they learn the result only from
        /// BackgroundProcessingComplete and should attach a handler before calling.
        /// </summary>
        public async void StartDBCreateAsync(string FilePath, bool ForceCreate)
        {
            await Task.Run(() => CreateDB(FilePath, ForceCreate)).
                    ContinueWith((antecedent) =>
                    {
                        // Runs whether CreateDB succeeded or threw, so faults end up in the
                        // event instead of escaping.
                        _bgWorker_RunWorkerCompleted(antecedent);
                    });
        }



        private void _bgWorker_RunWorkerCompleted(Task<Boolean> CompletedWork)
        {
            // With no handler attached, the outcome is dropped, including any exception thrown by
            // CreateDB.
            if (BackgroundProcessingComplete != null)
            {
                if (CompletedWork.IsFaulted)
                {
                    // Task.Exception is an AggregateException, so only its first inner exception
                    // reaches handlers.
                    BackgroundProcessingComplete(this, false, CompletedWork.Exception.InnerException);
                }
                else if (CompletedWork.Result == false)
                {
                    BackgroundProcessingComplete(this, false, new Exception("Error while creating database"));
                }
                else
                    BackgroundProcessingComplete(this, true, null);
            }
        }

        /// <summary>
        /// Tries to create a new DB
        /// </summary>
        /// <param name="FilePath">Path to the database file</param>
        /// <param name="ForceCreate">if true, forces db recreation from scratch</param>
        /// <returns>True if db is successfully created, else false.</returns>
        private Boolean CreateDB(String FilePath, Boolean ForceCreate = false)
        {
            // create a new database file if it does not exist
            ReaderDataContext.CreateVerifyDatabase(FilePath, ForceCreate);

            // create tables
            using (ReaderDataContext dc = new ReaderDataContext())
            {
                // Fills the feed table from _primeFeeds before the subscription step below runs
                // against it.
                DBAdapter.InitiateFeedTable(_primeFeeds, dc);
                DBAdapter.InitiateBookmarkMapTable(dc);
                // Fixed set of feed ids subscribed on every create, the all-items and bookmark
                // rows included.
                DBAdapter.SubscribeFeeds(new int[]
                { 
                    FeedList.ALLNEWSFEEDID,
                    FeedList.BOOKMARKEDFEEDID,
                    10,
                    14,
                    16,
                    33,
                    40,
                    224,
                    230,
                    233,
                    500,
                    585,
                    2500,
                    2510
                });

                // Set up before any StartFollowing call below, so the follow table is in place
                // first.
                DBAdapter.InitiateFollowFeedTable(dc);

                // feed with predefined topics
                AppSettings RSSSettings = new AppSettings();
                // The cast throws if the factory returns another type; the continuation then
                // reports that exception as a failure.
                var publisher = (PubInstagram)PublisherFactory.GetPublisher(Prime.ReaderEngine.PublisherTypes.Pub_Instagram);
                // Every followed feed is created with the FollowFeedList.TEMPFEEDID id. For a
                // handle of "#cats", the name is "#cats-" plus the publisher name, and the URI
                // comes from the publisher's GetRSSFeedUri.
                var curHashFeed = new Feed("#cats-" + publisher.Name, publisher.GetRSSFeedUri("#cats"), FollowFeedList.TEMPFEEDID, publisher.GetFeedFormat(), publisher.PublisherType, "#cats", "#cats")
                {
                    FeedType = FeedTypes.FT_Hashtag
                };
                // Each follow uses the cut-off date and per-feed item limit from the AppSettings
                // instance created above.
                DBAdapter.StartFollowing(curHashFeed, RSSSettings.CutOffDate, RSSSettings.MaxItemsPerFeedCount, false);

                var useraccount1 = new Feed("natgeo-" + publisher.Name, publisher.GetRSSFeedUri("natgeo"), FollowFeedList.TEMPFEEDID, publisher.GetFeedFormat(), publisher.PublisherType, "natgeo", "National Geographics")
                {
                    FeedType = FeedTypes.FT_User
                };
                DBAdapter.StartFollowing(useraccount1, RSSSettings.CutOffDate, RSSSettings.MaxItemsPerFeedCount, false);
                var useraccount2 = new Feed("PhotoShelter", publisher.GetRSSFeedUri("PhotoShelter"), FollowFeedList.TEMPFEEDID, publisher.GetFeedFormat(), publisher.PublisherType, "PhotoShelter", "PhotoShelter")
                {
                    FeedType = FeedTypes.FT_User
                };
                DBAdapter.StartFollowing(useraccount2, RSSSettings.CutOffDate, RSSSettings.MaxItemsPerFeedCount, false);
                var useraccount3 = new Feed("ShootProof", publisher.GetRSSFeedUri("ShootProof"), FollowFeedList.TEMPFEEDID, publisher.GetFeedFormat(), publisher.PublisherType, "ShootProof", "ShootProof")
                {
                    FeedType = FeedTypes.FT_User
                };
                DBAdapter.StartFollowing(useraccount3, RSSSettings.CutOffDate, RSSSettings.MaxItemsPerFeedCount, false);

                var useraccount4 = new Feed("360Cities", publisher.GetRSSFeedUri("360Cities"), FollowFeedList.TEMPFEEDID, publisher.GetFeedFormat(), publisher.PublisherType, "360Cities", "360Cities")
                {
                    FeedType = FeedTypes.FT_User
                };
                DBAdapter.StartFollowing(useraccount4, RSSSettings.CutOffDate, RSSSettings.MaxItemsPerFeedCount, false);

                // A second publisher is needed for the last preset user feed, and it is cast the
                // same way as the first.
                var publisher2 = (PubPinterest)PublisherFactory.GetPublisher(Prime.ReaderEngine.PublisherTypes.Pub_Pinterest);
                var useraccount5 = new Feed("Stuck in customs", publisher2.GetRSSFeedUri("samplephotographer"), FollowFeedList.TEMPFEEDID, publisher2.GetFeedFormat(), publisher2.PublisherType, "samplephotographer", "Stuck in customs")
                {
                    FeedType = FeedTypes.FT_User
                };
                DBAdapter.StartFollowing(useraccount5, RSSSettings.CutOffDate, RSSSettings.MaxItemsPerFeedCount, false);

                RSSSettings = null;
            }

            

            // Reached only when no step threw, so failures reach the event as exceptions rather
            // than as a false result.
            return true;
        }

        
    }
}
