using System;

namespace Belvetra.りすにんぐついったー
{
    /// <summary>
    /// つぶやきログの1件
    /// </summary>
    public class LogItem
    {
        public DateTime Date;
        public string Tweet;
        /// <summary>自動投稿ならtrue</summary>
        public bool Auto;
        public string TweetID;
        public bool Success;
        /// <summary>削除ボタンを表示するか(投稿済みで、まだ削除していない)</summary>
        public bool DeleteBtn;
    }
}
