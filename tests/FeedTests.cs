/*
 * Exercises Feed.RefreshFeed against documents served from a local FeedServer, then checks how
 * DBAdapter stores and lists the parsed items. Both tests start a fresh database with Reader.Start
 * and move catalogue feeds onto local addresses with Reader.Serve. The first test checks the
 * fields derived from RSS and Atom items once they are stored. The second checks the cut-off date
 * and the item limit, and that RefreshFeed returns false for missing, non-feed, unreachable or
 * cancelled fetches.
 */
using System;
using System.Linq;
using System.Threading;
using Prime.DataLayer.Engine;
using Prime.DataLayer.RowModels;
using Prime.ReaderEngine;
using Xunit;

namespace Prime.Tests
{
    public class FeedTests
    {
        [Fact]
        public void RssAndAtomItemsAreReadAndStoredWithDerivedFields()
        {
            FeedList feeds = Reader.Start();
            using (FeedServer server = new FeedServer())
            {
                server.Documents["rss"] = Documents.Rss("Cat portraits", "Harbour at dusk");
                server.Documents["atom"] = Documents.Atom("Mountain light");
                // The catalogue marks both RSS; the documents tell them apart.
                Feed rss = Reader.Serve(feeds, "Digital Photography School", server.UriOf("rss"));
                Feed atom = Reader.Serve(feeds, "Flickr Blog", server.UriOf("atom"));

                // Items are checked on the Feed first, then written with UpdateFeedsInDB and read
                // back through the list query.
                Assert.True(rss.RefreshFeed(Reader.Month, CancellationToken.None, 50));
                Assert.True(atom.RefreshFeed(Reader.Month, CancellationToken.None, 50));
                Assert.Equal(2, rss.FeedItems.Count);
                Assert.NotNull(rss.LastUpdatedTimeStamp);
                DBAdapter.UpdateFeedsInDB(rss, Reader.Month, 50, true);
                DBAdapter.UpdateFeedsInDB(atom, Reader.Month, 50, true);

                int total, unread;
                // The list is expected newest first, and Documents.Rss dates item 0 one hour ago
                // and item 1 two hours ago, so "Cat portraits" comes first.
                FeedItemsRowModel stored = DBAdapter.GetAllFeedsItems3(out total, out unread, Reader.Month, 500).First();
                Assert.Equal("Cat portraits", stored.Title);
                Assert.Equal("http://example.org/rss/0", stored.Link);
                Assert.Equal("rss-0", stored.ID);
                // The description arrives as escaped HTML containing &amp;; the plain text drops
                // the tags and the image and decodes the entity to a single &.
                Assert.Equal("About Cat portraits & more", stored.PlainTextDescription);
                Assert.Equal(server.UriOf("").ToString() + "/img/0.jpg", stored.ImageUrl);
                // Item 0 is dated one hour before now in UTC, and the six-minute window either
                // side allows for run time. Because Published is compared with DateTime.Now, it is
                // expected in local time.
                Assert.InRange(stored.Published, DateTime.Now.AddHours(-1.1), DateTime.Now.AddHours(-0.9));
                Assert.Equal(2, total);

                // The list for 170 is expected to hold just the one Atom entry, so Single() also
                // checks that nothing else landed there.
                FeedItemsRowModel atomItem = DBAdapter.GetAllFeedsItems3(out total, out unread, Reader.Month, 170).Single();
                Assert.Equal("Mountain light", atomItem.Title);
                Assert.Equal("http://example.org/atom/0", atomItem.Link);
                Assert.Equal("Bob", atomItem.Author);
                Assert.Equal("Mountain light text", atomItem.PlainTextDescription);
                // Unlike the RSS case, the Atom image src is absolute and is expected back
                // unchanged.
                Assert.Equal("http://img.example.org/0.png", atomItem.ImageUrl);
                Assert.InRange(atomItem.Published, DateTime.Now.AddHours(-1.1), DateTime.Now.AddHours(-0.9));
            }
        }

        [Fact]
        public void RefreshFeedKeepsCutOffAndLimitAndFailsOnBadAnswers()
        {
            FeedList feeds = Reader.Start();
            using (FeedServer server = new FeedServer())
            {
                server.Documents["rss"] = Documents.Rss("one", "two", "three", "four");
                server.Documents["broken"] = "<html>not a feed</html>";
                Feed feed = Reader.Serve(feeds, "Strobist", server.UriOf("rss"));
                // Items are dated 1, 2, 3 and 4 hours ago, so a 3.5-hour cut-off admits the first
                // three, and the limit of 2 keeps "one" and "two".
                Assert.True(feed.RefreshFeed(DateTime.Now.AddHours(-3.5), CancellationToken.None, 2));
                Assert.Equal(new[] { "one", "two" }, feed.FeedItems.Select(Item => Item.Title));
                // With a 2.5-hour cut-off only the items 1 and 2 hours old qualify, so the count
                // stays 2 even under a limit of 50.
                Assert.True(feed.RefreshFeed(DateTime.Now.AddHours(-2.5), CancellationToken.None, 50));
                Assert.Equal(2, feed.FeedItems.Count);

                // Nothing listens on port 1.
                foreach (Uri address in new[] { server.UriOf("missing"), server.UriOf("broken"), new Uri("http://127.0.0.1:1/feed") })
                {
                    // Serve replaces the "Strobist" catalogue entry on each pass. FeedServer
                    // answers 404 for "missing", while "broken" comes back with status 200 but
                    // holds HTML rather than a feed.
                    Feed failing = Reader.Serve(feeds, "Strobist", address);
                    Assert.False(failing.RefreshFeed(Reader.Month, CancellationToken.None, 50));
                    Assert.Null(failing.LastUpdatedTimeStamp);
                }
                CancellationTokenSource cancelled = new CancellationTokenSource();
                cancelled.Cancel();
                // The token is cancelled before the call, so even a reachable feed is expected to
                // report false.
                Assert.False(feed.RefreshFeed(Reader.Month, cancelled.Token, 50));
            }
        }
    }
}
