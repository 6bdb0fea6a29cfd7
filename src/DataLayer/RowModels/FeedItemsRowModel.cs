/*
 * Wraps a stored feed item with values ready for data binding: a shortened summary, a title width,
 * a preview-state color, two-letter icon text, padded title text, image URLs and a navigation Uri.
 * Most getters compute their value once and keep it in a private field, so later changes to the
 * underlying columns are not reflected. A null result is not cached and is computed again on the
 * next read. The image getters ask the publisher that PublisherFactory returns for the item's
 * PublisherType. They also write their result into the shared FinalUpscaledImage field, so the
 * value seen there depends on which image getter ran last.
 */
using System;
using System.Linq;
using Prime.DataLayerPCL.Storage;
using Prime.ReaderEngine;

namespace Prime.DataLayer.RowModels
{
    public class FeedItemsRowModel : FeedItemsRow
    {
        /// <summary>
        /// Caches for the lazy getters below; null means the value has not been computed yet.
        /// </summary>
        private string _iconText = null;
        private string _titleText = null;
        private string _imageWithPlaceholder = null;
        private string _finalUpscaledImage = null;
        private string _itemLevelHighResImage = null;
        private string _upScaledImage = null;
        private Uri _navigateUri = null;

        /// <summary>
        /// Static, so every instance shares the two values that NewItemColor picks between.
        /// </summary>
        private static long _newItemBrush = 0xff000000;
        private static long _oldItemBrush = 0xff000000;

        public FeedItemsRowModel() : base()
        {
        }

        /// <summary>
        /// Copies the stored columns from a row read from the database, then seeds
        /// FinalUpscaledImage from UpscaledImage.
        /// </summary>
        public FeedItemsRowModel(FeedItemsRow MyBase)
            : base()
        {
            this.FeedItemID = MyBase.FeedItemID;
            this.SourceID = MyBase.SourceID;
            this.SourceFeedName = MyBase.SourceFeedName;
            this.Title = MyBase.Title;
            this.ID = MyBase.ID;
            this.Author = MyBase.Author;
            this.AuthorID = MyBase.AuthorID;
            this.Link = MyBase.Link;
            this.ImageUrl = MyBase.ImageUrl;
            this.Published = MyBase.Published;
            this.Previewed = MyBase.Previewed;
            this.PlainTextDescription = MyBase.PlainTextDescription;
            this.IsBookmarked = MyBase.IsBookmarked;
            this.PublisherType = MyBase.PublisherType;

            // Reading UpscaledImage here runs its publisher lookup and fills its cache at
            // construction, so PublisherType, ImageUrl and SourceID must already be copied above.
            _finalUpscaledImage = this.UpscaledImage;
        }

        public string SummaryPlainTextDescription
        {
            get
            {
                // Example: a 250-character description returns its first 200 characters plus "
                // <more>", 207 characters in all.
                if (PlainTextDescription == null)
                    return String.Empty;
                else if (PlainTextDescription.Length <= 200)
                    return PlainTextDescription;
                else
                return PlainTextDescription.Substring(0, 200) + " <more>";
            }
        }

        public int TitleWidth
        {
            get
            {
                // Only a null ImageUrl gives the wider 420; an empty string still counts as having
                // an image and gives 288.
                if (ImageUrl == null)
                    return 420;
                else
                    return 288;
            }

        }

        /// <summary>
        /// Mark which items are preveiwed. Bind to many UI elements
        /// </summary>
        public long NewItemColor
        {
            get
            {
                if (this.Previewed)
                {
                    return _oldItemBrush;
                }
                else
                {
                    return _newItemBrush;
                }
            }
        }

        /// <summary>
        /// For use with list box - to place feed in top most visible
        /// </summary>
        public int RowID { get; set; }

        /// <summary>
        /// Text to show when no image is avaiable
        /// </summary>
        public string IconText
        {
            get
            {
                // Once set, the cached text is returned even if Author or SourceFeedName change
                // later.
                if (_iconText != null) return _iconText;

                // Items at or above the Twitter publisher type take their icon text from the
                // publisher instead of from the author.
                if (SourceID >= (int)PublisherTypes.Twitter)
                {
                    _iconText = this.Publisher.IconText;
                    return _iconText;
                }

                if (!string.IsNullOrWhiteSpace(this.Author))
                {
                    // Appending two spaces guarantees Substring(0, 2) has enough characters:
                    // author "j" becomes "j  " and yields "J ".
                    _iconText = (this.Author + "  ").Substring(0, 2).ToUpper();
                }
                else
                {
                    // A null SourceFeedName concatenates as empty, which gives two spaces.
                    _iconText = (this.SourceFeedName + "  ").Substring(0, 2).ToUpper();
                }

                return _iconText;
            }
        }

        /// <summary>
        /// Text to show when no image is avaiable
        /// </summary>
        public string TitleText
        {
            get
            {
                if (_titleText != null) return _titleText;

                if (SourceID >= (int)PublisherTypes.Twitter)
                {
                    // This branch does no padding or truncation, so its length varies.
                    _titleText = this.Publisher.Name + "-" + this.Author;
                    return _titleText;
                }

                if (!string.IsNullOrWhiteSpace(this.Author))
                {
                    // Pads with 25 spaces and cuts to exactly 25 characters: a 30-character author
                    // is truncated to 25, and a 5-character one gets 20 trailing spaces.
                    _titleText = (this.Author + "                         ").Substring(0, 25);
                }
                else
                {
                    _titleText = (this.SourceFeedName + "                         ").Substring(0, 25);
                }

                return _titleText;
            }
        }

        /// <summary>
        /// Shows an upscaled image if it's available, otherwise default image
        /// </summary>
        public string ImageWithPlaceholder
        {
            get
            {
                if (_imageWithPlaceholder != null) return _imageWithPlaceholder;

                string imageurl = null;
                // For a null or empty ImageUrl, only sources at or above the Twitter type get the
                // placeholder; the others stay null, which is not cached.
                if (string.IsNullOrEmpty(ImageUrl))
                {
                    if (SourceID >= (int)PublisherTypes.Twitter)
                        imageurl = "placeholder_tap.png";
                }
                else
                {
                    imageurl = ImageUrl;
                }

                _imageWithPlaceholder = imageurl;
                return _imageWithPlaceholder;
            }
        }

        /// <summary>
        /// the upscaled image....
        /// </summary>
        public string FinalUpscaledImage
        {
            get
            {
                // Holds whatever the constructor, UpscaledImage or ItemLevelHighResImage last
                // computed, unless a caller set it directly afterwards.
                return _finalUpscaledImage;
            }
            set { _finalUpscaledImage = value; }
        }

        public string ItemLevelHighResImage
        {
            get
            {
                // A cached hit returns without touching FinalUpscaledImage, so that field keeps
                // whatever a later UpscaledImage computation stored.
                if (_itemLevelHighResImage != null)
                {
                    return _itemLevelHighResImage;
                }

                // When no high-res URL exists, ImageUrl is returned. Either way, FinalUpscaledImage
                // is overwritten.
                string imageurl = Publisher.GetItemLevelHighResImageUrl(this.ImageUrl);
                //if Null, use default tag

                if (imageurl == null)
                {
                    _itemLevelHighResImage = this.ImageUrl;
                    _finalUpscaledImage = _itemLevelHighResImage;
                    return _itemLevelHighResImage;
                }
                else
                {
                    _itemLevelHighResImage = imageurl;
                    _finalUpscaledImage = _itemLevelHighResImage;
                    return _itemLevelHighResImage;
                }
            }
        }

        /// <summary>
        /// Shows an upscaled image from pre-defined list
        /// </summary>
        public string UpscaledImage
        {
            get
            {
                if (_upScaledImage != null)
                {
                    return _upScaledImage;
                }

                // The publisher is resolved afresh here; a null lookup for a source below the
                // Twitter type stays null and is retried on each read.
                string imageurl = Publisher.GetUpscaledImage(this.ImageUrl);
                //if Null, use default tag

                if (imageurl == null && SourceID >= (int)PublisherTypes.Twitter)
                    imageurl = "placeholder_tap.png";

                _upScaledImage = imageurl;
                _finalUpscaledImage = _upScaledImage;
                return _upScaledImage;
            }
        }

        public bool IsVisibleInGrid
        {
            get
            {
                // Reading UpscaledImage may run its lookup and overwrite FinalUpscaledImage if the
                // value was not already cached.
                if (!string.IsNullOrEmpty(this.UpscaledImage)) return true;
                if (SourceID >= (int)PublisherTypes.Twitter) return true;

                return false;
            }
        }

        public Uri NavigateUri
        {
            get
            {
                if (_navigateUri != null)
                {
                    return _navigateUri;
                }

                // Link must be an absolute URI; a relative or malformed value makes the Uri
                // constructor throw, and nothing is cached in that case.
                _navigateUri = new Uri(Link, UriKind.Absolute);
                return _navigateUri;
            }
        }

        public PublisherBase Publisher
        {
            // Not cached: each read asks PublisherFactory again, using the stored PublisherType
            // cast to PublisherTypes.
            get { return PublisherFactory.GetPublisher((PublisherTypes)this.PublisherType); }
        }
    }
}
