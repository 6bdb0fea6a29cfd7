using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.ServiceModel.Syndication;
using System.Threading;
using System.Xml;

namespace Prime.ReaderEngine
{
    /// <summary>
    /// One feed of the catalogue or of a followed publisher, with the items of its last download.
    /// </summary>
    public class Feed
    {
        /// <summary>
        /// Uses the process's default proxy settings.
        /// </summary>
        private static readonly HttpClient _httpClient = new HttpClient();

        private Uri _feedUri;

        /// <summary>
        /// The format is not kept: RefreshFeed tells RSS 2.0 and Atom apart by the document itself.
        /// </summary>
        public Feed(string FeedName, Uri FeedUri, int ID, FeedFormat Format, PublisherTypes FeedPublisherType, string AuthorID, string AuthorName)
        {
            this.FeedName = FeedName;
            this._feedUri = FeedUri;
            this.ID = ID;
            this.FeedPublisherType = FeedPublisherType;
            this.Publisher = PublisherFactory.GetPublisher(FeedPublisherType);
            this.AuthorID = AuthorID;
            this.AuthorName = AuthorName;
            this.FeedType = FeedTypes.FT_General;
        }

        public int ID { get; set; }

        public string FeedName { get; private set; }

        public FeedTypes FeedType { get; set; }

        public PublisherTypes FeedPublisherType { get; private set; }

        public PublisherBase Publisher { get; private set; }

        public string AuthorID { get; private set; }

        public string AuthorName { get; private set; }

        /// <summary>
        /// The site root of the feed's address, put before relative image addresses.
        /// </summary>
        public Uri BaseUri
        {
            get { return new Uri(_feedUri, "/"); }
        }

        public bool PurgeFaceBookCDNinImage { get; set; }

        /// <summary>
        /// The items of the last good download.
        /// </summary>
        public List<FeedItem> FeedItems { get; set; }

        /// <summary>
        /// Local DateTime ticks of the last good download, null if there was none.
        /// </summary>
        public long? LastUpdatedTimeStamp { get; set; }

        /// <summary>
        /// Downloads the feed and reads its entries published from CutOff on, at most MaxItems of
        /// them. Returns false, leaving the items and LastUpdatedTimeStamp as they were, when the
        /// download or the reading fails or Token is cancelled.
        /// </summary>
        public bool RefreshFeed(DateTime CutOff, CancellationToken Token, short MaxItems)
        {
            List<FeedItem> items = new List<FeedItem>();
            try
            {
                byte[] document = _httpClient.GetByteArrayAsync(_feedUri, Token).GetAwaiter().GetResult();
                SyndicationFeed syndicationFeed;
                using (XmlReader reader = XmlReader.Create(new MemoryStream(document)))
                {
                    syndicationFeed = SyndicationFeed.Load(reader);
                }

                foreach (SyndicationItem entry in syndicationFeed.Items)
                {
                    // Atom entries often carry only their last-updated date.
                    DateTimeOffset date = entry.PublishDate != DateTimeOffset.MinValue ? entry.PublishDate : entry.LastUpdatedTime;
                    if (date.LocalDateTime < CutOff)
                    {
                        continue;
                    }
                    if (items.Count >= MaxItems)
                    {
                        break;
                    }

                    TextSyndicationContent content = entry.Content as TextSyndicationContent;
                    SyndicationPerson author = entry.Authors.FirstOrDefault();
                    SyndicationLink link = entry.Links.FirstOrDefault(aLink => aLink.RelationshipType == null || aLink.RelationshipType == "alternate");
                    items.Add(new FeedItem(this)
                    {
                        Title = entry.Title == null ? null : entry.Title.Text,
                        Link = link == null ? null : link.GetAbsoluteUri().ToString(),
                        Description = content != null ? content.Text : (entry.Summary == null ? null : entry.Summary.Text),
                        Author = author == null ? null : (author.Name ?? author.Email),
                        Published = date.LocalDateTime,
                        ID = entry.Id
                    });
                }
            }
            catch (Exception)
            {
                return false;
            }

            FeedItems = items;
            LastUpdatedTimeStamp = DateTime.Now.Ticks;
            return true;
        }
    }
}
