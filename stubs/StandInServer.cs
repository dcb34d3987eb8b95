// Stand-in for Twitter's API v1, its OAuth sign-in by PIN and the program's update site: an HTTP server on
// 127.0.0.1 with tokens and statuses in memory, checking each request's HMAC-SHA1 signature.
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
        public string Version;
        private readonly string root;
        private readonly string screenName;
        // token: { secret, PIN }; an access token has no PIN
        private readonly Dictionary<string, string[]> tokens = new Dictionary<string, string[]>();
        public readonly SortedDictionary<long, string> Statuses = new SortedDictionary<long, string>();
        private long lastId = 1000;

        public StandInServer(int port, string screenName, string version)
        {
            this.root = "http://127.0.0.1:" + port + "/";
            this.screenName = screenName;
            this.Version = version;
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(root);
            listener.Start();
            Thread thread = new Thread(() =>
            {
                while (true)
                    Serve(listener.GetContext());
            });
            thread.IsBackground = true;
            thread.Start();
        }

        private void Serve(HttpListenerContext context)
        {
            int status = 200;
            string body = Handle(context.Request, ref status);
            byte[] data = Encoding.UTF8.GetBytes(body);
            context.Response.StatusCode = status;
            context.Response.ContentType = (body.StartsWith("<html>") ? "text/html" : "text/xml") + "; charset=utf-8";
            context.Response.OutputStream.Write(data, 0, data.Length);
            context.Response.Close();
        }

        private string Handle(HttpListenerRequest request, ref int status)
        {
            string path = request.Url.AbsolutePath;
            string key;
            string[] token = null;
            Dictionary<string, string> args = new Dictionary<string, string>();
            using (StreamReader reader = new StreamReader(request.InputStream))
                foreach (string pair in (request.Url.Query.TrimStart('?') + "&" + reader.ReadToEnd()).Split(new char[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    string[] kv = (pair + "=").Split('=');
                    args[Uri.UnescapeDataString(kv[0].Replace('+', ' '))] = Uri.UnescapeDataString(kv[1].Replace('+', ' '));
                }

            if (path == "/version.txt")
                return Version;
            if (path == "/releases/")
                return "<html>りすにんぐついったー " + Version + "</html>";
            // Twitter asks the user to sign in and press Allow; this stub shows the PIN at once to
            // any GET that names a request token.
            if (path == "/oauth/authorize" && args.TryGetValue("oauth_token", out key) && tokens.TryGetValue(key, out token) && token[1] != null)
                return "<html>@" + screenName + " として許可しました。PIN: <b id=\"pin\">" + token[1] + "</b></html>";

            foreach (Match m in Regex.Matches(request.Headers["Authorization"] ?? "", "(\\w+)=\"([^\"]*)\""))
                args[m.Groups[1].Value] = Uri.UnescapeDataString(m.Groups[2].Value);
            // a request token signs only the exchange for an access token, which signs the rest
            bool known = args.TryGetValue("oauth_token", out key)
                ? tokens.TryGetValue(key, out token) && (token[1] != null) == (path == "/oauth/access_token")
                : path == "/oauth/request_token";
            // The stub checks only the consumer key and the signature and accepts any
            // oauth_timestamp, whereas Twitter rejects requests whose timestamp is too far from
            // its clock.
            if (!known || !Verify(request, args, token == null ? "" : token[0]))
            {
                status = 401;
                return Error("Could not authenticate you.");
            }

            switch (request.HttpMethod + " " + path)
            {
                case "POST /oauth/request_token":
                    key = Guid.NewGuid().ToString("N");
                    tokens[key] = new string[] { Guid.NewGuid().ToString("N"), new Random().Next(1000000, 10000000).ToString() };
                    Console.WriteLine("Authorize page: " + root + "oauth/authorize?oauth_token=" + key);
                    return "oauth_token=" + key + "&oauth_token_secret=" + tokens[key][0] + "&oauth_callback_confirmed=true";
                case "POST /oauth/access_token":
                    string verifier;
                    if (!args.TryGetValue("oauth_verifier", out verifier) || verifier != token[1])
                    {
                        status = 401;
                        return "Invalid oauth_verifier.";
                    }
                    tokens.Remove(key);
                    key = Guid.NewGuid().ToString("N");
                    tokens[key] = new string[] { Guid.NewGuid().ToString("N"), null };
                    return "oauth_token=" + key + "&oauth_token_secret=" + tokens[key][0] + "&user_id=1&screen_name=" + screenName;
                case "GET /1/account/verify_credentials.xml":
                    // Twitter returns a full user object here; this stub returns only id and
                    // screen_name.
                    return "<user><id>1</id><screen_name>" + screenName + "</screen_name></user>";
                case "POST /1/statuses/update.xml":
                    string text, latest = null;
                    args.TryGetValue("status", out text);
                    foreach (string s in Statuses.Values)
                        latest = s;
                    if (text == null || text.Length > 140 || text == latest)
                    {
                        status = 403;
                        return Error(text == latest ? "Status is a duplicate." : "Status is over 140 characters.");
                    }
                    Statuses[++lastId] = text;
                    return Status(lastId);
            }

            long id;
            Match destroy = Regex.Match(path, "^/1/statuses/destroy/(\\d+)\\.xml$");
            if (request.HttpMethod == "DELETE" && destroy.Success && long.TryParse(destroy.Groups[1].Value, out id) && Statuses.ContainsKey(id))
            {
                string deleted = Status(id);
                Statuses.Remove(id);
                return deleted;
            }
            status = 404;
            return Error("Not found.");
        }

        /// <summary>RFC 5849 3.4: the signature base string, signed with the consumer secret and the token secret.</summary>
        private static bool Verify(HttpListenerRequest request, Dictionary<string, string> args, string tokenSecret)
        {
            List<string> pairs = new List<string>();
            foreach (KeyValuePair<string, string> p in args)
                if (p.Key != "oauth_signature" && p.Key != "realm")
                    pairs.Add(Uri.EscapeDataString(p.Key) + "\n" + Uri.EscapeDataString(p.Value));
            pairs.Sort(String.CompareOrdinal);
            string url = "http://" + request.Url.Authority.ToLowerInvariant() + request.Url.AbsolutePath;
            string signatureBase = request.HttpMethod + "&" + Uri.EscapeDataString(url) + "&" + Uri.EscapeDataString(String.Join("&", pairs.ToArray()).Replace("\n", "="));
            string signature;
            using (HMACSHA1 hmac = new HMACSHA1(Encoding.ASCII.GetBytes("YOUR_CONSUMER_SECRET&" + Uri.EscapeDataString(tokenSecret))))
                signature = Convert.ToBase64String(hmac.ComputeHash(Encoding.ASCII.GetBytes(signatureBase)));
            string consumerKey, sent;
            return args.TryGetValue("oauth_consumer_key", out consumerKey) && consumerKey == "YOUR_CONSUMER_KEY"
                && args.TryGetValue("oauth_signature", out sent) && sent == signature;
        }

        private string Status(long id)
        {
            return "<status><id>" + id + "</id><text>" + SecurityElement.Escape(Statuses[id]) + "</text></status>";
        }

        private static string Error(string message)
        {
            return "<hash><error>" + message + "</error></hash>";
        }
    }
}
