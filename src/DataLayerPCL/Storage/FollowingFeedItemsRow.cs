/*
 * Has the same columns as FeedItemsRow but is stored in its own table, named after this class.
 */
using SQLite;

namespace Prime.DataLayerPCL.Storage
{
    public class FollowingFeedItemsRow : FeedItemsRow
    {
    }
}
