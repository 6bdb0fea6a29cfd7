/*
 * Stored feed with item counters and two computed labels; [Ignore] keeps the labels out of the
 * table.
 */
using SQLite;

namespace Prime.DataLayerPCL.Storage
{
    public class FeedsRow
    {
        [PrimaryKey]
        [NotNull]
        public int FeedID { get; set; }
        [NotNull]
        public string FeedName { get; set; }
        [NotNull]
        public bool IsSubscribed { get; set; }
        /// <summary>
        /// Nullable, so a feed that was never updated stores NULL rather than zero.
        /// </summary>
        public long? LastUpdatedTimeStamp { get; set; }
        public long? LatestItemTimeStamp { get; set; }
        public int ItemCount { get; set; }
        public int NewItemCount { get; set; }
        public string FeedIconName { get; set; }
        public int BookmarkCount { get; set; }
        public int ViewCount { get; set; }

        [Ignore]
        public string FeedCounts
        {
            // Example: ItemCount 12 and NewItemCount 3 give "[12,(3)]".
            get { return string.Format("[{0},({1})]", ItemCount, NewItemCount); }
        }

        [Ignore]
        public string FeedNameWithNewCount
        {
            get
            {
                // With zero or negative new counts only the name shows, so "Tech - 3" would read
                // "Tech".
                if (NewItemCount > 0)
                    return string.Format("{0} - {1}", FeedName, NewItemCount);
                else
                    return string.Format("{0}", FeedName);
            }
        }
    }
}
