using Prime.DataLayer.Engine;
using Prime.DataLayerPCL.Storage;
using Prime.Lib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Prime.ReaderEngine
{
    public class FeedList
    {
        #region special feed list IDs
        //Feed List Indecies
        public const int BOOKMARKEDFEEDID = 0;
        public const int ALLNEWSFEEDID = -1;

        #endregion

        public delegate void BackgroundFeedProcessingEventHandler(object Sender, bool Successful, Exception ErrorException);
        public delegate void BackgroundFeedProcessingProgressHandler(object Sender, int Progress, object Feed);

        //event handler for all feed fetching done
        public event BackgroundFeedProcessingEventHandler BackgroundProcessingComplete;
        //events for feed fetch progress
        public event BackgroundFeedProcessingProgressHandler FeedRefreshPostProgress;
        public event BackgroundFeedProcessingProgressHandler FeedRefreshPreProgress;


        //true if background fetching of RSS feeds are in progress
        public bool IsBusy
        {
            // IsBusy tracks the continuation task, not only the work, so it stays true until
            // BackgroundProcessingComplete has been raised.
            get { return !((_bgWorker == null) || _bgWorker.IsCompleted); }
        }

        //Current list version
        public const string THISLISTVERSION = "3.2";

        #region ------Init and settings mgmt funcs -----------

        private bool _markAllRead;
        private bool _InvokedFromUserAction;
        private bool _purgeOldAndUnsubscribed;
        private bool _isFirstExecution;

        private Feed _currentFeedBeingProcessed;

        private int _newItems;

        //application's current settings

        private AppSettings _theAppSettings;

        //the list of all aggregated feeds.
        private Dictionary<string, Feed> _feedCollection = new Dictionary<string, Feed>();

        //a view for feed lists that is mapped to ID and not name
        private Dictionary<int, Feed> _IDMappedFeedCollection = new Dictionary<int, Feed>();

        /// <summary>
        /// The catalogue is built before the ID view, because PopulateIDMappedFeedList copies
        /// whatever _feedCollection holds at that moment.
        /// </summary>
        public FeedList(AppSettings TheAppSettings)
        {
            _theAppSettings = TheAppSettings;
            PopulateFeedList_prime_1_0();
            PopulateIDMappedFeedList();
        }

        /// <summary>
        /// The cutoff date for loading feed items
        /// </summary>
        public DateTime FeedCutOff
        {
            get { return _theAppSettings.CutOffDate; }
        }

        //this is the max number of items that does go into a gallery.
        public static short GalleryMax
        {
            get { return 499; }
        }

        /// <summary>
        /// list of feed names and the Feed data structure
        /// </summary>
        public Dictionary<string, Feed> RssFeedCollection
        {
            get { return _feedCollection; }
            // Replacing the collection does not rebuild the ID view, so GetFeedFromFeedID keeps
            // returning the feeds from the original catalogue.
            set { _feedCollection = value; }
        }

        /// <summary>
        /// Get a reference to a feed from the feed name
        /// </summary>
        /// <param name="FeedName"></param>
        /// <returns></returns>
        public Feed GetFeedFromFeedName(string FeedName)
        {
            // This throws KeyNotFoundException for an unknown name rather than returning null.
            return _feedCollection[FeedName];
        }

        /// <summary>
        /// Get a reference to a feed from its feedID
        /// </summary>
        /// <param name="FeedID"></param>
        /// <returns></returns>
        public Feed GetFeedFromFeedID(int FeedID)
        {
            // This throws KeyNotFoundException for an unknown ID rather than returning null.
            return _IDMappedFeedCollection[FeedID];
        }

        private void PopulateIDMappedFeedList()
        {
            foreach (Feed theFeed in _feedCollection.Values)
            {
                _IDMappedFeedCollection.Add(theFeed.ID, theFeed);
            }
        }

        /// <summary>
        /// Names are dictionary keys, and IDs must be unique across every entry, or
        /// PopulateIDMappedFeedList throws on a duplicate ID. IDs are also matched against FeedID
        /// values stored in the DB, so changing one orphans the stored rows.
        /// </summary>
        private void PopulateFeedList_prime_1_0()
        {
            
            PubInstagram instagram = (PubInstagram)PublisherFactory.GetPublisher(PublisherTypes.Pub_Instagram);
            PubPinterest pinterest = (PubPinterest)PublisherFactory.GetPublisher(PublisherTypes.Pub_Pinterest);

            //adding all the row specials as feed objects. note that these feedIds could collide with real feeds
            //and the negative ones are specify that they dont really exist
            _feedCollection.Add("<most liked>", new Feed("<most liked>:", new Uri("about:"), -10, FeedFormat.RSS,
                                                                PublisherTypes.Pub_Unknown, null, null));
            // AllFeed must be assigned before _bgWorker_DoWork runs, because it is the Feed reported in
            // the start and offline progress events.
            this.AllFeed = new Feed("<all items>", new Uri("about:"), ALLNEWSFEEDID, FeedFormat.RSS, PublisherTypes.Pub_Unknown, null, null);

            _feedCollection.Add("<all items>", this.AllFeed);
            _feedCollection.Add("<bookmarked>", new Feed("<bookmarked>", new Uri("about:"), BOOKMARKEDFEEDID, FeedFormat.RSS, 
                                                         PublisherTypes.Pub_Unknown, null, null));

            //images
            _feedCollection.Add("500px: Popular", new Feed("500px: Popular", new Uri("https://500px.com/popular.rss"), 10, FeedFormat.RSS, PublisherTypes.Pub_500px, null, null));
            _feedCollection.Add("500px: Upcoming", new Feed("500px: Upcoming", new Uri("https://500px.com/upcoming.rss"), 14, FeedFormat.RSS, PublisherTypes.Pub_500px, null, null));
            _feedCollection.Add("500px: Fresh", new Feed("500px: Fresh", new Uri("https://500px.com/fresh.rss"), 16, FeedFormat.RSS, PublisherTypes.Pub_500px, null, null));
            _feedCollection.Add("Smugmug Today's Popular", new Feed("Smugmug Today's Popular", new Uri("http://www.smugmug.com/hack/feed.mg?Type=popular&Data=today&format=rss200"), 30, FeedFormat.RSS, PublisherTypes.Pub_Smugmug, null, null));
            _feedCollection.Add("Bing Images", new Feed("Bing Images", new Uri("https://www.bing.com/HPImageArchive.aspx?format=rss&idx=0&n=3&mkt=en-US"), 33, FeedFormat.RSS, PublisherTypes.Pub_Unknown, null, null));
            _feedCollection.Add("Flickr Most Interesting Photos", new Feed("Flickr Most Interesting Photos", new Uri("https://api.flickr.com/services/rest/?method=flickr.interestingness.getList&api_key=YOUR_FLICKR_API_KEY&per_page=20&page=1&extras=description,date_upload,owner_name"), 40, FeedFormat.RSS, PublisherTypes.Pub_Flickr, null, null));
            _feedCollection.Add("The Big Picture - Boston Globe", new Feed("The Big Picture - Boston Globe", new Uri("https://www.bostonglobe.com/rss/bigpicture"), 80, FeedFormat.RSS, PublisherTypes.Pub_Unknown, null, null));
            _feedCollection.Add("Joe McNally's Blog", new Feed("Joe McNally's Blog", new Uri("http://blog.joemcnally.com/feed"), 100, FeedFormat.RSS, PublisherTypes.Pub_Unknown, null, null));
            _feedCollection.Add("Light Stalking", new Feed("Light Stalking", new Uri("https://feeds.feedburner.com/Light-Stalking?format=xml"), 120, FeedFormat.RSS, PublisherTypes.Pub_Unknown, null, null));
            _feedCollection.Add("Flickr Blog", new Feed("Flickr Blog", new Uri("https://blog.flickr.net/en/feed/atom/"), 170, FeedFormat.RSS, PublisherTypes.Pub_Unknown, null, null));
            _feedCollection.Add("Shoot Tokyo", new Feed("Shoot Tokyo", new Uri("http://feeds.feedburner.com/shoottokyo?format=xml"), 180, FeedFormat.RSS, PublisherTypes.Pub_Unknown, null, null));
            
            //seed user follow feeds on instagram
            Feed tempUserFeed = new Feed("Phase One on Instagram", instagram.GetRSSFeedUri("phaseonephoto"),
                                            221, instagram.GetFeedFormat(), instagram.PublisherType, "phaseonephoto", "Phase One on Instagram");
            tempUserFeed.FeedType = FeedTypes.FT_User;
            this._feedCollection.Add("Phase One on Instagram", tempUserFeed);
            
            tempUserFeed = new Feed("Shutterstock on Instagram", instagram.GetRSSFeedUri("Shutterstock"), 
                                        224, instagram.GetFeedFormat(), instagram.PublisherType, "Shutterstock", "Shutterstock on Instagram");
            tempUserFeed.FeedType = FeedTypes.FT_User;
            this._feedCollection.Add("Shutterstock on Instagram", tempUserFeed);
            
            tempUserFeed = new Feed("Viewbug on Instagram", instagram.GetRSSFeedUri("Viewbug"),
                                            230, instagram.GetFeedFormat(), instagram.PublisherType, "Viewbug", "Viewbug on Instagram");
            tempUserFeed.FeedType = FeedTypes.FT_User;
            this._feedCollection.Add("Viewbug on Instagram", tempUserFeed);

            tempUserFeed = new Feed("Pixabay on Instagram", instagram.GetRSSFeedUri("Pixabay"),
                                            233, instagram.GetFeedFormat(), instagram.PublisherType, "Pixabay", "Pixabay on Instagram");
            tempUserFeed.FeedType = FeedTypes.FT_User;
            this._feedCollection.Add("Pixabay on Instagram", tempUserFeed);


            //photography - articles and blogs - updated per list >= 3.0
            _feedCollection.Add("Digital Photography School", new Feed("Digital Photography School", new Uri("http://feeds.feedburner.com/DigitalPhotographySchool?format=xml"), 500, FeedFormat.RSS, PublisherTypes.Pub_Unknown, null, null));   // Changed 3.0+
            _feedCollection.Add("DIYPhotography.net -DIY Photography and Studio Lighting", new Feed("DIYPhotography.net -DIY Photography and Studio Lighting", new Uri("http://feeds.feedburner.com/Diyphotographynet?format=xml"), 510, FeedFormat.RSS, PublisherTypes.Pub_Unknown, null, null));  // Changed 3.0+
            _feedCollection.Add("Strobist", new Feed("Strobist", new Uri("http://feeds.feedburner.com/blogspot/WOBq?format=xml"), 520, FeedFormat.RSS, PublisherTypes.Pub_Unknown, null, null)); // Changed 3.0+
            _feedCollection.Add("Digital Photography Review", new Feed("Digital Photography Review", new Uri("http://www.dpreview.com/feeds/reviews.xml"), 560, FeedFormat.RSS, PublisherTypes.Pub_Unknown, null, null));    // Changed 3.0+
            _feedCollection.Add("DigiCamReview.com", new Feed("DigiCamReview.com", new Uri("http://feeds.feedburner.com/Digicamreview?format=xml"), 570, FeedFormat.RSS, PublisherTypes.Pub_Unknown, null, null));    // Changed 3.0+
            _feedCollection.Add("Ron Martinsen's Photography Blog", new Feed("Ron Martinsen's Photography Blog", new Uri("https://www.ronmartblog.com/feeds/posts/default"), 580, FeedFormat.RSS, PublisherTypes.Pub_Unknown, null, null));
            _feedCollection.Add("photographyblog.com", new Feed("photographyblog.com", new Uri("https://feeds2.feedburner.com/photographyblog?format=xml"), 585, FeedFormat.RSS, PublisherTypes.Pub_Unknown, null, null));
            _feedCollection.Add("Improve Photography", new Feed("Improve Photography", new Uri("http://feeds.feedburner.com/ImprovePhotography?format=xml"), 610, FeedFormat.RSS, PublisherTypes.Pub_Unknown, null, null)); // Changed 3.0+
            _feedCollection.Add("Virtual Photography Studio - Resources for photographers", new Feed("Virtual Photography Studio - Resources for photographers", new Uri("http://feeds.feedburner.com/VirtualPhotographyStudio-DigitalPhotographyBusinessGuideToResourcesProductsAndInformation?format=xml"), 620, FeedFormat.RSS, PublisherTypes.Pub_Unknown, null, null));  // Changed 3.0+
            _feedCollection.Add("Canon Blogger: Learning Digital Photography", new Feed("Canon Blogger: Learning Digital Photography", new Uri("http://www.canonblogger.com/feed/atom/"), 630, FeedFormat.RSS, PublisherTypes.Pub_Unknown, null, null)); // Changed 3.0+
            _feedCollection.Add("Photo Attorney Blog", new Feed("Photo Attorney Blog", new Uri("http://www.photoattorney.com/?feed=rss2"), 640, FeedFormat.RSS, PublisherTypes.Pub_Unknown, null, null));    // Changed 3.0+

            _feedCollection.Add("500px ISO Blog", new Feed("500px ISO Blog", new Uri("https://iso.500px.com/feed/"), 650, FeedFormat.RSS, PublisherTypes.Pub_Unknown, null, null));    // Changed 3.0+
            _feedCollection.Add("Fstoppers", new Feed("Fstoppers", new Uri("https://feeds.feedburner.com/fstoppers/articles"), 660, FeedFormat.RSS, PublisherTypes.Pub_Unknown, null, null));  // Changed 3.0+
            _feedCollection.Add("Photography Life", new Feed("Photography Life", new Uri("https://photographylife.com/feed"), 670, FeedFormat.RSS, PublisherTypes.Pub_Unknown, null, null));
            tempUserFeed = new Feed("Phoblographer on Instagram", instagram.GetRSSFeedUri("phoblographer"),
                                            680, instagram.GetFeedFormat(), instagram.PublisherType, "phoblographer", "Phoblographer on Instagram");
            tempUserFeed.FeedType = FeedTypes.FT_User;
            this._feedCollection.Add("Phoblographer on Instagram", tempUserFeed);
            _feedCollection.Add("1x.com Blog", new Feed("1x.com Blog", new Uri("https://1x.com/rss/blog/"), 690, FeedFormat.RSS, PublisherTypes.Pub_Unknown, null, null));
            _feedCollection.Add("Chase Jarvis Photography", new Feed("Chase Jarvis Photography", new Uri("http://www.chasejarvis.com/feed/"), 700, FeedFormat.RSS, PublisherTypes.Pub_Unknown, null, null));  // Changed 3.0+
            _feedCollection.Add("Outdoor Photographer", new Feed("Outdoor Photographer", new Uri("https://www.outdoorphotographer.com/feed/"), 710, FeedFormat.RSS, PublisherTypes.Pub_Unknown, null, null));  // Changed 3.0+
            _feedCollection.Add("Dive Photo Guide", new Feed("Dive Photo Guide", new Uri("http://www.divephotoguide.com/rss/"), 720, FeedFormat.RSS, PublisherTypes.Pub_Unknown, null, null));   // Changed 3.0+
            _feedCollection.Add("Expert Photogpraphy", new Feed("Expert Photogpraphy", new Uri("http://feeds2.feedburner.com/expertphotography"), 730, FeedFormat.RSS, PublisherTypes.Pub_Unknown, null, null));   // Changed 3.0+

            //seed user follow feeds on pinterest
            tempUserFeed = new Feed("Creativelive on Pinterest", pinterest.GetRSSFeedUri("creativelive"),
                                            732, pinterest.GetFeedFormat(), pinterest.PublisherType, "creativelive", "Creativelive on Pinterest");
            tempUserFeed.FeedType = FeedTypes.FT_User;
            _feedCollection.Add("Creativelive on Pinterest", tempUserFeed);

            _feedCollection.Add("1001 Noisy Cameras", new Feed("1001 Noisy Cameras", new Uri("http://feeds.feedburner.com/1001noisycameras?format=xml"), 1010, FeedFormat.RSS, PublisherTypes.Pub_Unknown, null, null));   // Changed 3.0+
            _feedCollection.Add("Imaging Insider", new Feed("Imaging Insider", new Uri("http://feeds.feedburner.com/imaginginsideronline?format=xml"), 1020, FeedFormat.RSS, PublisherTypes.Pub_Unknown, null, null));   // Changed 3.0+
            _feedCollection.Add("Photo Business News and Forum", new Feed("Photo Business News and Forum", new Uri("http://feeds.feedburner.com/PhotoBusinessForum?format=xml"), 1030, FeedFormat.RSS, PublisherTypes.Pub_Unknown, null, null));    // Changed 3.0+
            _feedCollection.Add("News: Digital Photography Review (dpreview.com)", new Feed("News: Digital Photography Review (dpreview.com)", new Uri("http://www.dpreview.com/feeds/news.xml"), 1050, FeedFormat.RSS, PublisherTypes.Pub_Unknown, null, null)); // Changed 3.0+
            _feedCollection.Add("Imaging Resource News", new Feed("Imaging Resource News", new Uri("http://www.imaging-resource.com/rss/news"), 1070, FeedFormat.RSS, PublisherTypes.Pub_Unknown, null, null));  // Changed 3.0+
            _feedCollection.Add("Image Sensors World", new Feed("Image Sensors World", new Uri("http://image-sensors-world.blogspot.com/feeds/posts/default"), 1090, FeedFormat.RSS, PublisherTypes.Pub_Unknown, null, null));  // Changed 3.0+
            _feedCollection.Add("PopPhoto.com", new Feed("PopPhoto.com", new Uri("http://www.popphoto.com/rss.xml"), 1500, FeedFormat.RSS, PublisherTypes.Pub_Unknown, null, null));
            _feedCollection.Add("Wired : Raw File", new Feed("Wired : Raw File", new Uri("http://www.wired.com/category/photo/feed/"), 1505, FeedFormat.RSS, PublisherTypes.Pub_Unknown, null, null));  // Changed 2.0 to 3.0+
            _feedCollection.Add("In Focus: The Atlantic", new Feed("In Focus: The Atlantic", new Uri("http://feeds.feedburner.com/theatlantic/infocus?format=xml"), 1540, FeedFormat.RSS, PublisherTypes.Pub_Unknown, null, null));    // Changed 3.0+
            _feedCollection.Add("ePHOTOzine", new Feed("ePHOTOzine", new Uri("http://feeds.feedburner.com/Ephotozine?format=xml"), 1560, FeedFormat.RSS, PublisherTypes.Pub_Unknown, null, null));    // Changed 2.0 to 3.0+
            //seed user follow feeds in instagram
            tempUserFeed = new Feed("ISO1200 mag on Instagram", instagram.GetRSSFeedUri("iso1200magazine"),
                                            1565, instagram.GetFeedFormat(), instagram.PublisherType, "iso1200magazine", "ISO1200 mag on Instagram");
            tempUserFeed.FeedType = FeedTypes.FT_User;
            this._feedCollection.Add("ISO1200 mag on Instagram", tempUserFeed);
            _feedCollection.Add("Amateur Photographer News", new Feed("Amateur Photographer News", new Uri("http://www.amateurphotographer.co.uk/feeds/news.rss"), 1750, FeedFormat.RSS, PublisherTypes.Pub_Unknown, null, null));  // Changed 3.0+
            _feedCollection.Add("Amateur Photographer Equipment Reviews", new Feed("Amateur Photographer Equipment Reviews", new Uri("http://www.amateurphotographer.co.uk/feeds/equipment.rss"), 1760, FeedFormat.RSS, PublisherTypes.Pub_Unknown, null, null));    // Changed 3.0+
            //seed user follow feeds in instagram
            tempUserFeed = new Feed("fotografia.it on Instagram", instagram.GetRSSFeedUri("fotografia.it"),
                                            1800, instagram.GetFeedFormat(), instagram.PublisherType, "fotografia.it", "fotografia.it on Instagram");
            tempUserFeed.FeedType = FeedTypes.FT_User;
            this._feedCollection.Add("fotografia.it on Instagram", tempUserFeed);
            _feedCollection.Add("FotoMagazin, Germany", new Feed("FotoMagazin, Germany", new Uri("http://www.fotomagazin.de/rss/"), 1840, FeedFormat.RSS, PublisherTypes.Pub_Unknown, null, null));  // Changed 3.0+
            tempUserFeed = new Feed("ORMS SA on Pinterest", pinterest.GetRSSFeedUri("ormsdirect"),
                                        1882, pinterest.GetFeedFormat(), pinterest.PublisherType, "ormsdirect", "ORMS SA on Pinterest");
            tempUserFeed.FeedType = FeedTypes.FT_User;
            _feedCollection.Add("ORMS SA on Pinterest", tempUserFeed);
            _feedCollection.Add("Adobe Photoshop Lightroom Killer Tips", new Feed("Adobe Photoshop Lightroom Killer Tips", new Uri("http://lightroomkillertips.com/feed/"), 2000, FeedFormat.RSS, PublisherTypes.Pub_Unknown, null, null));
            _feedCollection.Add("Dave Cross - the website", new Feed("Dave Cross - the website", new Uri("http://www.dcross.com/feed/"), 2020, FeedFormat.RSS, PublisherTypes.Pub_Unknown, null, null));    // Changed 3.0+ (not showing)
            _feedCollection.Add("Adobe Photoshop Secrets", new Feed("Adobe Photoshop Secrets", new Uri("http://feeds.feedburner.com/AdobePhotoshopSecrets?format=xml"), 2030, FeedFormat.RSS, PublisherTypes.Pub_Unknown, null, null));  // Changed 3.0+
            _feedCollection.Add("Scott Kelby's Photoshop Insider", new Feed("Scott Kelby's Photoshop Insider", new Uri("http://scottkelby.com/feed"), 2050, FeedFormat.RSS, PublisherTypes.Pub_Unknown, null, null));
            _feedCollection.Add("Planet Photoshop", new Feed("Planet Photoshop", new Uri("http://planetphotoshop.com/feed/"), 2070, FeedFormat.RSS, PublisherTypes.Pub_Unknown, null, null));    // Changed 3.0+

            _feedCollection.Add("Canon Rumors", new Feed("Canon Rumors", new Uri("https://www.canonrumors.com/feed/"), 2500, FeedFormat.RSS, PublisherTypes.Pub_Unknown, null, null));
            _feedCollection.Add("Nikon Rumors", new Feed("Nikon Rumors", new Uri("https://feeds.feedburner.com/NikonRumors?format=xml"), 2510, FeedFormat.RSS, PublisherTypes.Pub_Unknown, null, null));
            _feedCollection.Add("Nikonians News - Photography and Imaging News and Podcasts", new Feed("Nikonians News - Photography and Imaging News and Podcasts", new Uri("https://blog.nikonians.org/index.xml"), 2515, FeedFormat.RSS, PublisherTypes.Pub_Unknown, null, null));
            _feedCollection.Add("Canon Global - News / Press Releases", new Feed("Canon Global - News / Press Releases", new Uri("https://global.canon/en/rssfeed/news/index.xml"), 2520, FeedFormat.RSS, PublisherTypes.Pub_Unknown, null, null));
            _feedCollection.Add("Nikon | Imaging Products", new Feed("Nikon | Imaging Products", new Uri("http://www.nikon.com/rss/updates/imaging.rss"), 2540, FeedFormat.RSS, PublisherTypes.Pub_Unknown, null, null));   // Changed 3.0+
            _feedCollection.Add("SIGMA Blog", new Feed("SIGMA Blog", new Uri("https://blog.sigmaphoto.com/feed/"), 2550, FeedFormat.RSS, PublisherTypes.Pub_Unknown, null, null));
            _feedCollection.Add("FUJIFILM USA", new Feed("FUJIFILM USA", new Uri("http://www.fujifilmusa.com/rss/newsfeed.xml"), 2570, FeedFormat.RSS, PublisherTypes.Pub_Unknown, null, null));

        }

        #endregion

        public void ResetLastRefreshTime()
        {
            // Clearing every timestamp makes the next refresh skip the time margin and fetch all
            // subscribed feeds.
            foreach (Feed aFeed in RssFeedCollection.Values)
            {
                aFeed.LastUpdatedTimeStamp = null;
            }
        }

        public void CancelBackground()
        {
            if (_bgWorker != null)
            {
                if (IsBusy)
                {
                    // Cancellation is cooperative. The worker notices it only between feeds or
                    // after RefreshFeed returns, so this loop blocks the calling thread until the
                    // current feed finishes.
                    _cancellationTokenSource.Cancel(); //cancel the background process.
                    // Blocking with Wait while the continuation needs this thread would deadlock,
                    // so this should not be called from a context the continuation depends on.
                    Task.Delay(10).Wait();  // wait for cancel to be effective
                    while (IsBusy)
                    {
                        Task.Delay(10).Wait(); //await cancelation
                    }
                }
                // The continuation has already disposed the source, and both fields are null.
                _cancellationTokenSource = null;
                _bgWorker = null;
            }
        }


        /// <summary>
        /// Launch a background activity to refresh the feeds, this will not block
        /// </summary>
        /// <param name="PurgeOldAndUnsubscribed">Remove old and unsubscribed RSS Feeds from DB per latest cutoff date if set to true</param>
        /// <param name="MarkAllViewed">Mark all RSS items in the DB as viewed if set to true</param>
        /// <param name="InvokedFromUserAction"> 
        /// <c> True </c> the refresh occurs as a result of a click in the ui.
        /// <c> False </c> the refresh occurs as a result of a background task.
        /// This causes the backend to call the appropriate function (This refresh was user invoked or scheduled)
        /// </param>
        /// <param name="IsFirstExecution"></param>
        public void RefreshFeeds(bool PurgeOldAndUnsubscribed, bool MarkAllViewed, bool InvokedFromUserAction, bool IsFirstExecution)
        {

            _isFirstExecution = IsFirstExecution;
            _purgeOldAndUnsubscribed = PurgeOldAndUnsubscribed;
            _markAllRead = MarkAllViewed;
            _InvokedFromUserAction = InvokedFromUserAction;

            // A refresh that is already running is cancelled and waited for, so only one worker
            // ever writes to the DB at a time. The flags above are already overwritten, and the
            // old worker may still read them while it winds down.
            if (_bgWorker != null)
            {
                if (IsBusy)
                {
                    _cancellationTokenSource.Cancel(); //cancel the background process.
                    while (IsBusy)
                    {
                        Task.Delay(100).Wait(); //await cancelation
                    }
                }
                // The old task's continuation has already disposed and nulled its source.
                _bgWorker = null; //we do not clean things up here so that we can report out the progress since this is an async call and the calling app
                //will not know to call finished if we just return. Due to this delay some timer routines can trigger before the call has finished.
            }

            // These Progress objects capture the caller's synchronization context at construction,
            // so RefreshFeeds must be called from the thread that should receive the progress
            // events.
            Progress<UpdateTaskAsyncExProgress> progFunction = new Progress<UpdateTaskAsyncExProgress>();
            Progress<UpdateTaskAsyncExPreProgress> preProgFunction = new Progress<UpdateTaskAsyncExPreProgress>();
            progFunction.ProgressChanged += ProgFunction_ProgressChanged;
            preProgFunction.ProgressChanged += ProgFunction_PreProgressChanged;
            _cancellationTokenSource = new CancellationTokenSource();
            _cancelToken = _cancellationTokenSource.Token;

            // The token passed to Task.Run only stops the work if it is cancelled before the
            // delegate starts. After that, cancellation depends on the checks inside
            // _bgWorker_DoWork, which throw on a cancel, so the task ends Canceled and the
            // completion handler reports failure.
            this._bgWorker = Task.Run(() => _bgWorker_DoWork(progFunction, preProgFunction), _cancelToken)
                                .ContinueWith(retVals =>_bgWorker_RunWorkerCompleted(retVals));

        }

        private void ProgFunction_ProgressChanged(object sender, UpdateTaskAsyncExProgress e)
        {
            if (FeedRefreshPostProgress != null)
            {
                FeedRefreshPostProgress.Invoke(sender, e.ProgressPercentage, e.Feed);
            }
        }

        private void ProgFunction_PreProgressChanged(object sender, UpdateTaskAsyncExPreProgress e)
        {
            if (FeedRefreshPreProgress != null)
            {
                FeedRefreshPreProgress.Invoke(sender, e.ProgressPercentage, e.Feed);
            }
        }


        /// <summary>
        /// This runs on a thread-pool thread, so BackgroundProcessingComplete handlers must marshal
        /// to the UI thread themselves. Progress&lt;T&gt; events are instead raised on the context
        /// captured when RefreshFeeds created them.
        /// </summary>
        private void _bgWorker_RunWorkerCompleted(Task completedWork)
        {
            if (BackgroundProcessingComplete != null)
            {
                if (completedWork.IsCanceled)
                {
                    // the user cancelled
                    BackgroundProcessingComplete.Invoke(this, false, null);
                }
                else if (completedWork.Exception != null)
                {
                    // there was an error
                    BackgroundProcessingComplete.Invoke(this, false, completedWork.Exception.InnerException);
                }
                else
                {
                    // we completed normally
                    BackgroundProcessingComplete.Invoke(this, true, null);
                }
            }
            // The source is disposed before the worker field is cleared, because CancelBackground
            // and RefreshFeeds stop waiting as soon as it is null.
            this._cancellationTokenSource.Dispose();
            this._cancellationTokenSource = null;
            this._bgWorker = null;
        }

        /// <summary>
        /// Will search the FeedList for feeds that are subscribed to and set the feed attributes per the settings in the DB
        /// for those feeds. Reflects the value of the last time the DB was refreshed with the feed.
        /// </summary>
        public void GetLastFeedsSettings()
        {

            var allFeedsInDB = (IEnumerable<FeedsRow>)DBAdapter.GetAllFeedsList();
            foreach (Feed aFeed in RssFeedCollection.Values)
            {

                // First() throws InvalidOperationException if any catalogue feed, including the
                // special negative and zero IDs, has no row in the DB, so this expects every
                // catalogue ID to exist in the feeds table.
                aFeed.LastUpdatedTimeStamp = allFeedsInDB.Where(feedsTab => (feedsTab.FeedID == aFeed.ID)).Select(feedsTab => feedsTab.LastUpdatedTimeStamp).First();

            }
        }

        public int NewItems
        {
            get { return _newItems; }
            set { _newItems = value; }
        }

        public Feed AllFeed { get; set; }
        private CancellationTokenSource _cancellationTokenSource;
        private CancellationToken _cancelToken;
        private Task _bgWorker;

        private void _bgWorker_DoWork(IProgress<UpdateTaskAsyncExProgress> PostProgressFunction, IProgress<UpdateTaskAsyncExPreProgress> PreProgressFunction)
        {


            if (_purgeOldAndUnsubscribed)
            {
                DBAdapter.PurgeUnsubscribedAndOldItems(_theAppSettings.CutOffDate);
                DBAdapter.PurgeOldFollowItems(_theAppSettings.CutOffDate);
            }

            // An initial report of 3 with AllFeed tells listeners a refresh has started, even if
            // no individual feed is later fetched.
            PreProgressFunction.Report(new UpdateTaskAsyncExPreProgress() { ProgressPercentage = 3 , Feed = this.AllFeed});
            PostProgressFunction.Report(new UpdateTaskAsyncExProgress() { ProgressPercentage = 3, Feed = this.AllFeed});
            if (_markAllRead)
            {
                DBAdapter.MarkAllAsViewed();
                DBAdapter.MarkAllFollowedAsViewed();
            }
            DBAdapter.UpdateTotalFeedCount2();
            DBAdapter.UpdateTotalFollowingFeedCount();

            var theLastFeedList = (IEnumerable<FeedsRow>)DBAdapter.GetSubsListWithCount();

            //get off if theres no internet
            if (!LibUtils.IsInternetConnected())
            {
                // Offline is reported as a cancel, but the task itself still completes normally,
                // so BackgroundProcessingComplete signals success.
                PostProgressFunction.Report(new UpdateTaskAsyncExProgress() { ProgressPercentage = 3, Feed = this.AllFeed, Cancel=true});
                return;
            }

            // User-invoked refreshes allow a re-check after 5 minutes. Scheduled refreshes wait 35
            // minutes.
            long timeCheckMargin;
            if (_InvokedFromUserAction)
            {
                timeCheckMargin = new TimeSpan(0, 5, 0).Ticks;  // 5 Minutes, 300 seconds
            }
            else
            {
                timeCheckMargin = new TimeSpan(0, 35, 0).Ticks;  // 35 Minutes or 2100 seconds
            }

            //after this point no need to relay to main thread except if there were exceptions
            foreach (FeedsRow feedOfFeedList in theLastFeedList)
            {
                // The lookup is keyed by the DB row's FeedName, so every subscribed row must match
                // a name in the built-in catalogue exactly, or the indexer throws
                // KeyNotFoundException and faults the whole refresh task.
                _currentFeedBeingProcessed = _feedCollection[feedOfFeedList.FeedName];

                // The subscription is checked again per row, because the list was read before the
                // purge and mark steps.
                if (DBAdapter.GetIsSubscribed(feedOfFeedList.FeedID)) // changed for 3.0- double check to insure that we dont process unsubscribed feeds
                {

                    int itemCount = 0;

                    if (!_cancelToken.IsCancellationRequested)
                    {
                        //check here to throttle the feeds we are going to process to avoid multiple requests in a time window
                        //App invokes every 5 minutes and given we currently try to check every 30 minutes to ensure that network is availble, 35 works but 30 does not
                        if (_currentFeedBeingProcessed.LastUpdatedTimeStamp != null)
                        {
                            // LastUpdatedTimeStamp is compared as raw ticks against DateTime.Now,
                            // so the stored value must be local-time ticks. For example, a feed
                            // checked 20 minutes ago gives 12,000,000,000 ticks, which is below
                            // the 35-minute margin of 21,000,000,000, so it is skipped.
                            long timeSinceLastCheck = (DateTime.Now.Ticks - _currentFeedBeingProcessed.LastUpdatedTimeStamp.GetValueOrDefault());

                            // A feed checked exactly at the margin is also skipped, because the
                            // test is "less than or equal". A null timestamp, which
                            // ResetLastRefreshTime produces, always forces a fetch.
                            if (timeSinceLastCheck <= timeCheckMargin)
                            {
                                continue;
                            }
                        }

                        ////// Doing all processing for real feeds that are SUBSCRIBED TO ////////
                        if (feedOfFeedList.FeedID >= 5)
                        {
                            #region //// Processing for ////////
                            //subscribed feeds

                            //Let everyone know what we are doing
                            PreProgressFunction.Report(new UpdateTaskAsyncExPreProgress()
                            {
                                ProgressPercentage = 3,
                                Feed = _currentFeedBeingProcessed
                            });

                            bool downloadResult = _currentFeedBeingProcessed.RefreshFeed(FeedCutOff, _cancelToken, _theAppSettings.MaxItemsPerFeedCount);

                            if (_cancelToken.IsCancellationRequested)
                            {
                                PostProgressFunction.Report(new UpdateTaskAsyncExProgress() { ProgressPercentage = 0, Feed = _currentFeedBeingProcessed, Cancel = true });
                                _cancelToken.ThrowIfCancellationRequested();
                            }

                            if (!downloadResult)
                            {
                                PostProgressFunction.Report(new UpdateTaskAsyncExProgress() { ProgressPercentage = 0, Feed = _currentFeedBeingProcessed, Cancel = false });
                                // we continue instead at this point to keep the other feeds being fetched from grinding to a halt
                                continue;
                            }

                            //Update the feed tables with the latest feed items downloaded from above if there is no cancellation
                            try
                            {
                                // A DB failure counts as zero new items for this feed and does not
                                // stop the remaining feeds.
                                itemCount = DBAdapter.UpdateFeedsInDB(_currentFeedBeingProcessed, FeedCutOff, _theAppSettings.MaxItemsPerFeedCount, !_markAllRead);
                            }
                            catch (Exception)
                            {
                                itemCount = 0;
                            }

                            // NewItems is never reset here, so it accumulates across refreshes
                            // until the caller clears it.
                            this.NewItems += itemCount;

                            // this uses a lot of mem
                            _currentFeedBeingProcessed.FeedItems = null;

                            if (!_cancelToken.IsCancellationRequested)
                            {
                                //Let everyone know what we are done
                                PostProgressFunction.Report(new UpdateTaskAsyncExProgress()
                                {
                                    ProgressPercentage = itemCount,
                                    Feed = _currentFeedBeingProcessed
                                });
                            }

                            #endregion

                        }
                    }
                    else
                    {
                        // Feed is null on this path, so handlers must tolerate a null feed.
                        PostProgressFunction.Report(new UpdateTaskAsyncExProgress() { ProgressPercentage = itemCount, Feed = null, Cancel = true });
                        _cancelToken.ThrowIfCancellationRequested();
                    }
                }
            }
        }
    }

    public class UpdateTaskAsyncExProgress
    {
        public int ProgressPercentage { get; set; }
        public object Feed { get; set; }

        public bool Cancel { get; set; }
    }

    public class UpdateTaskAsyncExPreProgress
    {
        public int ProgressPercentage { get; set; }
        public object Feed { get; set; }
    }
}
