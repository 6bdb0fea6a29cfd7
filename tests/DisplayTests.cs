/*
 * Checks display values without touching the database: AppSettings over a MemorySettingsStore, the
 * text, image and link properties of item rows, the count strings of feed and follow rows, and the
 * addresses and names publishers give. Each test builds its objects directly, so the expected
 * strings serve as worked examples of each format.
 */
using System;
using Prime.DataLayer.RowModels;
using Prime.Example;
using Prime.DataLayerPCL.Storage;
using Prime.ReaderEngine;
using Xunit;

namespace Prime.Tests
{
    public class DisplayTests
    {
        [Fact]
        public void SettingsAreTypedOverTheCallersStore()
        {
            AppSettings.IsolatedStore = new MemorySettingsStore();
            AppSettings settings = new AppSettings();
            Assert.True(settings.AddOrUpdateValue("Key", 5));
            // AddOrUpdateValue returns true when it stores a new or changed value and false when
            // that value is already there.
            Assert.False(settings.AddOrUpdateValue("Key", 5));
            Assert.True(settings.AddOrUpdateValue("Key", 6));
            Assert.Equal(6, settings.GetValueOrDefault("Key", 0));
            settings.RemoveKey("Key");
            // Removing a key that is already gone is expected not to throw.
            settings.RemoveKey("Key");
            Assert.Equal(-2, settings.GetValueOrDefault("Key", -2));

            Assert.Equal(50, settings.MaxItemsPerFeedCount);
            settings.MaxItemsPerFeedSetting = 2;
            // Setting 2 gives 100 items per feed, against 50 by default.
            Assert.Equal(100, settings.MaxItemsPerFeedCount);
            settings.CutOffPeriod = 2;
            // CutOffPeriod 2 puts the cut-off 90 days back, checked to within a hundredth of a
            // day.
            Assert.InRange(settings.CutOffDate, DateTime.Now.AddDays(-90.01), DateTime.Now.AddDays(-89.99));
            settings.NextTileImageIndex = 9;
            // The tile index wraps, so 9 reads back as 0, matching tiles 0 to 8.
            Assert.Equal(0, settings.NextTileImageIndex);
            Assert.True(settings.BGStatus);
            settings.BGStatus = false;
            Assert.False(settings.BGStatus);
            settings.PreviousSearches = "cats";
            settings.PreviousSearches = null;
            Assert.Null(settings.PreviousSearches);
            Assert.Equal(DateTime.MinValue, settings.LastAgentRun);
            DateTime run = new DateTime(2026, 3, 4, 5, 6, 7);
            settings.LastAgentRun = run;
            Assert.Equal(run, settings.LastAgentRun);
        }

        [Fact]
        public void ItemRowsDeriveTheirDisplayValues()
        {
            FeedItemsRowModel article = new FeedItemsRowModel(new FeedItemsRow
            {
                SourceID = 500, SourceFeedName = "Digital Photography School", Author = "a", Link = "http://example.org/1",
                PlainTextDescription = new string('x', 350), PublisherType = (int)PublisherTypes.Pub_Unknown
            });
            // Under an unknown publisher, the icon text comes from the author, padded to two
            // characters and upper-cased, so "a" gives "A ". The next row has no author and takes
            // "DI" from the feed name.
            Assert.Equal("A ", article.IconText);
            // The title text is the author or, without one, the feed name, padded or cut to 25
            // characters.
            Assert.Equal("a" + new string(' ', 24), article.TitleText);
            // The summary keeps the first 200 of the 350 characters and appends " <more>".
            Assert.Equal(new string('x', 200) + " <more>", article.SummaryPlainTextDescription);
            Assert.Equal(420, article.TitleWidth);
            // With no image, this catalogue row has no placeholder and is hidden from the grid.
            // The followed Instagram row below gets placeholder_tap.png and stays visible.
            Assert.Null(article.ImageWithPlaceholder);
            Assert.False(article.IsVisibleInGrid);
            Assert.Equal(new Uri("http://example.org/1"), article.NavigateUri);

            FeedItemsRowModel pictured = new FeedItemsRowModel(new FeedItemsRow { SourceID = 500, SourceFeedName = "Digital Photography School", ImageUrl = "http://img.example.org/1.jpg" });
            Assert.Equal("DI", pictured.IconText);
            Assert.Equal("Digital Photography Schoo", pictured.TitleText);
            Assert.Equal("http://img.example.org/1.jpg", pictured.ImageWithPlaceholder);
            Assert.True(pictured.IsVisibleInGrid);
            // The base publisher has no item-level high-res address, yet the row still shows the
            // image address here.
            Assert.Equal("http://img.example.org/1.jpg", pictured.ItemLevelHighResImage);
            Assert.Equal("http://img.example.org/1.jpg", pictured.FinalUpscaledImage);

            FeedItemsRowModel followed = new FeedItemsRowModel(new FeedItemsRow { SourceID = 5003, SourceFeedName = "x", Author = "jane", PublisherType = (int)PublisherTypes.Pub_Instagram });
            Assert.Equal("IG", followed.IconText);
            // For a followed publisher, the title is the publisher name, a dash and the author.
            Assert.Equal("Instagram-jane", followed.TitleText);
            Assert.Equal("placeholder_tap.png", followed.ImageWithPlaceholder);
            Assert.Equal("placeholder_tap.png", followed.UpscaledImage);
            Assert.True(followed.IsVisibleInGrid);
        }

        [Fact]
        public void FeedRowsShowNamesWithCounts()
        {
            FeedsRow feed = new FeedsRow { FeedName = "Strobist", ItemCount = 12, NewItemCount = 3 };
            // FeedCounts reads [ItemCount,(NewItemCount)], and a name gets " - N" only when N is
            // not zero.
            Assert.Equal("[12,(3)]", feed.FeedCounts);
            Assert.Equal("Strobist - 3", feed.FeedNameWithNewCount);
            Assert.Equal("Strobist", new FeedsRowModel(new FeedsRow { FeedName = "Strobist" }).FeedNameWithNewCount);

            FollowingFeedsRow reserved = new FollowingFeedsRow { FeedID = 4999, FeedName = "<bookmarked>", NewItemCount = 2 };
            Assert.Equal("<bookmarked> - 2", reserved.AuthorNameWithNewCount);
            // The reserved bookmark row shows its feed name, while an author row shows AuthorName
            // with no count when nothing is new.
            Assert.Equal("<bookmarked> (2*)", reserved.AuthorWithNewCount);
            FollowingFeedsRow author = new FollowingFeedsRow { FeedID = 5001, FeedName = "natgeo-Instagram", AuthorID = "natgeo", AuthorName = "National Geographics" };
            Assert.Equal("National Geographics", author.AuthorNameWithNewCount);
            Assert.Equal("National Geographics", author.AuthorWithNewCount);
            Assert.Equal("[0,(0)]", author.FeedCounts);
        }

        [Fact]
        public void PublishersGiveFeedAddressesAndNames()
        {
            PubInstagram instagram = (PubInstagram)PublisherFactory.GetPublisher(PublisherTypes.Pub_Instagram);
            Assert.Equal("Instagram", instagram.Name);
            Assert.Equal(new Uri("https://www.instagram.com/natgeo/"), instagram.GetRSSFeedUri("natgeo"));
            Assert.Equal(new Uri("https://www.instagram.com/explore/tags/cats/"), instagram.GetRSSFeedUri("#cats"));
            PubPinterest pinterest = (PubPinterest)PublisherFactory.GetPublisher(PublisherTypes.Pub_Pinterest);
            Assert.Equal(new Uri("https://www.pinterest.com/ormsdirect/feed.rss"), pinterest.GetRSSFeedUri("ormsdirect"));

            PublisherBase flickr = PublisherFactory.GetPublisher(PublisherTypes.Pub_Flickr);
            Assert.Equal("Flickr", flickr.Name);
            Assert.Equal("http://img.example.org/1.jpg", flickr.GetLowResImageURI("http://img.example.org/1.jpg"));
            Assert.Null(flickr.GetItemLevelHighResImageUrl("http://img.example.org/1.jpg"));
            Assert.Null(flickr.ExtractAuthorID("<img src=\"a.jpg\">", null));
            // A number outside the named values still gets a base publisher that keeps it.
            Assert.Equal((PublisherTypes)12345, PublisherFactory.GetPublisher((PublisherTypes)12345).PublisherType);
        }
    }
}
