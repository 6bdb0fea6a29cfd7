/*
 * Supplies the shared test scaffolding. Reader sets up a fresh settings store, FeedList and
 * database for each test and wraps refreshing and storing. FeedServer answers HTTP requests on a
 * loopback port from an in-memory map of paths to documents. Documents builds RSS and Atom texts
 * whose dates are relative to now. A test calls Reader.Start first, adds documents to a
 * FeedServer, then points catalogue feeds at it with Reader.Serve or Reader.Store.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Prime.DataLayer.Engine;
using Prime.DataLayer.RowModels;
using Prime.Example;
using Prime.ReaderEngine;
using Xunit;

// The database path and the write lock of ReaderDataContext are process-wide statics.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Prime.Tests
{
    public static class Reader
    {
        public static DateTime Month
        {
            // Recomputed on each read, so it is always 30 days before the moment of use.
            get { return DateTime.Now.AddDays(-30); }
        }

        /// <summary>
        /// Joins the library as the calling app does: settings store, FeedList, then a fresh
        /// database through DBJobsHelper.
        /// </summary>
        public static FeedList Start()
        {
            // A new in-memory settings store for each start keeps saved settings, such as the last
            // refresh time, from carrying over between tests.
            AppSettings.IsolatedStore = new MemorySettingsStore();
            FeedList feeds = new FeedList(new AppSettings());
            DBJobsHelper helper = new DBJobsHelper(feeds);
            TaskCompletionSource<bool> done = new TaskCompletionSource<bool>();
            // Subscribed before StartDBCreateAsync so that an early completion isn't missed.
            helper.BackgroundProcessingComplete += (Sender, Successful, Error) => done.SetResult(Successful);
            // Each run uses a new database file in the temp folder, named with a new GUID.
            helper.StartDBCreateAsync(Path.Combine(Path.GetTempPath(), "prime-test-" + Guid.NewGuid() + ".db"), true);
            // Fails after 30 seconds, or if creation reports it was unsuccessful.
            Assert.True(done.Task.Wait(30000) && done.Task.Result);
            return feeds;
        }

        /// <summary>
        /// Runs RefreshFeeds and waits for BackgroundProcessingComplete.
        /// </summary>
        public static bool Refresh(FeedList Feeds, bool Purge = false, bool MarkAllViewed = false)
        {
            TaskCompletionSource<bool> done = new TaskCompletionSource<bool>();
            // TrySetResult accepts a second completion event without throwing.
            FeedList.BackgroundFeedProcessingEventHandler handler = (Sender, Successful, Error) => done.TrySetResult(Successful);
            Feeds.BackgroundProcessingComplete += handler;
            Feeds.RefreshFeeds(Purge, MarkAllViewed, true, false);
            Assert.True(done.Task.Wait(30000));
            // The completion event alone is not taken as idle; IsBusy must also clear, so the next
            // call starts from an idle FeedList.
            Assert.True(SpinWait.SpinUntil(() => !Feeds.IsBusy, 5000));
            // Removed so the handler doesn't stay attached to the FeedList across calls.
            Feeds.BackgroundProcessingComplete -= handler;
            return done.Task.Result;
        }

        /// <summary>
        /// Points a catalogue feed at this machine's feed server, keeping its name and ID.
        /// </summary>
        public static Feed Serve(FeedList Feeds, string FeedName, Uri Address)
        {
            Feed original = Feeds.GetFeedFromFeedName(FeedName);
            // The format is always given as RSS, and the served document decides whether RSS or
            // Atom is read.
            Feed local = new Feed(FeedName, Address, original.ID, FeedFormat.RSS, original.FeedPublisherType, original.AuthorID, original.AuthorName);
            // Replacing the entry by name keeps the catalogue ID, so the stored items belong to
            // the catalogue feed.
            Feeds.RssFeedCollection[FeedName] = local;
            return local;
        }

        /// <summary>
        /// Downloads a served document into a catalogue feed and stores its items, as the refresh
        /// does; returns the stored items of that feed, newest first.
        /// </summary>
        public static List<FeedItemsRowModel> Store(FeedList Feeds, FeedServer Server, string FeedName, string Document)
        {
            // A new 32-digit hex path for each call, so successive stores on one server don't
            // overwrite each other's documents.
            string path = Guid.NewGuid().ToString("N");
            Server.Documents[path] = Document;
            Feed feed = Serve(Feeds, FeedName, Server.UriOf(path));
            Assert.True(feed.RefreshFeed(Month, CancellationToken.None, 50));
            DBAdapter.UpdateFeedsInDB(feed, Month, 50, true);
            int total, unread;
            // Lists the stored items for that feed ID; the total and unread counts are discarded.
            return DBAdapter.GetAllFeedsItems3(out total, out unread, Month, feed.ID);
        }
    }

    /// <summary>
    /// Serves feed documents from 127.0.0.1 and counts the requests.
    /// </summary>
    public sealed class FeedServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly int _port;
        public readonly Dictionary<string, string> Documents = new Dictionary<string, string>();
        public int Requests;
        public int DelayMilliseconds;

        public FeedServer()
        {
            // Binding port 0 lets the system pick a free port; the probe is then stopped so
            // HttpListener can take that port.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            _port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            _listener.Prefixes.Add("http://127.0.0.1:" + _port + "/");
            _listener.Start();
            // The loop runs on the thread pool, is not awaited, and ends once Dispose closes the
            // listener.
            Task.Run(Serve);
        }

        public Uri UriOf(string Path)
        {
            return new Uri("http://127.0.0.1:" + _port + "/" + Path);
        }

        private async Task Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync();
                }
                catch (Exception)
                {
                    // GetContextAsync throws once the listener is closed, and that ends the loop.
                    return;
                }
                // Counted on arrival, before the delay, so a test can see a request that has not
                // yet been answered.
                Interlocked.Increment(ref Requests);
                await Task.Delay(DelayMilliseconds);
                string document;
                lock (Documents)
                {
                    // The path is matched without its leading slash: UriOf("rss") requests /rss,
                    // which is looked up as "rss".
                    Documents.TryGetValue(context.Request.Url.AbsolutePath.TrimStart('/'), out document);
                }
                // An unknown path gets a 404 with an empty body.
                context.Response.StatusCode = document == null ? 404 : 200;
                if (document != null)
                {
                    byte[] body = Encoding.UTF8.GetBytes(document);
                    context.Response.OutputStream.Write(body, 0, body.Length);
                }
                context.Response.Close();
            }
        }

        public void Dispose()
        {
            // Closing the listener makes the pending GetContextAsync fail, which stops Serve.
            _listener.Close();
        }
    }

    /// <summary>
    /// Feed documents whose items are dated hours before now, inside the reader's cut-off.
    /// </summary>
    public static class Documents
    {
        /// <summary>
        /// Item i gets link example.org/rss/i, guid rss-i and a pubDate i+1 hours before now in RFC
        /// 1123 form, so Rss("a", "b") dates a one hour ago and b two hours ago.
        /// </summary>
        public static string Rss(params string[] Titles)
        {
            StringBuilder items = new StringBuilder();
            for (int index = 0; index < Titles.Length; index++)
            {
                // The description is HTML escaped once for XML, so &amp;amp; becomes &amp; inside
                // the HTML; its image src is a relative path.
                items.AppendFormat("<item><title>{0}</title><link>http://example.org/rss/{1}</link><guid>rss-{1}</guid>" +
                    "<pubDate>{2}</pubDate><author>ann@example.org</author>" +
                    "<description>&lt;p&gt;About {0} &amp;amp; more&lt;/p&gt;&lt;img src=\"/img/{1}.jpg\" /&gt;</description></item>",
                    Titles[index], index, DateTime.UtcNow.AddHours(-1 - index).ToString("R"));
            }
            return "<?xml version=\"1.0\"?><rss version=\"2.0\"><channel><title>T</title><link>http://example.org/</link><description>D</description>" + items + "</channel></rss>";
        }

        public static string Atom(params string[] Titles)
        {
            StringBuilder entries = new StringBuilder();
            for (int index = 0; index < Titles.Length; index++)
            {
                // Entries carry an absolute image URL in their HTML content and an ISO 8601 UTC
                // updated time, again i+1 hours back.
                entries.AppendFormat("<entry><title>{0}</title><id>atom-{1}</id><link rel=\"alternate\" href=\"http://example.org/atom/{1}\"/>" +
                    "<updated>{2}</updated><author><name>Bob</name></author>" +
                    "<content type=\"html\">&lt;div&gt;{0} text&lt;img src=\"http://img.example.org/{1}.png\"&gt;&lt;/div&gt;</content></entry>",
                    Titles[index], index, DateTime.UtcNow.AddHours(-1 - index).ToString("yyyy-MM-ddTHH:mm:ssZ"));
            }
            return "<?xml version=\"1.0\"?><feed xmlns=\"http://www.w3.org/2005/Atom\"><title>T</title><id>urn:t</id><updated>" +
                DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ") + "</updated>" + entries + "</feed>";
        }
    }
}
