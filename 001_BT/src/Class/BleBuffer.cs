/*
 * Keeps the latest object for each device id, locking the dictionary itself on every call so
 * threads can read and write it at once; Add and Update both overwrite, and Get gives null for an
 * unknown id.
 */
using System.Collections.Generic;

namespace BT.Class
{
    /// <summary>
    /// The last data kept for each device id.
    /// </summary>
    public class BleBuffer
    {
        private readonly Dictionary<string, object> _items = new Dictionary<string, object>();

        public object Get(string id)
        {
            lock (_items) return _items.TryGetValue(id, out object item) ? item : null;
        }

        public void Add(string id, object item)
        {
            lock (_items) _items[id] = item;
        }

        public void Update(string id, object item)
        {
            lock (_items) _items[id] = item;
        }
    }
}
