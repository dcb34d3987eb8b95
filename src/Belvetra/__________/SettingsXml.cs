/*
 * Holds the program settings as one shared instance, read from Settings.xml next to the executable
 * on first access and written back whole by Save. XmlSerializer fills the public fields, so values
 * missing from the file keep their initializers, and a missing file gives all defaults.
 */
using System;
using System.Drawing;
using System.IO;
using System.Xml.Serialization;

namespace Belvetra.りすにんぐついったー
{
    /// <summary>設定(実行ファイルの隣の Settings.xml)</summary>
    public class SettingsXml
    {
        private static readonly string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Settings.xml");
        private static SettingsXml instance;

        /// <summary>自動投稿の間隔(秒)</summary>
        public uint interval = 300;
        public bool auto = false;
        /// <summary>%0 が曲名、%1 がアーティストに置き換わります</summary>
        public string template = "%0 / %1 を聴いています";
        public string accessToken = "";
        public string accessTokenSecret = "";
        public Rectangle bouds = new Rectangle(100, 100, 364, 157);

        public static SettingsXml Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new SettingsXml();
                    // If deserializing throws, instance keeps the fresh defaults, so later
                    // accesses return the defaults without retrying the file.
                    if (File.Exists(path))
                    {
                        using (FileStream stream = File.OpenRead(path))
                            instance = (SettingsXml)new XmlSerializer(typeof(SettingsXml)).Deserialize(stream);
                    }
                }
                return instance;
            }
        }

        public static void Save()
        {
            SettingsXml settings = Instance;
            using (FileStream stream = File.Create(path))
                new XmlSerializer(typeof(SettingsXml)).Serialize(stream, settings);
        }
    }
}
