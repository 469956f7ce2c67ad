// Stand-in for the Unity engine's Object: the registry of live engine objects (instance ids),
// Destroy/DestroyImmediate (a destroyed object compares equal to null), Instantiate (a copy by
// reflection; for a GameObject the whole hierarchy, references inside it pointing at the copies),
// DontDestroyOnLoad and FindObjectsOfType.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8,
        DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61
    }

    public class Object
    {
        static int s_nextId = 1;
        // Every live object by instance id, in creation order.
        internal static readonly SortedDictionary<int, Object> s_live = new SortedDictionary<int, Object>();
        internal static readonly List<Object> s_pendingDestroy = new List<Object>();

        int m_id;
        bool m_destroyed;
        string m_name = "";

        public Object()
        {
            m_id = s_nextId++;
            s_live[m_id] = this;
        }

        // A component's name is its GameObject's.
        public string name
        {
            get { Component c = this as Component; return c != null && (object)c.__go != null ? c.__go.name : m_name; }
            set { Component c = this as Component; if (c != null && (object)c.__go != null) c.__go.name = value; else m_name = value ?? ""; }
        }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() { return m_id; }
        internal bool __Destroyed { get { return m_destroyed; } }

        // Media types override these to copy or drop their own state; the default field copy
        // by reflection already covers plain fields.
        protected internal virtual void OnCloned(Object original) { }
        protected internal virtual void OnDestroyInternal() { }

        /// <summary>
        /// Builds the text from the stored field, not from the name property, so a component on a
        /// GameObject does not show its GameObject's name here, whereas Unity's ToString does.
        /// </summary>
        public override string ToString() { return m_destroyed ? "null" : m_name + " (" + GetType().FullName + ")"; }
        public override bool Equals(object other) { return other is Object o ? this == o : other == null && !Alive(this); }
        public override int GetHashCode() { return m_id; }

        static bool Alive(Object o) { return (object)o != null && !o.m_destroyed; }
        public static implicit operator bool(Object o) { return Alive(o); }
        public static bool operator ==(Object a, Object b)
        {
            bool an = !Alive(a), bn = !Alive(b);
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) { return !(a == b); }

        // ---- destruction ----
        public static void Destroy(Object obj) { Destroy(obj, 0f); }
        public static void Destroy(Object obj, float t)
        {
            if (!Alive(obj)) return;
            if (t > 0f) { Engine.__After(t, () => Destroy(obj, 0f)); return; }
            if (!s_pendingDestroy.Exists(x => ReferenceEquals(x, obj))) s_pendingDestroy.Add(obj);
        }
        public static void DestroyImmediate(Object obj) { DestroyImmediate(obj, false); }
        /// <summary>
        /// allowDestroyingAssets is ignored and any live object is destroyed at once, whereas Unity
        /// refuses to destroy an asset unless it is true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets)
        {
            if (!Alive(obj)) return;
            obj.DestroyNow();
        }

        // Runs the objects Destroy queued this frame (end of frame).
        internal static void __FlushDestroyed()
        {
            while (s_pendingDestroy.Count > 0)
            {
                Object o = s_pendingDestroy[0];
                s_pendingDestroy.RemoveAt(0);
                if (Alive(o)) o.DestroyNow();
            }
        }

        internal virtual void DestroyNow() { MarkDestroyed(); }

        internal void MarkDestroyed()
        {
            if (m_destroyed) return;
            try { OnDestroyInternal(); } catch (Exception e) { Debug.LogException(e); }
            m_destroyed = true;
            s_live.Remove(m_id);
            s_pendingDestroy.RemoveAll(x => ReferenceEquals(x, this));
        }

        // ---- lookup ----
        internal static List<T> __AllLive<T>() where T : Object
        {
            var list = new List<T>();
            foreach (Object o in s_live.Values) if (o is T t) list.Add(t);
            return list;
        }

        static bool InLoadedScene(Object o)
        {
            GameObject go = o as GameObject ?? (o is Component c ? c.gameObject : null);
            if (go == null) return false;
            return go.activeInHierarchy && go.__InLoadedScene;
        }

        public static Object[] FindObjectsOfType(Type type)
        {
            var list = new List<Object>();
            foreach (Object o in new List<Object>(s_live.Values))
                if (type.IsInstanceOfType(o) && InLoadedScene(o)) list.Add(o);
            return __Typed(list, type);
        }
        // As in the engine, the array is of the asked type, so `as T[]` works on it.
        internal static Object[] __Typed(List<Object> list, Type type)
        {
            var arr = (Object[])Array.CreateInstance(typeof(Object).IsAssignableFrom(type) ? type : typeof(Object), list.Count);
            list.CopyTo(arr);
            return arr;
        }
        public static T[] FindObjectsOfType<T>() where T : Object
        {
            Object[] all = FindObjectsOfType(typeof(T));
            var r = new T[all.Length];
            for (int i = 0; i < all.Length; i++) r[i] = (T)all[i];
            return r;
        }
        public static Object FindObjectOfType(Type type)
        {
            Object[] all = FindObjectsOfType(type);
            return all.Length > 0 ? all[0] : null;
        }
        public static T FindObjectOfType<T>() where T : Object { return (T)FindObjectOfType(typeof(T)); }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target is Component c ? c.gameObject : null);
            if (go == null) return;
            go.transform.root.gameObject.__SetScene(SceneManagement.SceneManager.__DontDestroyHandle);
        }

        // ---- instantiate ----
        public static Object Instantiate(Object original) { return Clone(original); }
        public static T Instantiate<T>(T original) where T : Object { return (T)Instantiate((Object)original); }

        static Object Clone(Object original)
        {
            if (!Alive(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject srcGo = original as GameObject ?? (original is Component c ? c.gameObject : null);
            if (srcGo == null)
            {
                var map1 = new Dictionary<Object, Object>();
                Type t = original.GetType();
                Object copy;
                if (t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null)
                    copy = (Object)Activator.CreateInstance(t, true);
                else
                {
                    // No parameterless constructor (e.g. Material): an empty object, registered
                    // here, whose fields all come from the original.
                    copy = (Object)System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(t);
                    copy.m_id = s_nextId++;
                    s_live[copy.m_id] = copy;
                }
                copy.m_name = original.m_name + "(Clone)";
                map1[original] = copy;
                CopyFields(original, copy, map1);
                copy.OnCloned(original);
                return copy;
            }
            var map = new Dictionary<Object, Object>();
            GameObject root = GameObject.__CloneHierarchy(srcGo, map);
            root.name = srcGo.name + "(Clone)";
            // The copy keeps the original's world pose.
            Transform rt = root.transform, st = srcGo.transform;
            rt.position = st.position; rt.rotation = st.rotation;
            // Copy every component's fields now that all copies exist, then wake the copy.
            foreach (var kv in new List<KeyValuePair<Object, Object>>(map))
                if (kv.Key is Component && !(kv.Key is Transform)) { CopyFields(kv.Key, kv.Value, map); kv.Value.OnCloned(kv.Key); }
            root.__WakeAfterClone(srcGo.activeSelf);
            return map[original];
        }

        // Instance fields declared below the engine's own base classes, copied by reflection:
        // engine objects inside the copied hierarchy map to their copies; arrays, lists,
        // dictionaries and plain serializable classes are copied; anything else is shared
        // (OnCloned can copy it).
        static readonly Dictionary<Type, FieldInfo[]> s_fields = new Dictionary<Type, FieldInfo[]>();
        static FieldInfo[] FieldsOf(Type t)
        {
            FieldInfo[] r;
            if (s_fields.TryGetValue(t, out r)) return r;
            var list = new List<FieldInfo>();
            for (Type k = t; k != null && k != typeof(Object) && k != typeof(Component) && k != typeof(Behaviour)
                 && k != typeof(MonoBehaviour) && k != typeof(Transform) && k != typeof(GameObject); k = k.BaseType)
                foreach (FieldInfo f in k.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (Copied(f)) list.Add(f);
            r = list.ToArray();
            s_fields[t] = r;
            return r;
        }

        // Engine types keep all their state; other types (the game's, the plug-in's) get what
        // Unity serialises: public or [SerializeField] fields of serialisable types.
        static bool Copied(FieldInfo f)
        {
            if (f.DeclaringType.Namespace == "UnityEngine") return true;
            if (f.IsStatic || f.IsInitOnly || f.IsDefined(typeof(NonSerializedAttribute), false)) return false;
            if (!f.IsPublic && !f.IsDefined(typeof(SerializeField), true)) return false;
            return Serialisable(f.FieldType);
        }
        static bool Serialisable(Type t)
        {
            if (t.IsArray) return Serialisable(t.GetElementType());
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return Serialisable(t.GetGenericArguments()[0]);
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t)) return true;
            // Every struct counts as serialisable here, so a public struct field of the game's own
            // is copied. Unity serialises a custom struct only when it is marked [Serializable],
            // so other structs keep their default value in a Unity clone.
            if (t.IsValueType) return true;
            return PlainSerialisable(t);
        }

        // A [Serializable] class of the game's own (copied by value as Unity does).
        static bool PlainSerialisable(Type t)
        {
            return t.IsDefined(typeof(SerializableAttribute), false) && !typeof(Delegate).IsAssignableFrom(t) && !t.IsGenericType
                && (t.Namespace == null || !t.Namespace.StartsWith("System"));
        }

        internal static void CopyFields(object src, object dst, Dictionary<Object, Object> map)
        {
            foreach (FieldInfo f in FieldsOf(src.GetType()))
                f.SetValue(dst, CopyValue(f.GetValue(src), map, 0));
        }

        static object CopyValue(object v, Dictionary<Object, Object> map, int depth)
        {
            // A null field of the game's own stays null in the copy. Unity's serialisation puts an
            // empty array or list, or a new instance of a [Serializable] class, in its place.
            if (v == null) return null;
            if (v is Object o) { Object m; return map.TryGetValue(o, out m) ? m : o; }
            Type t = v.GetType();
            if (t.IsPrimitive || t.IsEnum || v is string || depth > 8) return v;
            if (v is Array a)
            {
                Array na = Array.CreateInstance(t.GetElementType(), a.Length);
                for (int i = 0; i < a.Length; i++) na.SetValue(CopyValue(a.GetValue(i), map, depth + 1), i);
                return na;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var nl = (IList)Activator.CreateInstance(t);
                foreach (object e in (IList)v) nl.Add(CopyValue(e, map, depth + 1));
                return nl;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(Dictionary<,>))
            {
                var nd = (IDictionary)Activator.CreateInstance(t);
                foreach (DictionaryEntry e in (IDictionary)v) nd[CopyValue(e.Key, map, depth + 1)] = CopyValue(e.Value, map, depth + 1);
                return nd;
            }
            if (t.IsValueType) return v;
            if (PlainSerialisable(t) && t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null)
            {
                // The copy is made as the value's runtime type, so a subclass held in a field
                // declared as its base class stays a subclass. Without SerializeReference, Unity
                // serialises such a field as its declared type, so the clone keeps only the base
                // class's data.
                object n = Activator.CreateInstance(t, true);
                for (Type k = t; k != null && k != typeof(object); k = k.BaseType)
                    foreach (FieldInfo f in k.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        f.SetValue(n, CopyValue(f.GetValue(v), map, depth + 1));
                return n;
            }
            return v;
        }
    }
}
