using System;

namespace Prime.ReaderEngine
{
    /// <summary>
    /// A source of images. This base serves every publisher with nothing special: image addresses
    /// come back unchanged, there is no item-level high-res address and no author ID in a
    /// description, and the feed format is RSS.
    /// </summary>
    public class PublisherBase
    {
        public PublisherBase(PublisherTypes PublisherType, string Name, string IconText)
        {
            this.PublisherType = PublisherType;
            this.Name = Name;
            this.IconText = IconText;
        }

        public PublisherTypes PublisherType { get; private set; }

        public string Name { get; private set; }

        /// <summary>
        /// Text shown in place of a missing image.
        /// </summary>
        public string IconText { get; private set; }

        /// <summary>
        /// Which img tag of a description holds the item's picture, 0 for the first.
        /// </summary>
        public int ImageInItemIndex
        {
            get { return 0; }
        }

        public string GetLowResImageURI(string ImageUrl)
        {
            return ImageUrl;
        }

        public string GetUpscaledImage(string ImageUrl)
        {
            return ImageUrl;
        }

        /// <summary>
        /// Null when the publisher has no larger image for an item.
        /// </summary>
        public string GetItemLevelHighResImageUrl(string ImageUrl)
        {
            return null;
        }

        /// <summary>
        /// Null when no author ID can be read from the description.
        /// </summary>
        public string ExtractAuthorID(string Description, string AuthorName)
        {
            return null;
        }

        /// <summary>
        /// The feed address of a user, or null where the publisher has none.
        /// </summary>
        public virtual Uri GetRSSFeedUri(string UserName)
        {
            return null;
        }

        public FeedFormat GetFeedFormat()
        {
            return FeedFormat.RSS;
        }
    }
}
