/*
 * The record types that the library stores, sends and caches: a base Record with an id, a size and
 * a timestamp, and two subclasses that each hold three strings. GetRealSize adds a fixed 24 to the
 * subclass's GetSize, which counts 12 plus two per character of each non-null string. ToJson and
 * FromJson use the short keys si/t/p and si/k/v, so the two must stay in step with each other and
 * with the cache file.
 */
using System;
using System.Management;

namespace MileFen
{
    class Record
    {
        internal int m_RecordId;
        internal int m_Size;
        internal DateTime m_Time;

        internal virtual int GetSize()
        {
            return 0;
        }

        internal int GetRealSize()
        {
            int size = 8*3; // size+type+time
            size += GetSize();
            return size;
        }

        public virtual void ToJson(JsonWriter writer)
        {
        }

        /// <summary>
        /// The base type reads nothing and returns false. LoadState ignores the result.
        /// </summary>
        public virtual bool FromJson(JsonReader reader)
        {
            return false;
        }
    }

    class Event : Record
    {
        internal String m_SubId;
        internal String m_Event;
        internal String m_Par;

        public Event()
        {
            m_Event = null;
            m_Par = null;
            m_SubId = null;
        }

        internal Event(String SubId, String Event, String Par)
        {
            m_Event = Event;
            m_Par = Par;
            m_SubId = SubId;
        }

        /// <summary>
        /// For example, an event "start" with no sub id and the parameter "3,x" gives 12 + 10 + 6 =
        /// 28, so GetRealSize gives 52.
        /// </summary>
        internal override int GetSize()
        {
            int size = 4 + 2 * 4;

            if (m_Event != null)
                size += (m_Event.Length) * 2;
            if (m_SubId != null)
                size += (m_SubId.Length) * 2;
            if (m_Par != null)
                size += (m_Par.Length) * 2;
            return size;
        }

        public override void ToJson(JsonWriter writer)
        {
            if (m_SubId != null)
                writer.Add("si", m_SubId);
            // "t" is written even when it is null, as the JSON literal null. FromJson then reads
            // it back as the four-character text "null".
            writer.Add("t", m_Event);
            if (m_Par != null)
                writer.Add("p", m_Par);
        }

        /// <summary>
        /// Carries on from the reader's position after the ti pair that LoadState consumed. Unknown
        /// keys are ignored, and the result is always true.
        /// </summary>
        public override bool FromJson(JsonReader reader)
        {
            while (reader.GetNext()) {
                if (reader.m_Key.Equals("si"))
                    m_SubId = reader.m_Val;
                else if (reader.m_Key.Equals("t"))
                    m_Event = reader.m_Val;
                else if (reader.m_Key.Equals("p"))
                    m_Par = reader.m_Val;
            }
            return true;
        }
    }

    class KeyVal : Record
    {
        internal String m_SubId;
        internal String m_Key;
        internal String m_Val;

        public KeyVal()
        {
            m_SubId = null;
            m_Key = null;
            m_Val = null;
        }

        internal KeyVal(String SubId, String Key, String Val)
        {
            m_SubId = SubId;
            m_Key = Key;
            m_Val = Val;
        }

        internal override int GetSize()
        {
            int size = 4 + 2 * 4;

            if (m_Key != null)
                size += (m_Key.Length) * 2;
            if (m_SubId != null)
                size += (m_SubId.Length) * 2;
            if (m_Val != null)
                size += (m_Val.Length) * 2;

            return size;
        }

        public override void ToJson(JsonWriter writer)
        {
            if (m_SubId != null)
                writer.Add("si", m_SubId);
            // As with Event, "k" is written even when null, and it then reads back as the text
            // "null".
            writer.Add("k", m_Key);
            if (m_Val != null)
                writer.Add("v", m_Val);
        }

        public override bool FromJson(JsonReader reader)
        {
            while (reader.GetNext()) {
                if (reader.m_Key.Equals("si"))
                    m_SubId = reader.m_Val;
                else if (reader.m_Key.Equals("k"))
                    m_Key = reader.m_Val;
                else if (reader.m_Key.Equals("v"))
                    m_Val = reader.m_Val;
            }
            return true;
        }
    }
}
