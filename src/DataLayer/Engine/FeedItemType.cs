using System;

namespace Prime.DataLayer.Engine
{
    /// <summary>
    /// Enum to manage feed type
    /// </summary>
    public enum FeedItemType
    {
        /// <summary>
        /// 0 is the default for an uninitialised field.
        /// </summary>
        General = 0,
        FollowFeed = 1
    }
}
