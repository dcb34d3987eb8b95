/*
 * One tweet log entry, whose public fields XmlSerializer stores in Log.xml.
 */
using System;

namespace Belvetra.りすにんぐついったー
{
    /// <summary>つぶやきログの1件(DeleteBtn: 投稿済みで、まだ削除していない)</summary>
    public class LogItem
    {
        public DateTime Date;
        public string Tweet;
        public bool Auto;
        public string TweetID;
        public bool Success;
        public bool DeleteBtn;
    }
}
