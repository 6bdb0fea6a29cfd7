// STAND-IN: the feed sites, which can't be reached here. Not part of the library.
// An HTTP proxy on 127.0.0.1 that answers each "GET http://HOST/PATH" with the file HOST.xml of
// its feed folder (404 where there is none) and refuses CONNECT, so https feeds fail. Each
// document is served with its items' dates moved to the last hours before the request, newest
// first, so that they stay inside the reader's cut-off; nothing else is changed.
// Usage: FeedServer PORT [FOLDER]   (FOLDER defaults to stubs/feeds)
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace Prime.Stubs.FeedServer
{
    public static class Program
    {
        public static void Main(string[] Args)
        {
            int port = int.Parse(Args[0]);
            string folder = Args.Length > 1 ? Args[1] : Path.Combine("stubs", "feeds");
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine("Feed sites stand-in on 127.0.0.1:{0}, serving {1}", port, Path.GetFullPath(folder));
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                Task.Run(() => Answer(client, folder));
            }
        }

        private static void Answer(TcpClient Client, string Folder)
        {
            using (Client)
            using (NetworkStream stream = Client.GetStream())
            {
                StreamReader reader = new StreamReader(stream, Encoding.ASCII);
                string[] request = (reader.ReadLine() ?? "").Split(' ');
                while (!string.IsNullOrEmpty(reader.ReadLine()))
                {
                }

                Uri address;
                if (request.Length < 2 || request[0] != "GET" || !Uri.TryCreate(request[1], UriKind.Absolute, out address))
                {
                    Reply(stream, "405 Method Not Allowed", "");
                    return;
                }
                string file = Path.Combine(Folder, address.Host + ".xml");
                if (!File.Exists(file))
                {
                    Reply(stream, "404 Not Found", "");
                    return;
                }
                Console.WriteLine("GET {0} -> {1}", address, file);
                Reply(stream, "200 OK", Retimed(XDocument.Load(file)));
            }
        }

        /// <summary>
        /// Dates item n (from 0) n + 1 hours before now: RSS pubDate, Atom published and updated.
        /// </summary>
        private static string Retimed(XDocument Document)
        {
            XElement[] items = Document.Descendants().Where(Element => Element.Name.LocalName == "item" || Element.Name.LocalName == "entry").ToArray();
            for (int index = 0; index < items.Length; index++)
            {
                DateTime date = DateTime.UtcNow.AddHours(-1 - index);
                foreach (XElement dated in items[index].Elements())
                {
                    if (dated.Name.LocalName == "pubDate")
                    {
                        dated.Value = date.ToString("R");
                    }
                    else if (dated.Name.LocalName == "published" || dated.Name.LocalName == "updated")
                    {
                        dated.Value = date.ToString("yyyy-MM-ddTHH:mm:ssZ");
                    }
                }
            }
            return Document.Declaration + Environment.NewLine + Document.ToString();
        }

        private static void Reply(NetworkStream Stream, string Status, string Body)
        {
            byte[] body = Encoding.UTF8.GetBytes(Body);
            byte[] head = Encoding.ASCII.GetBytes("HTTP/1.1 " + Status + "\r\nContent-Type: application/xml; charset=utf-8\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\n\r\n");
            Stream.Write(head, 0, head.Length);
            Stream.Write(body, 0, body.Length);
        }
    }
}
