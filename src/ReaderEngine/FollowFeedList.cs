using Prime.DataLayer.Engine;
using Prime.Lib;
using Prime.DataLayerPCL.Storage;
using Prime.ReaderEngine;

namespace Prime.ReaderEngine
{
    public class FollowFeedList
    {

        #region special feed list IDs

        //Follow Feeds.
        public const int TEMPFEEDID = 9999;
        //this is where the main entry is saved in the roaming settings.
        public const string LASTFOLLOWINGFEEDIDSETTING = "FOLLOWINGFEEDID";
        /// <summary>
        /// The following-feed IDs sit from 4998 upward, apart from the catalogue IDs used in
        /// FeedList, which stay below 2600.
        /// </summary>
        public const int SEEDFOLLOWINGFEEDID = 5000;
        public const int BOOKMARKEDFOLLOWINGFEEDID = 4999;
        public const int ALLFOLLOWINGFEEDID = 4998;

        #endregion

    }
}
