/*
 * Runs FeedItem.ProcessDescription over hand-written descriptions and checks the image address,
 * plain text, title and ID it derives.
 */
using System;
using Prime.ReaderEngine;
using Xunit;

namespace Prime.Tests
{
    public class DescriptionTests
    {
        /// <summary>
        /// The feed's address lies under /blog/, but its BaseUri is the site root, so relative
        /// images resolve against the root: pics/a.jpg becomes the root plus pics/a.jpg.
        /// </summary>
        private static FeedItem Processed(string Description, string Title = null, PublisherTypes Publisher = PublisherTypes.Pub_Unknown)
        {
            Feed feed = new Feed("Strobist", new Uri("http://site.example.org/blog/feed"), 520, FeedFormat.RSS, Publisher, null, null);
            FeedItem item = new FeedItem(feed) { Description = Description, Title = Title };
            item.ProcessDescription();
            Assert.True(item.IsItemDescriptionProcessed);
            return item;
        }

        [Fact]
        public void ImageAddressIsTakenFromTheDescription()
        {
            Assert.Equal("http://site.example.org/pics/a.jpg", Processed("<p>x</p><img src=\"pics/a.jpg\">").ImageUrl);
            Assert.Equal("http://img.example.org/a.jpg?w=1&h=2", Processed("<img src=\"http://img.example.org/a.jpg?w=1&amp;h=2\">").ImageUrl);
            // The img tag may itself be HTML-escaped, and the next case shows src may be unquoted.
            Assert.Equal("http://img.example.org/b.png", Processed("&lt;img src=\"http://img.example.org/b.png\"&gt;").ImageUrl);
            Assert.Equal("http://img.example.org/c.jpg", Processed("<img src=http://img.example.org/c.jpg>").ImageUrl);
            // Protocol-relative addresses are dropped.
            Assert.Null(Processed("<img src=\"//cdn.example.org/d.jpg\">").ImageUrl);
            Assert.Null(Processed("no image here").ImageUrl);
        }

        [Fact]
        public void PlainTextTitleAndIDAreDerived()
        {
            FeedItem item = Processed("<p>First line</p><br/>Second &amp; <b>last</b>", "Given title", PublisherTypes.Pub_500px);
            Assert.Equal("First line" + Environment.NewLine + "Second & last", item.PlainTextDescription);
            Assert.Equal("Given title", item.Title);
            // The ID is the feed ID, a colon and the title's first ten characters, so "Given
            // title" gives "520:Given titl".
            Assert.Equal("520:Given titl", item.ID);

            item = Processed("A description long enough for a title");
            // With no title, one is built from "<untitled>", the feed ID and the first 25
            // characters of the text; a text as short as "short" adds nothing after the ID. The ID
            // then takes the first ten characters of that title, which are "<untitled>".
            Assert.Equal("<untitled>520:A description long enough", item.Title);
            Assert.Equal("520:<untitled>", item.ID);

            item = Processed("short");
            Assert.Equal("<untitled>520", item.Title);
            Assert.Equal("520:<untitled>", item.ID);

            item = Processed(new string('x', 2500), "T");
            // The 2500 characters are cut to 1970 and the read-more marker is appended.
            Assert.Equal(1970 + "..<read full article>".Length, item.PlainTextDescription.Length);
            Assert.Null(item.ID);

            item = Processed("", "Kept");
            Assert.Null(item.PlainTextDescription);
            Assert.Null(item.ID);
        }
    }
}
