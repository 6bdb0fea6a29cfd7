using System;

namespace Prime.ReaderEngine
{
    /// <summary>
    /// Instagram: followed users and hashtags.
    /// </summary>
    public class PubInstagram : PublisherBase
    {
        public PubInstagram()
            : base(PublisherTypes.Pub_Instagram, "Instagram", "IG")
        {
        }

        /// <summary>
        /// A user name gives the user's page; an argument starting with '#' gives the tag's page.
        /// </summary>
        public override Uri GetRSSFeedUri(string UserName)
        {
            if (UserName.StartsWith("#"))
            {
                return new Uri("https://www.instagram.com/explore/tags/" + Uri.EscapeDataString(UserName.Substring(1)) + "/");
            }
            return new Uri("https://www.instagram.com/" + Uri.EscapeDataString(UserName) + "/");
        }
    }
}
