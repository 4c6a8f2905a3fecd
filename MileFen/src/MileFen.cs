/*
 * Collects events and key/value pairs as records in a RecordData store, drives a Sender and keeps
 * pending data in a cache file between runs. The constructor checks its arguments and sets default
 * sizes and intervals, which the InitSet methods can override. Start builds the store, registers
 * the two record types, loads the Config and passes LoadState's result to the Sender; logging
 * throws until Start has run. Exit stops the Sender and writes the cache with SaveState in a line
 * format that LoadState reads back. The fake location, date and time zone are only stored here.
 */
using System;
using System.Text;
using System.IO;
using System.Globalization;

namespace MileFen
{
    public class MileFen
    {
        private int m_EventId;
        private int m_KeyValId;
        private RecordData m_RecordData;
        private String m_ApplicationId;
        private String m_Url;
        private FeedDayInfoDelegate m_FeedDayInfo;
        private int m_CacheMaxSize;
        private int m_CacheTreshold;
        private int m_PacketMaxSize;
        private int m_MinTryInterval;
        private int m_MaxTryInterval;
        private int m_SendInterval;
        private String m_ConfFileName;
        private String m_CacheFileName;
        private String m_Security;
        private Config m_Config;
        private Sender m_Sender;
        private Random m_Random;
        public bool m_FeedingDayInfo;
        public DateTime m_FeedDayInfoCreated;
        private CultureInfo m_CultureInfo;
        internal String m_FakeCountry;
        internal String m_FakeCity;
        internal String m_FakeRegion;
        internal String m_FakeTz;
        internal bool m_HasFakeDate;
        internal DateTime m_FakeDate;

        internal void RegisterAll()
        {
            // LogEventSub and LogKeyvalSub use these ids to pick the record type when they insert.
            m_EventId = m_RecordData.RecordRegister("events", typeof(Event));
            m_KeyValId = m_RecordData.RecordRegister("keyvals", typeof(KeyVal));
        }

        /// <summary>
        /// Joins each parameter's ToString with commas. For example, (3, "x", 7) gives "3,x,7". No
        /// parameters yield null rather than an empty string, so the record gets no parameter
        /// field. A null element throws NullReferenceException.
        /// </summary>
        public String FormatParams(params Object[] pars)
        {
            int iLen = pars.Length;
            StringBuilder Str = new StringBuilder();
            if (iLen == 0)
                return null;

            foreach (Object Para in pars) {
                String StrPar = Para.ToString();
                if (Str.Length > 0)
                    Str.Append(",");
                Str.Append(StrPar);
            }
            return Str.ToString();
        }

        /// <summary>
        /// Throws if Start has not run. A null SubId means the record is written without an "si"
        /// key.
        /// </summary>
        public void LogEventSub(String SubId, String Event, params Object[] pars)
        {
            CheckStarted();
            m_RecordData.RecordInsert(m_EventId, new Event(
                SubId, Event, FormatParams(pars)));
        }

        public void LogEvent(String Event, params Object[] pars)
        {
            LogEventSub(null, Event, pars);
        }

        public void LogKeyvalSub(String SubId, String Key, params Object[] pars)
        {
            CheckStarted();
            m_RecordData.RecordInsert(m_KeyValId, new KeyVal(
                SubId, Key, FormatParams(pars)));
        }

        public void LogKeyval(String Key, params Object[] pars)
        {
            LogKeyvalSub(null, Key, pars);
        }

        public MileFen(String ApplicationId, String Url, String Security, String ConfFileName,
            String CacheFileName, FeedDayInfoDelegate FeedDayInfo)
        {
            this.m_ApplicationId = ApplicationId;
            this.m_Url = Url;
            this.m_FeedDayInfo = FeedDayInfo;
            this.m_ConfFileName = ConfFileName;
            this.m_CacheFileName = CacheFileName;
            this.m_Random = new Random();
            this.m_Security = Security;
            this.m_FeedingDayInfo = false;
            this.m_FeedDayInfoCreated = DateTime.MinValue;

            if (m_ApplicationId == null || m_ApplicationId.Equals(""))
                throw (new Exception("ApplicationId cannot be empty."));
            if (ConfFileName == null || ConfFileName.Equals(""))
                throw (new Exception("ConfFileName cannot be empty."));
            if (Url == null || Url.Equals(""))
                throw (new Exception("Url cannot be empty."));
            if (!m_Url.ToLower().StartsWith("http://"))
                throw (new Exception("Url must start with http://"));

            // Default sizes, used unless InitSetSizes replaces them.
            m_CacheMaxSize = 1000000;
            m_CacheTreshold = 700000;
            m_PacketMaxSize = 65535;

            // Intervals are in seconds. GetTryInterval and GetSendInterval convert them to
            // milliseconds.
            m_MinTryInterval = 300;
            m_MaxTryInterval = 900;
            m_SendInterval = 300;

            // The culture used both to write and to parse record timestamps in the cache file. If
            // cs-CZ cannot be created, en-US is used instead.
            try {
                m_CultureInfo = new CultureInfo("cs-CZ");
            }
            catch {
                m_CultureInfo = new CultureInfo("en-US");
            }
        }

        /// <summary>
        /// Clamps the threshold so it never exceeds the maximum. For example, (500, 800, 100)
        /// stores a threshold of 500. No other ranges are checked.
        /// </summary>
        public void InitSetSizes(int CacheMaxSize, int CacheTreshold, int PacketMaxSize)
        {
            if (CacheMaxSize < CacheTreshold)
                CacheTreshold = CacheMaxSize;
            this.m_CacheMaxSize = CacheMaxSize;
            this.m_CacheTreshold = CacheTreshold;
            this.m_PacketMaxSize = PacketMaxSize;
        }

        /// <summary>
        /// Normalizes the retry window. A negative minimum becomes 0, and a maximum that is
        /// negative or not above the minimum becomes minimum + 600. For example, (100, 50, -5)
        /// gives min 100, max 700 and a send interval of 1. A send interval of 0 is kept.
        /// </summary>
        public void InitSetTryIntervals(int MinTryInterval, int MaxTryInterval, int SendInterval)
        {
            this.m_MinTryInterval = MinTryInterval;
            this.m_MaxTryInterval = MaxTryInterval;
            if (m_MinTryInterval < 0)
                m_MinTryInterval = 0;
            if (m_MaxTryInterval < 0 || m_MinTryInterval >= m_MaxTryInterval)
                m_MaxTryInterval = m_MinTryInterval + 600;

            this.m_SendInterval = SendInterval;
            if (m_SendInterval < 0)
                m_SendInterval = 1;
        }

        private void CheckStarted()
        {
            if (m_RecordData == null)
                throw new Exception("MileFen was not started.");
        }

        /// <summary>
        /// Order matters here. Records must be registered before LoadState inserts cached records,
        /// and the Sender must exist before LoadState sets its packet and day-info fields.
        /// </summary>
        public void Start()
        {
            m_RecordData = new RecordData(this);
            RegisterAll();
            m_Config = Config.LoadConfig(m_ConfFileName);
            m_Sender = new Sender(this, m_Config);
            m_Sender.Start(LoadState());
        }

        /// <summary>
        /// SaveState runs after Sender.Exit, so it writes the packets and flag as Exit leaves them.
        /// Calling Exit before Start throws NullReferenceException.
        /// </summary>
        public void Exit()
        {
            m_Sender.Exit();
            SaveState();
        }

        internal void StartSender()
        {
            m_Sender.StartSending();
        }

        /// <summary>
        /// Marks day-info feeding as in progress, logs system info and then calls the delegate. If
        /// there is no delegate, or it returns true, feeding ends here and true is returned. If it
        /// returns false, the flag stays set until FeedInfoFinished clears it.
        /// </summary>
        internal bool FeedDayInfo()
        {
            m_FeedingDayInfo = true;
            m_FeedDayInfoCreated = DateTime.Now;
            SystemInfo.LogSysinfo(this);
            if (m_FeedDayInfo != null) {
                if (m_FeedDayInfo(this)) {
                    m_FeedingDayInfo = false;
                    return true;
                }
                return false;
            }
            m_FeedingDayInfo = false;
            return true;
        }

        public void FeedInfoFinished()
        {
            m_FeedingDayInfo = false;
            m_Sender.FeedInfoFinished();
        }

        internal void SaveConfig()
        {
            if (m_Config == null || m_ConfFileName == null || m_ConfFileName.Equals(""))
                return;
            m_Config.Save(m_ConfFileName);
        }

        /// <summary>
        /// A random retry delay in milliseconds. Next's upper bound is exclusive, hence the +1, so
        /// the defaults give 300000..900000 in whole seconds.
        /// </summary>
        internal int GetTryInterval()
        {
            return m_Random.Next(m_MinTryInterval, m_MaxTryInterval + 1) * 1000;
        }

        internal String GetSecurity()
        {
            return m_Security;
        }

        /// <summary>
        /// Returns null before Start, or while the Config holds no id.
        /// </summary>
        public String GetCid()
        {
            if (m_Config == null)
                return null;
            return m_Config.m_Cid;
        }

        public bool IsSending()
        {
            if (m_Sender == null)
                return false;
            return !m_Sender.IsIdle();
        }

        /// <summary>
        /// Sets the last sync time to tick 0, the earliest DateTime. This changes only the
        /// in-memory Config, which is not saved here, and it throws before Start.
        /// </summary>
        public void ForceDayInfo()
        {
            m_Config.m_LastSync = new DateTime(0);
        }

        public void SetFakeCountry(String country_code, String region_code, String city)
        {
            m_FakeCountry = country_code;
            m_FakeRegion = region_code;
            m_FakeCity = city;
        }

        public void SetFakeDate(DateTime date)
        {
            m_FakeDate = date;
            m_HasFakeDate = true;
        }

        public void SetFakeTz(String tz)
        {
            m_FakeTz = tz;
        }

        /// <summary>
        /// Always throws, whatever the argument. LogString below discards its input.
        /// </summary>
        public void SetLogDelegate(LogDelegate log_delegate)
        {
            throw new Exception("Please defin NNSL_LOG in Project properties->Build->Conditional compilation symbols");
        }
        internal void LogString(String str)
        {
        }

        internal int GetSendInterval()
        {
            return m_SendInterval * 1000;
        }

        internal int GetCacheMaxSize()
        {
            return m_CacheMaxSize;
        }

        internal int GetCacheTreshold()
        {
            return m_CacheTreshold;
        }

        internal int GetPacketMaxSize()
        {
            return m_PacketMaxSize;
        }

        internal String GetApplicationId()
        {
            return m_ApplicationId;
        }

        internal String GetUrl()
        {
            return m_Url;
        }

        internal RecordData GetRecords()
        {
            return m_RecordData;
        }

        internal void StartWaiting()
        {
            m_Sender.StartWaiting();
        }

        /// <summary>
        /// Writes the cache as text lines. DAYINFOPRESENT=&lt;bool&gt; comes first, then PACKET1=
        /// and PACKET2= only when both packets exist. Each record type with data then gets a
        /// RECORDTYPE=&lt;name&gt; line followed by one JSON object per record. RecordGet is called
        /// until it returns null. Does nothing without a file name, gives up if the file cannot be
        /// opened, and deletes a partly written file if a write fails.
        /// </summary>
        internal void SaveState()
        {
            if (m_CacheFileName == null || m_CacheFileName.Equals(""))
                return;
            StreamWriter writer;
            JsonWriter Writer = new JsonWriter();

            try {
                writer = new StreamWriter(m_CacheFileName);
            } catch {
                return;
            }
            int records = m_RecordData.RecordTypesCount();

            try {
                writer.Write("DAYINFOPRESENT=");
                writer.WriteLine(m_Sender.m_DayInfoPresents);

                if (m_Sender.m_Packet1 != null && m_Sender.m_Packet2 != null) {
                    writer.Write("PACKET1=");
                    writer.WriteLine(m_Sender.m_Packet1);
                    writer.Write("PACKET2=");
                    writer.WriteLine(m_Sender.m_Packet2);
                }

                for (int i = 0; i < records; i++) {
                    if (m_RecordData.RecordTypeHasData(i)) {
                        writer.Write("RECORDTYPE=");
                        writer.WriteLine(m_RecordData.RecordTypesGetName(i));
                        Record rec = m_RecordData.RecordGet(i);
                        while (rec != null) {
                            // "ti" has to be the first key, because LoadState skips any line whose
                            // first key is not ti.
                            Writer.Add("ti", rec.m_Time.ToString(m_CultureInfo));
                            rec.ToJson(Writer);
                            writer.WriteLine(Writer.GetResult());
                            Writer.Reset();
                            rec = m_RecordData.RecordGet(i);
                        }
                    }
                }
            } catch {
                writer.Close(); writer = null;
                File.Delete(m_CacheFileName);
            }
            if (writer != null)
                writer.Close();
        }

        /// <summary>
        /// Reads the file SaveState writes. Each JSON line belongs to the latest RECORDTYPE line
        /// and is skipped if none has appeared. A record is built with its type's constructor,
        /// takes ti as its time (DateTime.MinValue if it cannot be parsed), and gets its other
        /// fields from FromJson. Returns true if any record was inserted or both packets were
        /// restored.
        /// </summary>
        internal bool LoadState()
        {
            if (m_CacheFileName == null || m_CacheFileName.Equals(""))
                return false;
            StreamReader reader;
            Type rtype = null;
            int rindx = -1;
            JsonReader Reader = new JsonReader();
            bool ret = false;

            try {
                reader = new StreamReader(m_CacheFileName);
            } catch {
                return false;
            }

            while (!reader.EndOfStream) {
                String Line = reader.ReadLine();
                if (Line == null || Line.Equals(""))
                    continue;
                if (Line.StartsWith("{")) {
                    if (rtype == null)
                        continue;
                    if (!Reader.GetFirst(Line))
                        continue;
                    if (!Reader.m_Key.Equals("ti"))
                        continue;

                    // Requires each registered record type to have a public parameterless
                    // constructor. Event and KeyVal both define one.
                    System.Reflection.ConstructorInfo ci = rtype.GetConstructor(new Type[] { });
                    Record rec = ci.Invoke(new Object[] { }) as Record;
                    if (rec == null)
                        continue;
                    try {
                        rec.m_Time = DateTime.Parse(Reader.m_Val, m_CultureInfo);
                    } catch {
                        rec.m_Time = DateTime.MinValue;
                    }
                    rec.FromJson(Reader);
                    m_RecordData.RecordInsert(rindx, rec);
                    ret = true;
                    continue;
                }
                else if (Line.StartsWith("DAYINFOPRESENT=")) {
                    // 15 is the length of "DAYINFOPRESENT=". SaveState writes the bool as "True"
                    // or "False", and only "True" sets the Sender's flag.
                    String Present = Line.Substring(15);
                    if (Present.Equals("True"))
                        m_Sender.m_DayInfoPresents = true;
                }
                else if (Line.StartsWith("PACKET1=")) {
                    m_Sender.m_Packet1 = Line.Substring(8);
                }
                else if (Line.StartsWith("PACKET2=")) {
                    m_Sender.m_Packet2 = Line.Substring(8);
                }
                else if (Line.StartsWith("RECORDTYPE=")) {
                    String name = Line.Substring(11);
                    // rindx receives the type's index, which RecordInsert uses for the JSON lines
                    // that follow.
                    rtype = m_RecordData.RecordTypesGetType(name, out rindx);
                    continue;
                }
            }
            reader.Close();
            // Packets are restored only as a pair, matching how SaveState writes them.
            if (m_Sender.m_Packet1 == null || m_Sender.m_Packet2 == null) {
                m_Sender.m_Packet1 = null;
                m_Sender.m_Packet2 = null;
            }
            if (m_Sender.m_Packet1 != null)
                ret = true;

            return ret;
        }
    }
}
