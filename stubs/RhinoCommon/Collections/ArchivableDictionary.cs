// Stand-in for RhinoCommon (Rhino's API): the user dictionary stored on geometry and attributes.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;

namespace Rhino.Collections
{
    public class ArchivableDictionary : IEnumerable<KeyValuePair<string, object>>
    {
        private readonly Dictionary<string, object> _items = new Dictionary<string, object>();

        public int Count => _items.Count;
        public string[] Keys => _items.Keys.ToArray();
        public object this[string key] { get => _items[key]; set => _items[key] = value; }

        private void Put(string key, object value) { _items[key] = value; }
        public bool Set(string key, bool val) { Put(key, val); return true; }
        public bool Set(string key, int val) { Put(key, val); return true; }
        public bool Set(string key, double val) { Put(key, val); return true; }
        public bool Set(string key, string val) { Put(key, val); return true; }
        public bool Set(string key, Guid val) { Put(key, val); return true; }
        public bool Set(string key, Point3d val) { Put(key, val); return true; }
        public bool Set(string key, Vector3d val) { Put(key, val); return true; }
        public bool Set(string key, IEnumerable<double> val) { Put(key, val.ToArray()); return true; }
        public bool Set(string key, IEnumerable<int> val) { Put(key, val.ToArray()); return true; }
        public bool Set(string key, IEnumerable<Guid> val) { Put(key, val.ToArray()); return true; }
        public bool Set(string key, IEnumerable<string> val) { Put(key, val.ToArray()); return true; }
        public bool Set(string key, IEnumerable<Point3d> val) { Put(key, val.ToArray()); return true; }
        public bool Set(string key, GeometryBase val) { Put(key, val?.Duplicate()); return true; }
        public bool Set(string key, ArchivableDictionary val) { Put(key, val?.Clone()); return true; }

        public bool ContainsKey(string key) => _items.ContainsKey(key);
        public bool Remove(string key) => _items.Remove(key);
        public void Clear() => _items.Clear();
        public bool TryGetValue(string key, out object value) => _items.TryGetValue(key, out value);

        private T Get<T>(string key, T defaultValue) => _items.TryGetValue(key, out object v) && v is T t ? t : defaultValue;
        public bool GetBool(string key, bool defaultValue) => Get(key, defaultValue);
        public int GetInteger(string key, int defaultValue) => Get(key, defaultValue);
        public double GetDouble(string key, double defaultValue) => _items.TryGetValue(key, out object v) && v is int i ? i : Get(key, defaultValue);
        public string GetString(string key, string defaultValue) => Get(key, defaultValue);
        public Guid GetGuid(string key, Guid defaultValue) => Get(key, defaultValue);
        public Point3d GetPoint3d(string key, Point3d defaultValue) => Get(key, defaultValue);
        public bool GetBool(string key) => Get(key, false);
        public int GetInteger(string key) => Get(key, 0);
        public double GetDouble(string key) => GetDouble(key, 0.0);
        public string GetString(string key) => Get<string>(key, null);
        public Guid GetGuid(string key) => Get(key, Guid.Empty);
        public Point3d GetPoint3d(string key) => Get(key, Point3d.Unset);

        public bool TryGetDictionary(string key, out ArchivableDictionary value)
        {
            value = Get<ArchivableDictionary>(key, null);
            return value != null;
        }

        /// <summary>Deep copy: nested dictionaries, arrays and geometry are copied too.</summary>
        public ArchivableDictionary Clone()
        {
            var c = new ArchivableDictionary();
            foreach (var kv in _items)
                c._items[kv.Key] = kv.Value switch
                {
                    ArchivableDictionary d => d.Clone(),
                    GeometryBase g => g.Duplicate(),
                    Array a => a.Clone(),
                    _ => kv.Value,
                };
            return c;
        }

        public IEnumerator<KeyValuePair<string, object>> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
