/*
 * Gives the Pinterest publisher with its type, name and icon text. Its feed address for a user
 * ends in the escaped user name followed by feed.rss.
 */
using System;

namespace Prime.ReaderEngine
{
    /// <summary>
    /// Pinterest: followed users.
    /// </summary>
    public class PubPinterest : PublisherBase
    {
        public PubPinterest()
            : base(PublisherTypes.Pub_Pinterest, "Pinterest", "PI")
        {
        }

        public override Uri GetRSSFeedUri(string UserName)
        {
            return new Uri("https://www.pinterest.com/" + Uri.EscapeDataString(UserName) + "/feed.rss");
        }
    }
}
