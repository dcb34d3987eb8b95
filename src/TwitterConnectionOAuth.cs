/*
 * Wraps three Twitter REST calls over the inherited OAuth request method, building each URL from
 * the configured API base: checking credentials for the screen name, posting a status and deleting
 * a status by id.
 */
using System;
using System.Net;
using System.Collections.Generic;
using System.Xml;

public class TwitterConnectionOAuth : HttpConnectionOAuth
{
    /// <summary>
    /// 自分のスクリーン名を取得します(失敗したらnullを返します)
    /// </summary>
    public string GetMyScreenName()
    {
        // Any failure, whether a non-200 response, malformed XML or a missing screen_name element,
        // ends in null rather than an exception.
        try
        {
            string response = "";
            if (GetContent("GET", new Uri(Belvetra.りすにんぐついったー.Properties.Settings.Default.TwitterApiUrl + "1/account/verify_credentials.xml"), null, ref response, null) != HttpStatusCode.OK)
            {
                return null;
            }

            XmlDocument xml = new XmlDocument();
            xml.LoadXml(response);
            return xml.GetElementsByTagName("screen_name")[0].InnerText;
        }
        catch
        {
            return null;
        }
    }

    public HttpStatusCode UpdateStatus(string s, ref string content)
    {
        Dictionary<string, string> args = new Dictionary<string, string>();
        // The text goes as the status form argument; the response body is written into content for
        // the caller to parse.
        args.Add("status", s);

        return GetContent("POST", new Uri(Belvetra.りすにんぐついったー.Properties.Settings.Default.TwitterApiUrl + "1/statuses/update.xml"), args, ref content, null);
    }

    public HttpStatusCode DeleteTweet(string id)
    {
        string content = "";
        // The id is placed directly in the URL path; the response body is discarded and only the
        // status code is returned.
        return GetContent("DELETE", new Uri(Belvetra.りすにんぐついったー.Properties.Settings.Default.TwitterApiUrl + "1/statuses/destroy/" + id + ".xml"), null, ref content, null);
    }
}
