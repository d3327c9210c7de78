// Stand-in for the drarinex web site: it answers the requests that drarinex.shared makes, as the proxy
// that ProxyHelper.UseProxy sends them to (http://*:8888/). Its subscribers and tracks come from
// site.xml and the WAV files beside it; uploads and error reports are kept in memory only.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
using System.Xml.Linq;

namespace DrarinexSite
{
    public class Site
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly List<XElement> _subscribers;
        private readonly List<XElement> _tracks;
        private readonly Dictionary<string, byte[]> _songs = new Dictionary<string, byte[]>();

        public readonly List<string> ErrorReports = new List<string>();

        public Site(string dataFile)
        {
            XElement site = XElement.Load(dataFile);
            _subscribers = site.Elements("subscriber").ToList();
            _tracks = site.Elements("track").ToList();
            foreach (XElement track in _tracks)
                _songs[Id(track)] = File.ReadAllBytes(Path.Combine(Path.GetDirectoryName(dataFile), (string)track.Attribute("file")));
        }

        public static void Main(string[] args)
        {
            new Site(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "site.xml")).Start();
            Console.WriteLine("drarinex site stand-in listening at http://*:8888/");
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            _listener.Prefixes.Add("http://*:8888/");
            _listener.Start();
            new Thread(Listen) { IsBackground = true }.Start();
        }

        private void Listen()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context = _listener.GetContext();
                try
                {
                    Answer(context.Request, context.Response);
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine(e);
                    context.Response.StatusCode = 500;
                }
                context.Response.Close();
            }
        }

        private void Answer(HttpListenerRequest request, HttpListenerResponse response)
        {
            MemoryStream body = new MemoryStream();
            request.InputStream.CopyTo(body);
            string page = request.Url.AbsolutePath.Substring(request.Url.AbsolutePath.LastIndexOf('/') + 1);
            string mode = page + "?" + request.QueryString["mode"];
            byte[] answer;

            if (page == "song_manager.php")
            {
                if (!_songs.TryGetValue(Guid(request.QueryString["track_id"]), out answer))
                {
                    response.StatusCode = 404;
                    return;
                }
                response.ContentType = "audio/wav";
            }
            else if (mode == "requestfilter.php?loginsubscriber")
                answer = Xml(Login(HttpUtility.ParseQueryString(Encoding.ASCII.GetString(body.ToArray()))));
            else if (mode == "requestfilter.php?gettracksbysubscriberguid")
            {
                string subscriber = Guid(request.QueryString["id"]);
                answer = Xml(new XElement("tracks", _tracks.Where(t => Guid(Owner(t).Element("guid").Value) == subscriber).Select(Track)));
            }
            else if (mode == "requestfilter.php?gettrackbyguid")
                answer = Xml(new XElement("tracks", _tracks.Where(t => Id(t) == Guid(request.QueryString["id"])).Select(Track)));
            else if (mode == "requestfilter.php?mixererror")
            {
                string filename;
                string report = Encoding.ASCII.GetString(FilePart(body.ToArray(), out filename));
                Console.WriteLine("error report: {0}", report);
                ErrorReports.Add(report);
                answer = Xml(new XElement("ok"));
            }
            else if (mode == "master_song.php?uploadsong")
                answer = Xml(Upload(request.Cookies["uniqueid"], body.ToArray()));
            else
            {
                response.StatusCode = 404;
                return;
            }
            response.ContentLength64 = answer.Length;
            response.OutputStream.Write(answer, 0, answer.Length);
        }

        private XElement Login(System.Collections.Specialized.NameValueCollection form)
        {
            MD5 md5 = MD5.Create();
            foreach (XElement subscriber in _subscribers)
            {
                byte[] hash = md5.ComputeHash(Encoding.ASCII.GetBytes((string)subscriber.Attribute("password")));
                if ((string)subscriber.Attribute("username") == form["username"]
                    && BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant() == form["password"])
                    return new XElement("subscriber", subscriber.Elements());
            }
            return new XElement("error", "Unknown user name or wrong password.");
        }

        private XElement Upload(Cookie uniqueId, byte[] body)
        {
            XElement owner = _subscribers.FirstOrDefault(s => uniqueId != null && Guid(s.Element("guid").Value) == Guid(uniqueId.Value));
            if (owner == null)
                return new XElement("error", "Please log on before you upload a song.");

            string filename;
            string id = System.Guid.NewGuid().ToString("N");
            _songs[id] = FilePart(body, out filename);
            _tracks.Add(new XElement("track", new XAttribute("owner", owner.Attribute("username").Value),
                new XElement("name", filename), new XElement("flash_guid", id), new XElement("id", _tracks.Count + 1)));
            return new XElement("uploadsong", new XElement("trackid", id), new XElement("filename", filename));
        }

        /// <summary>The file in a multipart body, whose lines may end in \n or \r\n.</summary>
        private static byte[] FilePart(byte[] body, out string filename)
        {
            string text = Encoding.GetEncoding(28591).GetString(body);
            int start = text.IndexOf("filename=\"") + 10;
            filename = text.Substring(start, text.IndexOf('"', start) - start);
            Match headerEnd = new Regex("\r?\n\r?\n").Match(text, start);
            start = headerEnd.Index + headerEnd.Length;
            int end = text.LastIndexOf("\r\n" + text.Substring(0, text.IndexOf('\n')).TrimEnd('\r'));
            return body.Skip(start).Take(end - start).ToArray();
        }

        private XElement Track(XElement track)
        {
            XElement owner = Owner(track);
            return new XElement("track", track.Elements(),
                new XElement("subscriber_id", owner.Attribute("id").Value),
                new XElement("subscriber_pseudonym", owner.Element("pseudonym").Value));
        }

        private XElement Owner(XElement track)
        {
            return _subscribers.First(s => (string)s.Attribute("username") == (string)track.Attribute("owner"));
        }

        private static string Id(XElement track)
        {
            return Guid(track.Element("flash_guid").Value);
        }

        private static string Guid(string guid)
        {
            System.Guid result;
            return System.Guid.TryParse(guid, out result) ? result.ToString("N") : string.Empty;
        }

        // the root element straight after the declaration, as the library reads it
        private static byte[] Xml(XElement root)
        {
            return Encoding.UTF8.GetBytes("<?xml version=\"1.0\" encoding=\"utf-8\"?>" + root.ToString(SaveOptions.DisableFormatting));
        }
    }
}
