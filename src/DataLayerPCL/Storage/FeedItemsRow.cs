/*
 * Column layout for stored feed items, which FollowingFeedItemsRow also inherits; sqlite-net reads
 * the attributes to build the schema, the indexes and the not-null constraints.
 */
using System;
using SQLite;

namespace Prime.DataLayerPCL.Storage
{
    public class FeedItemsRow
    {
        /// <summary>
        /// Because the key is AutoIncrement, sqlite-net fills it in on Insert, so new rows need no
        /// value here.
        /// </summary>
        [PrimaryKey]
        [AutoIncrement]
        public int FeedItemID { get; set; }

        [Indexed]
        public int SourceID { get; set; }
        [NotNull]
        public string SourceFeedName { get; set; }
        [NotNull]
        public string Title { get; set; }

        public string ID { get; set; }

        public string Author { get; set; }
        public string AuthorID { get; set; }
        [NotNull]
        public string Link { get; set; }
        public string ImageUrl { get; set; }
        public string PlainTextDescription { get; set; }

        [Indexed]
        [NotNull]
        public DateTime Published { get; set; }
        [Indexed]
        public bool Previewed { get; set; }
        [Indexed]
        public bool IsBookmarked { get; set; }
        [NotNull]
        public int PublisherType { get; set; }
        [NotNull]
        public bool HasComments { get; set; }
        [NotNull]
        public bool HasMyComments { get; set; }
    }
}
