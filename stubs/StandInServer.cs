// Stand-in for Twitter's API v1 and its OAuth sign-in (PIN flow), and for the program's update site.
// One HTTP server on 127.0.0.1 that keeps its tokens and statuses in memory and checks the HMAC-SHA1
// signature of every signed request against the application's consumer secret and the token's secret.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace Stubs
{
    public class StandInServer
    {
        private const string ConsumerKey = "YOUR_CONSUMER_KEY";
        private const string ConsumerSecret = "YOUR_CONSUMER_SECRET";

        /// <summary>What version.txt answers.</summary>
        public string Version;
        private readonly string root;
        private readonly string screenName;
        private readonly HttpListener listener = new HttpListener();
        private readonly Random random = new Random();
        private readonly Dictionary<string, string> requestTokens = new Dictionary<string, string>();
        private readonly Dictionary<string, string> pins = new Dictionary<string, string>();
        private readonly Dictionary<string, string> accessTokens = new Dictionary<string, string>();
        private readonly SortedDictionary<long, string> statuses = new SortedDictionary<long, string>();
        private long lastId = 1000;

        public StandInServer(int port, string screenName, string version)
        {
            this.root = "http://127.0.0.1:" + port + "/";
            this.screenName = screenName;
            this.Version = version;
            listener.Prefixes.Add(root);
            listener.Start();
            Thread thread = new Thread(Serve);
            thread.IsBackground = true;
            thread.Start();
        }

        /// <summary>The user's statuses now, by id.</summary>
        public Dictionary<long, string> Statuses
        {
            get { lock (this) return new Dictionary<long, string>(statuses); }
        }

        private void Serve()
        {
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                int status = 200;
                string type = "text/xml";
                string body;
                lock (this)
                    body = Handle(context.Request, ref status, ref type);
                byte[] data = Encoding.UTF8.GetBytes(body);
                context.Response.StatusCode = status;
                context.Response.ContentType = type + "; charset=utf-8";
                context.Response.OutputStream.Write(data, 0, data.Length);
                context.Response.Close();
            }
        }

        private string Handle(HttpListenerRequest request, ref int status, ref string type)
        {
            string path = request.Url.AbsolutePath;
            Dictionary<string, string> args = new Dictionary<string, string>();
            Parse(request.Url.Query.TrimStart('?'), args);
            if (request.HasEntityBody)
                using (StreamReader reader = new StreamReader(request.InputStream))
                    Parse(reader.ReadToEnd(), args);

            type = "text/plain";
            if (path == "/version.txt")
                return Version;
            type = "text/html";
            if (path == "/releases/")
                return "<html><body><h1>りすにんぐついったー " + Version + "</h1></body></html>";
            if (path == "/oauth/authorize")
            {
                string pin;
                if (!args.ContainsKey("oauth_token") || !pins.TryGetValue(args["oauth_token"], out pin))
                {
                    status = 404;
                    return "<html><body>この認証ページは無効です。</body></html>";
                }
                return "<html><body><p>@" + screenName + " として許可しました。PIN: <b id=\"pin\">" + pin + "</b></p></body></html>";
            }

            type = "text/plain";
            Dictionary<string, string> oauth = new Dictionary<string, string>();
            foreach (Match m in Regex.Matches(request.Headers["Authorization"] ?? "", "(\\w+)=\"([^\"]*)\""))
                oauth[m.Groups[1].Value] = Uri.UnescapeDataString(m.Groups[2].Value);
            foreach (KeyValuePair<string, string> p in args)
                if (p.Key.StartsWith("oauth_"))
                    oauth[p.Key] = p.Value;

            string token;
            string tokenSecret = "";
            oauth.TryGetValue("oauth_token", out token);
            bool known = token == null ? path == "/oauth/request_token"
                : (path == "/oauth/access_token" ? requestTokens : accessTokens).TryGetValue(token, out tokenSecret);
            if (!known || !Verify(request, args, oauth, tokenSecret))
            {
                status = 401;
                return Error(path, "Could not authenticate you.");
            }

            type = "text/xml";
            switch (request.HttpMethod + " " + path)
            {
                case "POST /oauth/request_token":
                    type = "text/plain";
                    token = NewKey();
                    requestTokens[token] = NewKey();
                    pins[token] = random.Next(1000000, 10000000).ToString();
                    Console.WriteLine("Authorize page: " + root + "oauth/authorize?oauth_token=" + token);
                    return "oauth_token=" + token + "&oauth_token_secret=" + requestTokens[token] + "&oauth_callback_confirmed=true";
                case "POST /oauth/access_token":
                    type = "text/plain";
                    if (!args.ContainsKey("oauth_verifier") || args["oauth_verifier"] != pins[token])
                    {
                        status = 401;
                        return "Invalid oauth_verifier.";
                    }
                    requestTokens.Remove(token);
                    pins.Remove(token);
                    token = NewKey();
                    accessTokens[token] = NewKey();
                    return "oauth_token=" + token + "&oauth_token_secret=" + accessTokens[token] + "&user_id=1&screen_name=" + screenName;
                case "GET /1/account/verify_credentials.xml":
                    return "<?xml version=\"1.0\" encoding=\"UTF-8\"?><user><id>1</id><screen_name>" + screenName + "</screen_name></user>";
                case "POST /1/statuses/update.xml":
                    string text = args.ContainsKey("status") ? args["status"] : "";
                    string latest = null;
                    foreach (string s in statuses.Values)
                        latest = s;
                    if (text.Length > 140 || text == latest)
                    {
                        status = 403;
                        return Error(path, text.Length > 140 ? "Status is over 140 characters." : "Status is a duplicate.");
                    }
                    statuses[++lastId] = text;
                    return Status(lastId);
            }

            long id;
            Match destroy = Regex.Match(path, "^/1/statuses/destroy/(\\d+)\\.xml$");
            if (request.HttpMethod == "DELETE" && destroy.Success && long.TryParse(destroy.Groups[1].Value, out id) && statuses.ContainsKey(id))
            {
                string deleted = Status(id);
                statuses.Remove(id);
                return deleted;
            }
            status = 404;
            return Error(path, "Not found");
        }

        /// <summary>RFC 5849 3.4: the signature base string and HMAC-SHA1 with the consumer and token secrets.</summary>
        private static bool Verify(HttpListenerRequest request, Dictionary<string, string> args, Dictionary<string, string> oauth, string tokenSecret)
        {
            List<KeyValuePair<string, string>> pairs = new List<KeyValuePair<string, string>>();
            foreach (Dictionary<string, string> set in new Dictionary<string, string>[] { args, oauth })
                foreach (KeyValuePair<string, string> p in set)
                    if (p.Key != "oauth_signature" && p.Key != "realm" && (set == oauth || !p.Key.StartsWith("oauth_")))
                        pairs.Add(new KeyValuePair<string, string>(Uri.EscapeDataString(p.Key), Uri.EscapeDataString(p.Value)));
            pairs.Sort((a, b) => a.Key == b.Key ? String.CompareOrdinal(a.Value, b.Value) : String.CompareOrdinal(a.Key, b.Key));
            StringBuilder normalized = new StringBuilder();
            foreach (KeyValuePair<string, string> p in pairs)
                normalized.Append(normalized.Length == 0 ? "" : "&").Append(p.Key).Append('=').Append(p.Value);

            string url = "http://" + request.Url.Authority.ToLowerInvariant() + request.Url.AbsolutePath;
            string signatureBase = request.HttpMethod + "&" + Uri.EscapeDataString(url) + "&" + Uri.EscapeDataString(normalized.ToString());
            using (HMACSHA1 hmac = new HMACSHA1(Encoding.ASCII.GetBytes(ConsumerSecret + "&" + Uri.EscapeDataString(tokenSecret))))
            {
                string expected = Convert.ToBase64String(hmac.ComputeHash(Encoding.ASCII.GetBytes(signatureBase)));
                return oauth.ContainsKey("oauth_consumer_key") && oauth["oauth_consumer_key"] == ConsumerKey
                    && oauth.ContainsKey("oauth_signature") && oauth["oauth_signature"] == expected;
            }
        }

        private static void Parse(string form, Dictionary<string, string> into)
        {
            foreach (string pair in form.Split(new char[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] kv = pair.Split(new char[] { '=' }, 2);
                into[Uri.UnescapeDataString(kv[0].Replace('+', ' '))] = kv.Length > 1 ? Uri.UnescapeDataString(kv[1].Replace('+', ' ')) : "";
            }
        }

        private string NewKey()
        {
            return Guid.NewGuid().ToString("N");
        }

        private string Status(long id)
        {
            return "<?xml version=\"1.0\" encoding=\"UTF-8\"?><status><id>" + id + "</id><text>" + SecurityElement.Escape(statuses[id]) + "</text></status>";
        }

        private static string Error(string path, string message)
        {
            return "<?xml version=\"1.0\" encoding=\"UTF-8\"?><hash><request>" + path + "</request><error>" + message + "</error></hash>";
        }
    }
}
