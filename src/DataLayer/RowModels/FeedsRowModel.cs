/*
 * Extends a stored feed row with an IsUpdating flag for the UI; the copy constructor transfers the
 * ten stored columns from a row read from the database.
 */
using Prime.DataLayerPCL.Storage;

namespace Prime.DataLayer.RowModels
{
    public class FeedsRowModel : FeedsRow
    {
        public FeedsRowModel()
            : base()
        {
        }

        public FeedsRowModel(FeedsRow MyBase)
            : base()
        {
            this.FeedID = MyBase.FeedID;
            this.FeedName = MyBase.FeedName;
            this.IsSubscribed = MyBase.IsSubscribed;
            this.LastUpdatedTimeStamp = MyBase.LastUpdatedTimeStamp;
            this.LatestItemTimeStamp = MyBase.LatestItemTimeStamp;
            this.ItemCount = MyBase.ItemCount;
            this.NewItemCount = MyBase.NewItemCount;
            this.FeedIconName = MyBase.FeedIconName;
            this.BookmarkCount = MyBase.BookmarkCount;
            this.ViewCount = MyBase.ViewCount;
        }

        /// <summary>
        /// The constructor does not copy this flag; it starts false and only callers set it.
        /// </summary>
        public bool IsUpdating { get; set; }
    }
}
