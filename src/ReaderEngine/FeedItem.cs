/*
 * Represents one entry of a parent Feed and turns its raw HTML description into display fields.
 * ProcessDescription works on whatever Description holds when it is called. It decodes escaped
 * markup, picks the publisher's chosen image from the img tags and rewrites that URL. It then
 * strips tags into PlainTextDescription, fills in a fallback Title and ID, and sets the processed
 * flag. Every ImageUrl assignment passes through the setter, which stores the publisher's
 * low-resolution form. SourceID, Publisher and the image logic all read the parent feed that the
 * constructor stores.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Net;

using System.Text.RegularExpressions;

namespace Prime.ReaderEngine
{
    public class FeedItem
    {
        /// <summary>
        /// Captures the quoted src value in group 1; the alternation also admits non-http values
        /// such as relative paths.
        /// </summary>
        static Regex _imageRegex = new Regex("src=\"(http[^\"]*|[^\"]*)\"", RegexOptions.IgnoreCase);
        static Regex _imageRegex_500px = new Regex("src=\"(http[^\"]*)\"", RegexOptions.IgnoreCase);
        /// <summary>
        /// Matches an unquoted src= followed by an http URL ending in .jpg or .png; the greedy .*
        /// runs to the last such extension on the line.
        /// </summary>
        static Regex _imageRegex_Boston = new Regex("src=(http.*\\.(jpg|png))", RegexOptions.IgnoreCase);
        /// <summary>
        /// Matches a quoted src ending in .jpg or .png with no scheme required; the greedy .* can
        /// run past closing quotes up to the last matching extension and quote on the line.
        /// </summary>
        static Regex _imageRegex_WithoutBase = new Regex("src=\"(.*\\.(jpg|png))\"", RegexOptions.IgnoreCase);
        /// <summary>
        /// The greedy .* before the semicolon places Imgurl after the last ;src= or ;url=, up to
        /// .jpg. For "a.php?w=1&amp;amp;url=http%3A%2F%2Fh%2Fp.jpg", Imgurl is
        /// "http%3A%2F%2Fh%2Fp.jpg".
        /// </summary>
        static Regex _fbcdnEscapeRegex = new Regex(".*;(src|url)=(?<Imgurl>.*\\.jpg)",
RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.IgnorePatternWhitespace | RegexOptions.Singleline);
        /// <summary>
        /// pre is everything before a size segment such as /s130x130/, and post is the file name
        /// after it; the unescaped dot in post matches any character before jpg.
        /// </summary>
        static Regex _fbcdnEscapeRegexv2014 = new Regex(@"(?<pre>.*)/\w\d{1,3}x\d{1,3}/(?<post>[^.]*.jpg).*",
RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.IgnorePatternWhitespace | RegexOptions.Singleline);
        /// <summary>
        /// Works like the 2014 pattern but also requires a /cN.N.N.N segment right before the size
        /// segment, which falls outside both named groups; post may end in jpg or png.
        /// </summary>
        static Regex _fbcdnEscapeRegexv2014_akamai = new Regex(@"(?<pree>.*)(/c\d{1,3}.\d{1,3}.\d{1,3}.\d{1,3})/\w\d{1,3}x\d{1,3}/(?<post>[^.]*.(jpg|png)).*",
RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.IgnorePatternWhitespace | RegexOptions.Singleline);


        private const string _IMAGEURLREGEX = "src=\"(http[^\"]*|[^\"]*)\"";
        private const string _IMAGEURLREGEX_500PX = "src=\"(http[^\"]*)\"";
        private const string _IMAGEURLREGEX_BOSTONGLOBE = "src=(http.*\\.(jpg|png))";
        private const string _IMAGEURLREGEX_WITHOUTBASE = "src=\"(.*\\.(jpg|png))\"";
        private const string _VIDEOURLREGEX = "\"(?<UTurl>http://www\\.(youtube\\.com|youtube-nocookie\\.com|youtu\\.be)/(watch\\?v=(?<id>\\w{11})|embed/(?<id>\\w{11}))[^\"]*)\"";
        private const string _ALTERNATEVIDEOURLREGEX = "\"(?<UTurl>http://www\\.youtube-nocookie\\.com/embed[^\"]*)\"";

        private string _description;

        private Feed _parentFeed;

        internal Feed ParentFeed
        {
            get { return _parentFeed; }
        }

        private bool _itemDescriptionProcessed;
        public bool IsItemDescriptionProcessed
        {
            [SuppressMessage("Microsoft.Usage", "CA1811:AvoidUncalledPrivateCode", Justification = "Can be used later.")]
            get
            {
                return _itemDescriptionProcessed;
            }

            set
            {
                _itemDescriptionProcessed = value;
            }
        }

        static char[] _ltrimchars = new char[] { '\r', '\n' };

        public void ProcessDescription()
        {
            // An empty or null description still marks the item processed, leaving
            // PlainTextDescription, Title and ID untouched.
            if (String.IsNullOrEmpty(_description))
            {
                _itemDescriptionProcessed = true;
                return;
            }

            // Post processing.
            // These should have already been decoded at the publisher level.
            if (_description.IndexOf("&lt;") >= 0)
            {
                // Decoding the whole text when it contains &lt; turns escaped markup into real
                // tags, so the img search and tag stripping below can see them.
                _description = WebUtility.HtmlDecode(_description);
            }

            // We want to set the src attribyte if only the img tag exists in the description.
            int idxOfImgTag = _description.IndexOf("<img", 0, StringComparison.OrdinalIgnoreCase);
            // All image regex searches start at the first <img, so src attributes earlier in the
            // text are ignored.
            if (idxOfImgTag >= 0)
            {
                // AuthorID is extracted only for feeds whose ID is below
                // FollowFeedList.SEEDFOLLOWINGFEEDID; otherwise it keeps its current value, which
                // a blank Author then copies.
                if (ParentFeed.ID < FollowFeedList.SEEDFOLLOWINGFEEDID)
                {
                    AuthorID = _parentFeed.Publisher.ExtractAuthorID(_description, null);
                }

                if (Author == null || Author.Trim() == String.Empty)
                {
                    Author = AuthorID;
                }

                // The main image in a description can come in any position starting with the 2nd ones. The 1st image appears
                // to always be a pixel sized image.
                MatchCollection matches = _imageRegex.Matches(_description, idxOfImgTag);

                // ImageInItemIndex is zero-based, so an index of 1 needs at least two matches.
                // When the quoted pattern finds too few, the unquoted and then the scheme-less
                // patterns are tried in turn. If all three fall short, ImageUrl keeps its prior
                // value.
                if (matches.Count < _parentFeed.Publisher.ImageInItemIndex + 1)
                {
                    matches = _imageRegex_Boston.Matches(_description, idxOfImgTag);
                    if (matches.Count < _parentFeed.Publisher.ImageInItemIndex + 1)
                    {
                        matches = _imageRegex_WithoutBase.Matches(_description, idxOfImgTag);
                    }
                }

                if (matches.Count >= _parentFeed.Publisher.ImageInItemIndex + 1)
                {
                    string imageurl = matches[_parentFeed.Publisher.ImageInItemIndex].Groups[1].Value;

                    // If its not HTML encoded then encode it.
                    if (imageurl.Contains("&amp;"))
                    {
                        ImageUrl = WebUtility.HtmlDecode(imageurl);
                    }
                    else
                    {
                        ImageUrl = WebUtility.HtmlEncode(imageurl);
                    }

                    if (!ImageUrl.StartsWith("//", StringComparison.OrdinalIgnoreCase)
                        && !ImageUrl.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                    {
                        ImageUrl = ParentFeed.BaseUri.ToString() + ImageUrl;
                    }

                    // IndexOf > 0 requires the marker after the first character. The extracted URL
                    // is percent-unescaped and then HTML-encoded again.
                    if (_parentFeed.PurgeFaceBookCDNinImage)
                    {
                        //If in URL format
                        if (ImageUrl.IndexOf("src=", 0, StringComparison.OrdinalIgnoreCase) > 0
                            || ImageUrl.IndexOf("url=", 0, StringComparison.OrdinalIgnoreCase) > 0)
                        {
                            Match m = _fbcdnEscapeRegex.Match(ImageUrl);
                            if (m.Success)
                            {
                                string imgsrc = m.Groups["Imgurl"].Value;
                                ImageUrl = WebUtility.HtmlEncode(Uri.UnescapeDataString(imgsrc));
                            }
                        }

                            //FBCDN removal in 2014.
                        else if (ImageUrl.Contains("fbcdn.net/"))
                        {
                            Match m = _fbcdnEscapeRegexv2014.Match(ImageUrl);
                            if (m.Success)
                            {
                                string pre = m.Groups["pre"].Value;
                                string post = m.Groups["post"].Value;
                                ImageUrl = WebUtility.HtmlEncode(Uri.UnescapeDataString(pre + "/" + post));
                                //Purge /v/
                                ImageUrl = ImageUrl.Replace("/v/", "/");
                                //Lowres
                                ImageUrl = ImageUrl.Replace("_n.jpg", "_t.jpg");

                            }
                        }
                    }

                    // The double-encoded form must be replaced first, because replacing "&amp;"
                    // alone turns "&amp;amp;" into "&amp;" instead of "&".
                    ImageUrl = ImageUrl.Replace("&amp;amp;", "&");
                    ImageUrl = ImageUrl.Replace("&amp;", "&");

                    // Any value not starting with http, including protocol-relative ones, is
                    // cleared to null.
                    if (!ImageUrl.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                    {
                        ImageUrl = null;
                    }
                }
            }

            //Try and remove tags.
            if (_description.Contains("<"))
            {
                // <p[^>]?> only matches <p> with at most one extra character, so paragraph tags
                // with attributes become no newline and are removed by the general tag pattern
                // instead.
                PlainTextDescription = Regex.Replace(_description, "<p[^>]?>", Environment.NewLine);
                PlainTextDescription = Regex.Replace(PlainTextDescription, "<br\\s*/>", Environment.NewLine);

                // Being non-greedy and newline-aware, this removes each tag separately, including
                // tags that span lines.
                PlainTextDescription = Regex.Replace(PlainTextDescription, "<(.|\\n)*?>", String.Empty);
                // Collapses runs of two or more CRLF pairs into one Environment.NewLine.
                PlainTextDescription = Regex.Replace(PlainTextDescription, "(\\r\\n){2,}", Environment.NewLine);
            }
            else
            {
                PlainTextDescription = _description;
            }

            // Entities are decoded only after stripping, so an encoded &lt; in the text survives
            // as a literal < instead of being taken for a tag.
            PlainTextDescription = WebUtility.HtmlDecode(PlainTextDescription);

            if (PlainTextDescription.Length > 2000)
            {
                // Text over 2000 characters keeps its first 1970 plus a 21-character marker, 1991
                // characters in all before trimming.
                PlainTextDescription = PlainTextDescription.Substring(0, 1970) + "..<read full article>";
            }

            PlainTextDescription = PlainTextDescription.Trim();

            if (Title == null || Title.Trim() == String.Empty)
            {
                // A missing title becomes "<untitled>" plus SourceID, a colon and the first 25
                // characters of the plain text, but only when that text is longer than 25
                // characters.
                if (PlainTextDescription.Trim() != String.Empty && PlainTextDescription.Trim().Length > 25)
                {
                    Title = String.Format("<untitled>{0}:{1}", SourceID, PlainTextDescription.Substring(0, 25));
                }
            }

            if (ID == null || ID.Trim() == String.Empty)
            {
                // The derived ID is SourceID, a colon and the first 10 title characters: SourceID
                // 7 with title "Morning news roundup" gives "7:Morning ne".
                if (Title != null && Title.Trim() != String.Empty && Title.Trim().Length > 10)
                {
                    ID = String.Format("{0}:{1}", SourceID, Title.Substring(0, 10));
                }
            }

            if (Title == null || Title.Trim() == String.Empty)
            {
                Title = String.Format("<untitled>{0}", SourceID);
                // As a last resort, Title becomes "<untitled>7" for SourceID 7 and ID is
                // overwritten even if already set. Its first 10 title characters are "<untitled>",
                // giving "7:<untitled>".
                ID = String.Format("{0}:{1}", SourceID, Title.Substring(0, 10));
            }

            _itemDescriptionProcessed = true;
        }

        public string Description
        {
            get { return _description; }
            set { _description = value; }
        }

        public string Source { get; set; }

        /// <summary>
        /// Read live from the parent feed's ID each time.
        /// </summary>
        public int SourceID { get { return _parentFeed.ID; } }
        public string Title { get; set; }
        public string ID { get; set; }
        public string Author { get; set; }
        public string AuthorID { get; set; }
        public PublisherBase Publisher
        {
            get { return _parentFeed.Publisher; }
        }
        public string Link { get; set; }

        private string _imageUrl;
        public string ImageUrl
        {
            get
            {
                return _imageUrl;
            }
            set
            {
                if (value == null)
                {
                    _imageUrl = null;
                    return;
                }

                // The publisher is looked up from ParentFeed.FeedPublisherType rather than taken
                // from the feed's Publisher property. Its GetLowResImageURI result is what gets
                // stored, so every assignment in ProcessDescription, including intermediate ones,
                // is converted.
                PublisherBase pub = PublisherFactory.GetPublisher(ParentFeed.FeedPublisherType);
                _imageUrl = pub.GetLowResImageURI(value);
            }
        }


        public string VideoUrl { get; set; }

        public string PlainTextDescription { get; set; }

        public DateTime Published { get; set; }

        /// <summary>
        /// The stored parent supplies SourceID, Publisher, BaseUri and the image settings that
        /// ProcessDescription and the ImageUrl setter read.
        /// </summary>
        public FeedItem(Feed ParentFeed)
        {
            _parentFeed = ParentFeed;
        }

    }
}
