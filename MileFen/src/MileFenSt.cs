/*
 * Exposes one process-wide MileFen through static methods that forward to a stored instance. Init
 * creates the instance and throws if called a second time. Every other member except the four
 * logging methods calls Check first, which throws until Init has run. The usual order is Init, the
 * optional InitSet calls, Start, logging, and then Exit.
 */
using System;

namespace MileFen
{
    /// <summary>
    /// Static wrapper around a single MileFen instance; Init may be called only once per process.
    /// </summary>
    public static class MileFenSt
    {
        /// <summary>
        /// Set by Init and never cleared, so Init cannot run again, even after Exit.
        /// </summary>
        private static MileFen m_StatLib;

        internal static void Check()
        {
            if (m_StatLib == null)
                throw (new Exception("MileFenSt was not inited."));
        }
        public static void Init(String ApplicationId, String Url, String Security, String ConfFileName,
            String CacheFileName, FeedDayInfoDelegate FeedDayInfo)
        {
            if (m_StatLib != null)
                throw (new Exception("MileFenSt already inited."));
            m_StatLib = new MileFen(ApplicationId, Url, Security, ConfFileName, CacheFileName, FeedDayInfo);
        }

        public static void InitSetSizes(int CacheMaxSize, int CacheTreshold, int PacketMaxSize)
        {
            Check();
            m_StatLib.InitSetSizes(CacheMaxSize, CacheTreshold, PacketMaxSize);
        }

        public static void InitSetTryIntervals(int MinTryInterval, int MaxTryInterval, int SendInterval)
        {
            Check();
            m_StatLib.InitSetTryIntervals(MinTryInterval, MaxTryInterval, SendInterval);
        }

        public static void SetLogDelegate(LogDelegate log_delegate)
        {
            Check();
            m_StatLib.SetLogDelegate(log_delegate);
        }

        /// <summary>
        /// Init only builds the instance. Start must run before any logging call succeeds.
        /// </summary>
        public static void Start()
        {
            Check();
            m_StatLib.Start();
        }

        public static void Exit()
        {
            Check();
            m_StatLib.Exit();
        }

        public static void FeedInfoFinished()
        {
            Check();
            m_StatLib.FeedInfoFinished();
        }

        /// <summary>
        /// Returns null until Start has loaded the Config.
        /// </summary>
        public static String GetCid()
        {
            Check();
            return m_StatLib.GetCid();
        }

        /// <summary>
        /// Returns false until Start has created the Sender.
        /// </summary>
        public static bool IsSending()
        {
            Check();
            return m_StatLib.IsSending();
        }

        public static void ForceDayInfo()
        {
            Check();
            m_StatLib.ForceDayInfo();
        }

        public static void SetFakeCountry(String country_code, String region_code, String city)
        {
            Check();
            m_StatLib.SetFakeCountry(country_code, region_code, city);
        }

        public static void SetFakeDate(DateTime date)
        {
            Check();
            m_StatLib.SetFakeDate(date);
        }

        public static void SetFakeTz(String tz)
        {
            Check();
            m_StatLib.SetFakeTz(tz);
        }

        public static void LogEventSub(String SubId, String Event, params Object[] pars)
        {
            // The logging methods skip Check(), so logging before Init throws
            // NullReferenceException rather than the "not inited" exception; after Init but before
            // Start, MileFen.CheckStarted still throws.
            m_StatLib.LogEventSub(SubId, Event, pars);
        }

        public static void LogEvent(String Event, params Object[] pars)
        {
            m_StatLib.LogEvent(Event, pars);
        }

        public static void LogKeyvalSub(String SubId, String Key, params Object[] pars)
        {
            m_StatLib.LogKeyvalSub(SubId, Key, pars);
        }

        public static void LogKeyval(String Key, params Object[] pars)
        {
            m_StatLib.LogKeyval(Key, pars);
        }
    }
}
