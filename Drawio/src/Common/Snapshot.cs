using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Drawio.Common
{
    /// <summary>
    /// The state of some model objects (shapes, pages, drawings, lists) taken at one moment, to be
    /// put back exactly on undo or redo. An object keeps its identity: its fields are written
    /// back, and a list gets its items back. Points (_Point) are copied, because the model changes
    /// them in place. The rendered visual, the preview route (pts) of a connector and the debug
    /// data of a shape are left alone: they belong to the view, not to the document.
    /// </summary>
    public sealed class Snapshot
    {
        private static readonly MethodInfo CloneMethod =
            typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);

        private static readonly Dictionary<Type, FieldInfo[]> FieldCache = new Dictionary<Type, FieldInfo[]>();

        private readonly List<Action> restore = new List<Action>();

        private Snapshot()
        {
        }

        public static Snapshot Take(IEnumerable<object> objects)
        {
            var snapshot = new Snapshot();
            var seen = new HashSet<object>(ReferenceEqualityComparer.Instance);
            foreach (var o in objects)
            {
                if (o != null && seen.Add(o))
                    snapshot.Add(o);
            }
            return snapshot;
        }

        public void Restore()
        {
            restore.ForEach(r => r());
        }

        /// <summary>
        /// A shallow copy of any object (used to give a shape its own pen, fill or font).
        /// </summary>
        public static T Clone<T>(T source) where T : class
            => source == null ? null : (T)CloneMethod.Invoke(source, null);

        private void Add(object o)
        {
            if (o is IList list && !(o is Array))
            {
                var items = Copy(list);
                restore.Add(() => Put(list, items));
                return;
            }

            foreach (var field in Fields(o.GetType()))
            {
                var value = Capture(field.GetValue(o));
                restore.Add(() => field.SetValue(o, Release(value)));
            }
        }

        private static List<object> Copy(IList list)
        {
            var items = new List<object>(list.Count);
            foreach (var item in list)
                items.Add(item is _Point p ? new _Point(p.x, p.y) : item);
            return items;
        }

        private static void Put(IList list, List<object> items)
        {
            list.Clear();
            foreach (var item in items)
                list.Add(item is _Point p ? new _Point(p.x, p.y) : item);
        }

        /// <summary>
        /// A field value as stored: points and lists are copied, anything else is kept as it is.
        /// </summary>
        private static object Capture(object value)
        {
            if (value is _Point p)
                return new _Point(p.x, p.y);
            if (value is IList list && !(value is Array))
                return new StoredList(list, Copy(list));
            if (value is Array array)
                return new StoredArray(array, (Array)array.Clone());
            return value;
        }

        private static object Release(object value)
        {
            if (value is _Point p)
                return new _Point(p.x, p.y);
            if (value is StoredList sl)
            {
                Put(sl.List, sl.Items);
                return sl.List;
            }
            if (value is StoredArray sa)
            {
                Array.Copy(sa.Items, sa.Array, sa.Items.Length);
                return sa.Array;
            }
            return value;
        }

        private static FieldInfo[] Fields(Type type)
        {
            lock (FieldCache)
            {
                if (FieldCache.TryGetValue(type, out var cached))
                    return cached;
                var list = new List<FieldInfo>();
                for (var t = type; t != null && t != typeof(object); t = t.BaseType)
                {
                    foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        string name = f.Name.ToLowerInvariant();
                        if (typeof(Delegate).IsAssignableFrom(f.FieldType) || name.Contains("visual") || name.Contains("debug") || name == "pts"
                            || (f.FieldType.Namespace ?? string.Empty).StartsWith("Avalonia"))
                            continue;
                        list.Add(f);
                    }
                }
                var result = list.ToArray();
                FieldCache[type] = result;
                return result;
            }
        }

        private sealed class StoredList
        {
            public readonly IList List;
            public readonly List<object> Items;
            public StoredList(IList list, List<object> items) { List = list; Items = items; }
        }

        private sealed class StoredArray
        {
            public readonly Array Array;
            public readonly Array Items;
            public StoredArray(Array array, Array items) { Array = array; Items = items; }
        }
    }
}
