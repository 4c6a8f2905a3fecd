/*
 * Keeps persisted settings in an XML file: an hour and minute picked at random, the last sync
 * time, an id string and a counter. LoadConfig reads the file with XmlSerializer and falls back to
 * a new instance on any failure. On first use it picks the hour and minute and writes the file
 * back. Save overwrites the file and ignores errors.
 */
using System;
using System.Xml.Serialization;
using System.IO;

namespace MileFen
{
    [global::System.Serializable]
    public class Config
    {
        public int m_Hour;
        public int m_Min;
        public DateTime m_LastSync;
        public String m_Cid;
        public int m_SecCounter;

        public Config()
        {
            // -1 marks an hour not yet chosen, and LoadConfig tests m_Hour for it.
            m_Hour = -1;
            m_Min = -1;
            m_LastSync = DateTime.FromFileTime(0);
            m_Cid = null;
            m_SecCounter = 0;
        }

        public static Config LoadConfig(String filename)
        {
            XmlSerializer serializer = XmlSerializer.FromTypes(new Type[] { typeof(Config) })[0];
            Config ret = null;

            // Any read or parse failure falls back to defaults.
            try {
                using (System.IO.Stream reader = new System.IO.FileStream(filename, System.IO.FileMode.Open, System.IO.FileAccess.Read)) {
                    ret = (Config) serializer.Deserialize(reader);
                }
            }
            catch { }

            if (ret == null) {
                ret = new Config();
            }

            // This covers both a missing file and a saved file that still holds -1. r.Next(0, 24)
            // gives 0..23 and r.Next(0, 60) gives 0..59. Saving at once keeps the pair the same on
            // later runs.
            if (ret.m_Hour == -1) {
                // should init and save now
                Random r = new Random();
                ret.m_Hour = r.Next(0, 24);
                ret.m_Min = r.Next(0, 60);
                ret.Save(filename);
            }

            return ret;
        }

        public void Save(String filename)
        {
            try {
                XmlSerializer serializer = XmlSerializer.FromTypes(new Type[] { typeof(Config) })[0];
                using (Stream writer = new FileStream(filename, System.IO.FileMode.Create)) {
                    serializer.Serialize(writer, this);
                }
            }
            catch { }
        }
    }
}
