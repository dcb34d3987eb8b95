/*
 * Signs HTTP requests with OAuth HMAC-SHA1, using the consumer key and secret plus the current
 * token and secret. GetAuthorizeUrl clears the token, fetches a request token and returns the
 * authorize address. GetAccessToken, called afterwards with the PIN, signs with that request token
 * and swaps in the access token for later calls. Both go through GetContent, which returns the
 * status and body even for error responses.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;

/// <summary>OAuth 1.0a (RFC 5849, HMAC-SHA1) で署名した HTTP 通信</summary>
public class HttpConnectionOAuth
{
    private string consumerKey;
    private string consumerSecret;
    private string token;
    private string tokenSecret;

    public void Initialize(string consumerKey, string consumerSecret, string accessToken, string accessTokenSecret, string username)
    {
        this.consumerKey = consumerKey;
        this.consumerSecret = consumerSecret;
        this.token = accessToken;
        this.tokenSecret = accessTokenSecret;
    }

    /// <summary>エラーのステータスも例外にせず返します</summary>
    public HttpStatusCode GetContent(string method, Uri requestUri, Dictionary<string, string> param, ref string content, Dictionary<string, string> headerInfo)
    {
        Dictionary<string, string> oauth = new Dictionary<string, string>();
        oauth.Add("oauth_consumer_key", consumerKey);
        oauth.Add("oauth_nonce", Guid.NewGuid().ToString("N"));
        oauth.Add("oauth_signature_method", "HMAC-SHA1");
        oauth.Add("oauth_timestamp", ((long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds).ToString());
        oauth.Add("oauth_version", "1.0");
        // The request-token call runs with an empty token, so oauth_token is left out of both the
        // signature and the header.
        if (!String.IsNullOrEmpty(token))
            oauth.Add("oauth_token", token);

        List<string> query = new List<string>();
        foreach (KeyValuePair<string, string> p in param ?? new Dictionary<string, string>())
            query.Add(Uri.EscapeDataString(p.Key) + "=" + Uri.EscapeDataString(p.Value));
        // query holds only the caller's parameters, for the body or URL. pairs adds the oauth_
        // values, so both sets are signed.
        List<string> pairs = new List<string>(query);
        foreach (KeyValuePair<string, string> p in oauth)
            pairs.Add(p.Key + "=" + Uri.EscapeDataString(p.Value));
        // 署名の基になる文字列: メソッド、URL、名前順に並べた全パラメータ
        pairs.Sort((a, b) => String.CompareOrdinal(a.Split('=')[0], b.Split('=')[0]));
        // GetLeftPart(Path) drops any query and fragment, so only the scheme, host and path enter
        // the base string.
        string signatureBase = method + "&" + Uri.EscapeDataString(requestUri.GetLeftPart(UriPartial.Path)) + "&" + Uri.EscapeDataString(String.Join("&", pairs.ToArray()));
        // The key is the escaped consumer secret, an ampersand and the escaped token secret. With
        // no token secret the key ends in the ampersand.
        using (HMACSHA1 hmac = new HMACSHA1(Encoding.ASCII.GetBytes(Uri.EscapeDataString(consumerSecret) + "&" + Uri.EscapeDataString(tokenSecret ?? ""))))
            oauth.Add("oauth_signature", Convert.ToBase64String(hmac.ComputeHash(Encoding.ASCII.GetBytes(signatureBase))));

        List<string> header = new List<string>();
        foreach (KeyValuePair<string, string> p in oauth)
            header.Add(p.Key + "=\"" + Uri.EscapeDataString(p.Value) + "\"");
        string body = String.Join("&", query.ToArray());
        // A GET with {count: 5} goes to requestUri plus "?count=5". A POST sends the same string
        // as its form body.
        HttpWebRequest request = (HttpWebRequest)WebRequest.Create(method == "POST" || body.Length == 0 ? requestUri : new Uri(requestUri + "?" + body));
        request.Method = method;
        request.Headers["Authorization"] = "OAuth " + String.Join(", ", header.ToArray());
        // Turning off Expect: 100-continue makes the POST send its body at once instead of waiting
        // for an interim reply.
        request.ServicePoint.Expect100Continue = false;
        if (method == "POST")
        {
            request.ContentType = "application/x-www-form-urlencoded";
            using (StreamWriter writer = new StreamWriter(request.GetRequestStream()))
                writer.Write(body);
        }

        HttpWebResponse response;
        try
        {
            response = (HttpWebResponse)request.GetResponse();
        }
        catch (WebException ex)
        {
            // Failures with no response, such as a lost connection, rethrow. HTTP errors fall
            // through and return their status and body.
            if (ex.Response == null)
                throw;
            response = (HttpWebResponse)ex.Response;
        }
        using (response)
        using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
        {
            content = reader.ReadToEnd();
            return response.StatusCode;
        }
    }

    /// <summary>リクエストトークンを取得し、認証ページのアドレスを返します(失敗したらnull)</summary>
    public string GetAuthorizeUrl()
    {
        // Clearing the token makes GetContent sign with the consumer secret alone. The oob
        // callback asks for a PIN instead of a redirect.
        this.token = "";
        this.tokenSecret = "";
        if (!GetToken("oauth/request_token", "oauth_callback", "oob"))
            return null;
        return Belvetra.りすにんぐついったー.Properties.Settings.Default.TwitterApiUrl + "oauth/authorize?oauth_token=" + Uri.EscapeDataString(token);
    }

    /// <summary>PIN をアクセストークンに交換し、以後それで署名します</summary>
    public bool GetAccessToken(string pin, out string accessToken, out string accessTokenSecret)
    {
        bool ok = GetToken("oauth/access_token", "oauth_verifier", pin);
        // On failure the outputs hold whatever token was current, usually the request token.
        // AuthForm reads them only on true.
        accessToken = token;
        accessTokenSecret = tokenSecret;
        return ok;
    }

    private bool GetToken(string path, string name, string value)
    {
        Dictionary<string, string> args = new Dictionary<string, string>();
        args.Add(name, value);
        string response = "";
        if (GetContent("POST", new Uri(Belvetra.りすにんぐついったー.Properties.Settings.Default.TwitterApiUrl + path), args, ref response, null) != HttpStatusCode.OK)
            return false;

        // A reply such as oauth_token=a&oauth_token_secret=b&user_id=1 sets token to a and
        // tokenSecret to b, and ignores the other keys.
        foreach (string pair in response.Split('&'))
        {
            string[] kv = pair.Split('=');
            if (kv[0] == "oauth_token")
                this.token = Uri.UnescapeDataString(kv[1]);
            else if (kv[0] == "oauth_token_secret")
                this.tokenSecret = Uri.UnescapeDataString(kv[1]);
        }
        return true;
    }
}
