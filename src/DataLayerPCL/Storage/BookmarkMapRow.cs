/*
 * Maps a bookmark slot to a feed item; BookmarkIndex is not auto-incremented, so callers must
 * supply unique values.
 */
using SQLite;

namespace Prime.DataLayerPCL.Storage
{
    public class BookmarkMapRow
    {
        [PrimaryKey]
        [NotNull]
        public int BookmarkIndex { get; set; }

        public short SourceTable { get; set; }

        [NotNull]
        public int FeedItemID { get; set; }
    }
}
