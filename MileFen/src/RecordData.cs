/*
 * Keeps records grouped by registered type and also in one shared arrival-order cache, while
 * tracking the cache's total size. Registering a type returns its index, and callers use that
 * index as the id for inserting, taking and querying records. An insert stamps the record and
 * appends it to both lists. It then evicts the oldest records across all types while the total
 * exceeds the host's maximum, and asks the host to start sending once a threshold is reached.
 * Taking a record removes the oldest one of a type from both lists.
 */
namespace MileFen
{
    using System;
    using System.Collections.Generic;

    internal class RecordDef
    {
        /// <summary>
        /// Records of this type, oldest first; each one is also in the shared cache.
        /// </summary>
        internal List<Record> m_Records;
        internal String m_RecName;
        internal System.Type m_Type;

        internal RecordDef(string name, Type type)
        {
            this.m_Records = new List<Record>();
            this.m_RecName = name;
            this.m_Type = type;
        }
    };

    internal class RecordData
    {
        private MileFen m_StatLib;
        private List<RecordDef> m_RecordsDef;
        private List<Record> m_Cache;
        private int m_CacheSize;
        /// <summary>
        /// Guards the lists and the size counter in insert and get; registration and the query
        /// methods don't take it.
        /// </summary>
        private object m_Lock;

        internal RecordData(MileFen statlib)
        {
            this.m_StatLib =  statlib;
            this.m_RecordsDef = new List<RecordDef>();
            this.m_Cache = new List<Record>();
            this.m_CacheSize = 0;
            m_Lock = new object();
        }

        internal int RecordRegister(string name, Type type)
        {
            m_RecordsDef.Add(new RecordDef(name, type));
            
            // The id is the position in the definition list, so ids start at 0; the shown code
            // never removes definitions.
            return m_RecordsDef.Count-1;
        }

        internal void RecordInsert(int record_id, Record record)
        {
            // An out-of-range id is ignored, and the record is left unstamped.
            if (record_id < 0 || record_id >= this.m_RecordsDef.Count)
                return;

            

            record.m_RecordId = record_id;
            record.m_Size = record.GetRealSize();
            if (m_StatLib.m_FeedingDayInfo == true)
            {
                record.m_Time = DateTime.MinValue;
            }
            else
            {
                record.m_Time = DateTime.Now;
            }            

            int cachemaxsize;
            Record r;
            lock (m_Lock)
            {
                m_CacheSize += record.m_Size;
                this.m_RecordsDef[record_id].m_Records.Add(record);
                this.m_Cache.Add(record);
                cachemaxsize = this.m_StatLib.GetCacheMaxSize();
                // Evicts oldest first. For example, with a max of 100 and cached sizes 40 and 40,
                // adding 30 gives 110, so the first 40 is dropped from the cache and its type
                // list, leaving 70.
                while (m_CacheSize > cachemaxsize)
                {
                    if (this.m_Cache.Count <= 0) break;
                    r = this.m_Cache[0];
                    m_CacheSize -= r.m_Size;
                    this.m_Cache.RemoveAt(0);
                    this.m_RecordsDef[r.m_RecordId].m_Records.Remove(r);
                }
                // Checked after eviction, so the threshold is compared with the trimmed total.
                if (m_CacheSize >= m_StatLib.GetCacheTreshold())
                {
                    m_StatLib.StartSender();
                }
            }
            // Runs outside the lock, on every insert with a valid id.
            m_StatLib.StartWaiting();
        }

        /// <summary>
        /// Returns null for a bad id or an empty type; otherwise it takes the oldest record of that
        /// type and drops it from the cache and the size total.
        /// </summary>
        internal Record RecordGet(int record_id)
        {
            Record r = null;
            if (record_id < 0 || record_id >= this.m_RecordsDef.Count)
                return null;
            lock (m_Lock)
            {

                if (m_RecordsDef[record_id].m_Records.Count > 0)
                {
                    r = m_RecordsDef[record_id].m_Records[0];
                    m_RecordsDef[record_id].m_Records.RemoveAt(0);
                    m_Cache.Remove(r);
                    m_CacheSize -= r.m_Size;

                }
            }
            return r;
        }

        internal String RecordTypesGetName(int record_id)
        {
            if (record_id < 0 || record_id >= m_RecordsDef.Count)
                return null;

            return m_RecordsDef[record_id].m_RecName;
        }

        internal Boolean RecordTypeHasData(int record_id)
        {
            if (record_id < 0 || record_id >= m_RecordsDef.Count)
                return false;
            return m_RecordsDef[record_id].m_Records.Count > 0;
        }

        /// <summary>
        /// Linear, case-sensitive name search where the first match wins; gives id -1 and null when
        /// nothing matches.
        /// </summary>
        internal Type RecordTypesGetType(String name, out int id)
        {
            for (int i = 0; i < this.m_RecordsDef.Count; i++)
            {
                if (m_RecordsDef[i].m_RecName.Equals(name))
                {
                    id = i;
                    return this.m_RecordsDef[i].m_Type;
                }
            }
            id = -1;
            return null;
        }

        internal int RecordTypesCount()
        {
            return m_RecordsDef.Count;
        }
    }
}
