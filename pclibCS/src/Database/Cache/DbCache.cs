using System;
using System.Collections.Generic;
using System.Linq;
using pclibCS.Database.Model;
using pclibCS.Protocol.Transactions;

namespace pclibCS.Database.Cache
{
    /// <summary>
    /// The host's tables, each read (TableRead) when first asked for and then kept for the session.
    /// A changed row keeps its original until Save writes it to the host (RowWrite) or UndoAll puts the
    /// original back; a write the host refuses leaves the change marked in error until it is undone.
    /// </summary>
    public class DbCache
    {
        static DbCache _instance;

        /// <summary>A changed row: Row is the cached row itself, Original its values before the first change.</summary>
        internal class Change
        {
            public string Table;
            public Dictionary<string, string> Row, Original;
            public bool Error;
        }

        readonly object _lock = new object();
        readonly Dictionary<string, List<Dictionary<string, string>>> _tables = new Dictionary<string, List<Dictionary<string, string>>>();
        readonly List<Change> _changes = new List<Change>();
        bool _saving;
        ModelMapper _mapper;

        public static DbCache GetInstance()
        {
            return _instance ?? (_instance = new DbCache());
        }

        public void ClearInstance()
        {
            if (_instance == this)
                _instance = null;
        }

        /// <summary>Reads and saves are refused while false.</summary>
        public bool IsConnected { get; set; }

        /// <summary>Raised with true when a change falls into error, with false when no change is in error any more.</summary>
        public event Action<bool> HasErrorsChanged;

        public void SetDbMapper(ModelMapper mapper)
        {
            _mapper = mapper;
        }

        /// <summary>Writes every changed row to the host; done(true) when the host took them all.</summary>
        public void Save(Action<bool> done)
        {
            List<Change> pending;
            lock (_lock)
                pending = _changes.ToList();
            if (!IsConnected || pending.Count == 0)
            {
                done(IsConnected);
                return;
            }

            _saving = true;
            var seq = new Sequence(false, s =>
            {
                bool before, after;
                lock (_lock)
                {
                    before = _changes.Any(c => c.Error);
                    for (int i = 0; i < pending.Count; i++)
                    {
                        pending[i].Error = s.Transactions[i].Error;
                        if (!pending[i].Error)
                            _changes.Remove(pending[i]);
                    }
                    after = _changes.Any(c => c.Error);
                    _saving = false;
                }
                if (before != after)
                    RaiseHasErrorsChanged(after);
                done(pending.All(c => !c.Error));
            });
            foreach (var c in pending)
                seq.Add(new RowWrite(c.Table, new Dictionary<string, string>(c.Row)));
            seq.Start();
        }

        public bool IsSaving { get { return _saving; } }

        public bool CanSave()
        {
            return IsConnected && !_saving && DbDirty() && DbAllChangesAreOk();
        }

        public bool DbDirty()
        {
            lock (_lock)
                return _changes.Count > 0;
        }

        public bool DbAllChangesAreOk()
        {
            lock (_lock)
                return _changes.All(c => !c.Error);
        }

        /// <summary>
        /// Puts every changed row back to its original; doneOne gets each restored row (isLast on the last,
        /// to be handed to UndoTables on the UI thread), then doneAll runs.
        /// </summary>
        public void UndoAll(Action doneAll, Action<object, bool> doneOne)
        {
            List<Change> undone;
            bool errors;
            lock (_lock)
            {
                undone = _changes.ToList();
                errors = undone.Any(c => c.Error);
                _changes.Clear();
                foreach (var c in undone)
                {
                    c.Row.Clear();
                    foreach (var kv in c.Original)
                        c.Row[kv.Key] = kv.Value;
                }
            }
            for (int i = 0; i < undone.Count; i++)
                doneOne(undone[i], i == undone.Count - 1);
            if (errors)
                RaiseHasErrorsChanged(false);
            if (doneAll != null)
                doneAll();
        }

        public bool CanUndoAll()
        {
            return !_saving && DbDirty();
        }

        /// <summary>Brings the entities mapped from an undone row (a doneOne row of UndoAll) back to its values.</summary>
        public void UndoTables(object row, bool isLast)
        {
            var c = (Change)row;
            if (_mapper != null)
                _mapper.Refresh(this, c.Table, c.Row);
        }

        /// <summary>Reads the tables not cached yet; done(false) when a read failed or the cache is not connected.</summary>
        internal void ReadTables(IList<string> tables, Action<bool> done)
        {
            List<string> missing;
            lock (_lock)
                missing = tables.Distinct().Where(t => !_tables.ContainsKey(t)).ToList();
            if (!IsConnected || missing.Count == 0)
            {
                done(IsConnected);
                return;
            }

            var seq = new Sequence(true, s =>
            {
                lock (_lock)
                    for (int i = 0; i < missing.Count; i++)
                    {
                        var rows = ((TableRead)s.Transactions[i]).Rows;
                        if (rows != null && !_tables.ContainsKey(missing[i]))
                            _tables[missing[i]] = rows;
                    }
                done(s.Success);
            });
            foreach (var t in missing)
                seq.Add(new TableRead(t));
            seq.Start();
        }

        /// <summary>The cached rows of a table (null when it was not read).</summary>
        internal List<Dictionary<string, string>> Rows(string table)
        {
            List<Dictionary<string, string>> rows;
            lock (_lock)
                return _tables.TryGetValue(table, out rows) ? rows : null;
        }

        /// <summary>Gives the cached row the values, keeping its original for Save or UndoAll.</summary>
        internal void ChangeRow(string table, Dictionary<string, string> row, Dictionary<string, string> values)
        {
            lock (_lock)
            {
                if (!_changes.Any(c => c.Row == row))
                    _changes.Add(new Change { Table = table, Row = row, Original = new Dictionary<string, string>(row) });
                foreach (var kv in values)
                    row[kv.Key] = kv.Value;
            }
        }

        void RaiseHasErrorsChanged(bool hasErrors)
        {
            var h = HasErrorsChanged;
            if (h != null)
                h(hasErrors);
        }
    }
}
