// Stand-in for DevExpress XPO (DevExpress.Xpo): in-memory persistent objects and sessions.
using System.Collections;
using System.Collections.Concurrent;
using System.Reflection;
using DevExpress.Xpo.Metadata;

namespace DevExpress.Xpo
{
    internal static class XpoStore
    {
        static readonly object Sync = new();
        static readonly Dictionary<Type, List<XPBaseObject>> stored = new();
        static readonly List<XPBaseObject> pending = new();
        static readonly Dictionary<XPBaseObject, Session> pendingOwner = new(ReferenceEqualityComparer.Instance);
        static readonly Dictionary<XPBaseObject, Session> deleteMarks = new(ReferenceEqualityComparer.Instance);
        static readonly Dictionary<Type, int> counters = new();
        static readonly ConcurrentDictionary<Type, Type> tables = new();

        internal static Type TableOf(Type t) => tables.GetOrAdd(t, static t =>
        {
            if (!typeof(XPBaseObject).IsAssignableFrom(t) || t == typeof(XPBaseObject) || t == typeof(XPObject)) return null;
            Type table = null;
            for (; t != typeof(XPObject) && t != typeof(XPBaseObject); t = t.BaseType)
                if (!t.IsDefined(typeof(NonPersistentAttribute), false)) table = t;
            return table;
        });

        static IEnumerable<List<XPBaseObject>> Tables(Type t)
        {
            var table = TableOf(t);
            if (table == null) return stored.Values;
            return stored.TryGetValue(table, out var list) ? new[] { list } : Array.Empty<List<XPBaseObject>>();
        }

        internal static List<T> All<T>(bool withPending)
        {
            lock (Sync)
            {
                var result = new List<T>();
                foreach (var list in Tables(typeof(T)))
                    foreach (var o in list)
                        if (o is T x && !o.IsDeleted) result.Add(x);
                if (withPending)
                    foreach (var o in pending)
                        if (o is T x && !o.IsDeleted) result.Add(x);
                return result;
            }
        }

        internal static XPBaseObject Find(Type type, int key)
        {
            lock (Sync)
            {
                foreach (var o in Tables(type).SelectMany(l => l).Concat(pending))
                    if (o is XPObject x && x.Oid == key && type.IsInstanceOfType(o) && !o.IsDeleted) return o;
                return null;
            }
        }

        internal static void Register(XPBaseObject o, Session session)
        {
            lock (Sync) { pending.Add(o); pendingOwner[o] = session; }
        }

        internal static void MarkDeleted(XPBaseObject o, Session session)
        {
            lock (Sync)
            {
                if (o.deleted) return;
                o.deleted = true;
                deleteMarks[o] = session;
            }
        }

        internal static int NextKey(Type type)
        {
            lock (Sync)
            {
                var table = TableOf(type);
                counters[table] = counters.GetValueOrDefault(table) + 1;
                return counters[table];
            }
        }

        internal static void Bump(Type type, int key)
        {
            lock (Sync)
            {
                var table = TableOf(type);
                if (key > counters.GetValueOrDefault(table)) counters[table] = key;
            }
        }

        internal static void Commit()
        {
            lock (Sync)
            {
                foreach (var o in pending)
                    if (!deleteMarks.ContainsKey(o))
                    {
                        var table = TableOf(o.GetType());
                        if (!stored.TryGetValue(table, out var list)) stored[table] = list = new List<XPBaseObject>();
                        list.Add(o);
                    }
                if (deleteMarks.Count > 0)
                    foreach (var list in stored.Values) list.RemoveAll(deleteMarks.ContainsKey);
                pending.Clear();
                pendingOwner.Clear();
                deleteMarks.Clear();
            }
        }

        internal static void Rollback(Session session)
        {
            lock (Sync)
            {
                pending.RemoveAll(o =>
                {
                    if (!ReferenceEquals(pendingOwner[o], session)) return false;
                    pendingOwner.Remove(o);
                    deleteMarks.Remove(o);
                    return true;
                });
                foreach (var o in deleteMarks.Where(kv => ReferenceEquals(kv.Value, session)).Select(kv => kv.Key).ToList())
                {
                    deleteMarks.Remove(o);
                    o.deleted = false;
                }
            }
        }

        internal static void Clear()
        {
            lock (Sync)
            {
                stored.Clear();
                pending.Clear();
                pendingOwner.Clear();
                deleteMarks.Clear();
                counters.Clear();
            }
        }
    }

    internal static class XpoMembers
    {
        static readonly ConcurrentDictionary<(Type, string), MemberInfo> cache = new();

        internal static MemberInfo Find(Type type, string name) => cache.GetOrAdd((type, name), static key =>
        {
            const BindingFlags flags = BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly;
            for (var t = key.Item1; t != null; t = t.BaseType)
            {
                var p = t.GetProperties(flags).FirstOrDefault(p => p.Name == key.Item2 && p.GetIndexParameters().Length == 0);
                if (p != null) return p;
                var f = t.GetField(key.Item2, flags);
                if (f != null) return f;
            }
            return null;
        });

        internal static object Get(object obj, string name) => Find(obj.GetType(), name) switch
        {
            PropertyInfo p => p.GetValue(obj),
            FieldInfo f => f.GetValue(obj),
            _ => null
        };

        internal static void Set(object obj, string name, object value)
        {
            switch (Find(obj.GetType(), name))
            {
                case PropertyInfo p: p.SetValue(obj, value); break;
                case FieldInfo f: f.SetValue(obj, value); break;
                default: throw new InvalidOperationException($"{obj.GetType().Name} has no member {name}.");
            }
        }
    }

    public class Session : IDisposable
    {
        public Session() { }

        public IQueryable<T> Query<T>() => new XpoQuery<T>(new XpoQueryProvider(this));

        public T GetObjectByKey<T>(object key) => GetObjectByKey(typeof(T), key) is T t ? t : default;

        /// <summary>
        /// Looks the key up in one store shared by all sessions, including objects that other
        /// sessions have created but not yet committed, and hands back that same instance with its
        /// Session set to this one. In XPO, each session loads its own copy of a persistent object
        /// and cannot see another session's uncommitted objects.
        /// </summary>
        public object GetObjectByKey(Type type, object key)
        {
            if (key == null) return null;
            var o = XpoStore.Find(type, Convert.ToInt32(key));
            if (o != null) o.Session = this;
            return o;
        }

        public XPClassInfo GetClassInfo(Type type) => new XPClassInfo(type);

        public void Delete(ICollection objects)
        {
            foreach (var o in objects.Cast<object>().ToList())
                (o as XPBaseObject)?.Delete();
        }

        /// <summary>
        /// Commits every pending object and deletion in the process-wide store, whichever session
        /// made them. In XPO, CommitChanges saves only the changes held by this session or unit of
        /// work.
        /// </summary>
        public virtual void CommitChanges() => XpoStore.Commit();
        public virtual void RollbackTransaction() => XpoStore.Rollback(this);
        public virtual void Dispose() => RollbackTransaction();
        public IEnumerable<T> Vse<T>(bool vcetneNovych) => XpoStore.All<T>(vcetneNovych);
        public static void VymazUloziste() => XpoStore.Clear();
    }

    public class UnitOfWork : Session
    {
        public UnitOfWork() { }
    }

    public abstract class XPBaseObject
    {
        internal bool deleted;
        Dictionary<(string, Type), object> collections;

        protected XPBaseObject(Session session)
        {
            Session = session;
            XpoStore.Register(this, session);
        }

        public Session Session { get; set; }
        public bool IsDeleted => deleted;
        public virtual void Delete() => XpoStore.MarkDeleted(this, Session);
        public virtual void Save() { }

        protected XPCollection<T> GetCollection<T>(string backReference, Func<T, bool> filter = null, Action<T> onAdd = null) where T : class
        {
            if (filter != null) return new XPCollection<T>(this, backReference, filter, onAdd);
            collections ??= new();
            if (collections.TryGetValue((backReference, typeof(T)), out var existing))
            {
                var c = (XPCollection<T>)existing;
                c.onAdd = onAdd;
                return c;
            }
            var created = new XPCollection<T>(this, backReference, null, onAdd);
            collections[(backReference, typeof(T))] = created;
            return created;
        }
    }

    public abstract class XPObject : XPBaseObject
    {
        int oid;

        protected XPObject(Session session) : base(session) => oid = XpoStore.NextKey(GetType());

        public int Oid
        {
            get => oid;
            set { oid = value; XpoStore.Bump(GetType(), value); }
        }
    }

    public class XPCollection<T> : IList<T>, IList, ICollection<T>, ICollection where T : class
    {
        readonly List<T> snapshot;
        readonly XPBaseObject owner;
        readonly string backReference;
        readonly Func<T, bool> filter;
        internal Action<T> onAdd;

        public XPCollection(Session session) : this(session, true) { }

        public XPCollection(Session session, bool loadingEnabled)
        {
            snapshot = XpoStore.All<T>(false);
            foreach (var o in snapshot)
                if (o is XPBaseObject b) b.Session = session;
        }

        internal XPCollection(XPBaseObject owner, string backReference, Func<T, bool> filter, Action<T> onAdd)
        {
            this.owner = owner;
            this.backReference = backReference;
            this.filter = filter;
            this.onAdd = onAdd;
        }

        List<T> Items => snapshot ?? XpoStore.All<T>(true)
            .Where(i => ReferenceEquals(XpoMembers.Get(i, backReference), owner) && (filter == null || filter(i))).ToList();

        public int Count => Items.Count;
        public bool IsReadOnly => false;
        public bool IsFixedSize => false;
        public bool IsSynchronized => false;
        public object SyncRoot => this;

        public T this[int index]
        {
            get => Items[index];
            set
            {
                if (snapshot != null) { snapshot[index] = value; return; }
                Remove(this[index]);
                Add(value);
            }
        }

        public void Add(T item)
        {
            if (snapshot != null) { snapshot.Add(item); return; }
            XpoMembers.Set(item, backReference, owner);
            onAdd?.Invoke(item);
        }

        public bool Remove(T item)
        {
            if (snapshot != null)
            {
                int i = IndexOf(item);
                if (i >= 0) snapshot.RemoveAt(i);
                return i >= 0;
            }
            if (!Contains(item)) return false;
            XpoMembers.Set(item, backReference, null);
            return true;
        }

        public int IndexOf(T item)
        {
            var items = Items;
            for (int i = 0; i < items.Count; i++)
                if (ReferenceEquals(items[i], item)) return i;
            return -1;
        }

        public bool Contains(T item) => IndexOf(item) >= 0;

        public void Clear()
        {
            if (snapshot != null) snapshot.Clear();
            else foreach (var item in Items) XpoMembers.Set(item, backReference, null);
        }

        public void Insert(int index, T item)
        {
            if (snapshot != null) snapshot.Insert(index, item);
            else Add(item);
        }

        public void RemoveAt(int index) => Remove(this[index]);
        public void CopyTo(T[] array, int arrayIndex) => Items.CopyTo(array, arrayIndex);
        public IEnumerator<T> GetEnumerator() => Items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        object IList.this[int index] { get => this[index]; set => this[index] = (T)value; }
        int IList.Add(object value) { Add((T)value); return IndexOf((T)value); }
        bool IList.Contains(object value) => value is T t && Contains(t);
        int IList.IndexOf(object value) => value is T t ? IndexOf(t) : -1;
        void IList.Insert(int index, object value) => Insert(index, (T)value);
        void IList.Remove(object value) { if (value is T t) Remove(t); }
        void ICollection.CopyTo(Array array, int index) => ((ICollection)Items).CopyTo(array, index);
    }
}

namespace DevExpress.Xpo.Metadata
{
    public class XPClassInfo
    {
        public XPClassInfo(Type t) => ClassType = t;
        public Type ClassType { get; }
    }
}

namespace DevExpress.Xpo
{
    /// <summary>
    /// This stub allows the attribute only on classes, whereas XPO also lets it mark properties and
    /// fields as not persistent.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class NonPersistentAttribute : Attribute { }
}
