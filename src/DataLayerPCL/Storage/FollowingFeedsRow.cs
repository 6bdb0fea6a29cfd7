/*
 * Stored followed feed or author, with counters and display labels. The [Ignore] properties are
 * computed from the columns and are never written to the table. Which label text is used depends
 * on the feed ID range and on whether AuthorID is set.
 */
using SQLite;
using Prime.ReaderEngine;

namespace Prime.DataLayerPCL.Storage
{
    public class FollowingFeedsRow
    {
        [PrimaryKey]
        [NotNull]
        public int FeedID { get; set; }

        [Indexed]
        [NotNull]
        public int PublisherType { get; set; }
        [NotNull]
        public string FeedName { get; set; }
        
        [NotNull]
        public bool IsSubscribed { get; set; }

        [NotNull]
        public short FeedType { get; set; }

        [Indexed]
        public string AuthorID { get; set; }
        public string AuthorName { get; set; }
        /// <summary>
        /// Unlike in FeedsRow these timestamps are not nullable, so an unset value stores zero.
        /// </summary>
        public long LastUpdatedTimeStamp { get; set; }
        public long LatestItemTimeStamp { get; set; }

        public int ItemCount { get; set; }
        public int NewItemCount { get; set; }

        public string AuthorImageURI { get; set; }
        public int BookmarkCount { get; set; }
        public int ViewCount { get; set; }

        [Ignore]
        public string FeedCounts
        {
            // Same format as FeedsRow: 12 items with 3 new give "[12,(3)]".
            get { return string.Format("[{0},({1})]", ItemCount, NewItemCount); }
        }

        [Ignore]
        public string FeedNameWithNewCount
        {
            get
            {
                if (NewItemCount > 0)
                    return string.Format("{0} - {1}", FeedName, NewItemCount);
                else
                    return string.Format("{0}", FeedName);
            }
        }

        [Ignore]
        public string AuthorNameWithNewCount
        {
            get
            {
                // IDs below the seed value use the feed-name label; the others use AuthorName,
                // which formats as empty when null, giving for example " - 4".
                if (FeedID < FollowFeedList.SEEDFOLLOWINGFEEDID)
                {
                    //non publisher
                    return FeedNameWithNewCount;
                }
                else
                {
                    if (NewItemCount > 0)
                        return string.Format("{0} - {1}", AuthorName, NewItemCount);
                    else
                        return string.Format("{0}", AuthorName);
                }
            }
        }

        [Ignore]
        public string AuthorWithNewCount
        {
            get
            {
                // A null AuthorID picks FeedName even if AuthorName is set; with 4 new items the
                // result reads "Name (4*)".
                if (NewItemCount > 0)
                    return string.Format("{0} ({1}*)", (AuthorID == null ? FeedName : AuthorName), NewItemCount);
                else
                    return string.Format("{0}", (AuthorID == null ? FeedName : AuthorName));
            }
        }
    }
}
