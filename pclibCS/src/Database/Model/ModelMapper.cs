using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using pclibCS.Database.Cache;

namespace pclibCS.Database.Model
{
    /// <summary>
    /// Maps the cache's rows to entities and back. An entity type maps to the table of its name; a property
    /// of a simple type to the column of its name (an enum by value name; an Id of 0 is no key, an empty
    /// value); a property of an entity type to the column "name_id" holding that entity's Id. Each row keeps
    /// one entity for the session, so an undone row brings its entity back too.
    /// </summary>
    public class ModelMapper
    {
        DbCache _cache;
        readonly Dictionary<object, object> _entityOfRow = new Dictionary<object, object>();
        readonly Dictionary<object, Dictionary<string, string>> _rowOfEntity = new Dictionary<object, Dictionary<string, string>>();

        public void SetDatabaseCache(DbCache cache)
        {
            _cache = cache;
        }

        public void ClearDatabaseCache()
        {
            _cache = null;
            lock (_entityOfRow)
            {
                _entityOfRow.Clear();
                _rowOfEntity.Clear();
            }
        }

        /// <summary>Every row of T's table as an entity, read through the cache; done(null) without a cache or when a read failed.</summary>
        public void ReadAll<T>(Action<List<T>> done) where T : new()
        {
            var cache = _cache;
            if (cache == null)
            {
                done(null);
                return;
            }
            var types = new List<Type>();
            Collect(typeof(T), types);
            cache.ReadTables(types.Select(t => t.Name).ToList(), ok =>
                done(ok ? cache.Rows(typeof(T).Name).Select(r => (T)Entity(cache, typeof(T), r)).ToList() : null));
        }

        /// <summary>Hands a changed entity (one read through this mapper) back to the cache as a change of its row.</summary>
        public void Change(object entity)
        {
            var cache = _cache;
            Dictionary<string, string> row;
            lock (_entityOfRow)
                if (cache == null || !_rowOfEntity.TryGetValue(entity, out row))
                    throw new InvalidOperationException("The entity was not read through the connected database.");

            var values = new Dictionary<string, string>();
            foreach (var p in entity.GetType().GetProperties())
            {
                var v = p.GetValue(entity);
                if (IsEntity(p.PropertyType))
                    values[p.Name + "_id"] = v == null ? "" : Text("Id", v.GetType().GetProperty("Id").GetValue(v));
                else
                    values[p.Name] = Text(p.Name, v);
            }
            cache.ChangeRow(entity.GetType().Name, row, values);
        }

        /// <summary>Gives the entity of a row the row's current values again.</summary>
        internal void Refresh(DbCache cache, string table, Dictionary<string, string> row)
        {
            object e;
            lock (_entityOfRow)
                if (!_entityOfRow.TryGetValue(row, out e))
                    return;
            Fill(cache, e, row);
        }

        object Entity(DbCache cache, Type type, Dictionary<string, string> row)
        {
            object e;
            lock (_entityOfRow)
                if (!_entityOfRow.TryGetValue(row, out e))
                {
                    _entityOfRow[row] = e = Activator.CreateInstance(type);
                    _rowOfEntity[e] = row;
                }
            Fill(cache, e, row);
            return e;
        }

        void Fill(DbCache cache, object e, Dictionary<string, string> row)
        {
            string v;
            foreach (var p in e.GetType().GetProperties().Where(x => x.CanWrite))
            {
                if (IsEntity(p.PropertyType))
                {
                    if (!row.TryGetValue(p.Name + "_id", out v))
                        continue;
                    var r = (cache.Rows(p.PropertyType.Name) ?? new List<Dictionary<string, string>>())
                        .FirstOrDefault(x => x.ContainsKey("Id") && x["Id"] == v);
                    p.SetValue(e, r == null ? null : Entity(cache, p.PropertyType, r));
                }
                else if (row.TryGetValue(p.Name, out v))
                {
                    var t = p.PropertyType;
                    p.SetValue(e, t == typeof(string) ? v : v == "" ? Activator.CreateInstance(t)
                        : t.IsEnum ? Enum.Parse(t, v) : Convert.ChangeType(v, t, CultureInfo.InvariantCulture));
                }
            }
        }

        static string Text(string column, object v)
        {
            if (v == null || (column == "Id" && Convert.ToUInt64(v) == 0))
                return "";
            var f = v as IFormattable;
            return v.GetType().IsEnum || f == null ? v.ToString() : f.ToString(null, CultureInfo.InvariantCulture);
        }

        static void Collect(Type type, List<Type> types)
        {
            if (types.Contains(type))
                return;
            types.Add(type);
            foreach (var p in type.GetProperties().Where(x => IsEntity(x.PropertyType)))
                Collect(p.PropertyType, types);
        }

        static bool IsEntity(Type t)
        {
            return t.IsClass && t != typeof(string);
        }
    }
}
