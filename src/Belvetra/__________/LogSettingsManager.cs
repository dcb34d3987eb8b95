/*
 * Keeps the tweet log as a list, loaded from Log.xml next to the executable on the first access to
 * Logs, or empty when that file is absent. AddLog appends to the list and mirrors the entry into
 * an open log window. Only Save writes the file, replacing it with the whole list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace Belvetra.りすにんぐついったー
{
    /// <summary>つぶやきログ(設定の隣の Log.xml)</summary>
    public static class LogSettingsManager
    {
        private static readonly string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Log.xml");
        private static List<LogItem> logs;

        public static List<LogItem> Logs
        {
            get
            {
                if (logs == null)
                {
                    logs = new List<LogItem>();
                    // logs is already the empty list here. If deserializing throws, later calls
                    // get that empty list and the file is not read again.
                    if (File.Exists(path))
                    {
                        using (FileStream stream = File.OpenRead(path))
                            logs = (List<LogItem>)new XmlSerializer(typeof(List<LogItem>)).Deserialize(stream);
                    }
                }
                return logs;
            }
        }

        public static void AddLog(LogItem log)
        {
            Logs.Add(log);
            LogForm.AddLog(log);
        }

        public static void Save()
        {
            List<LogItem> items = Logs;
            using (FileStream stream = File.Create(path))
                new XmlSerializer(typeof(List<LogItem>)).Serialize(stream, items);
        }
    }
}
