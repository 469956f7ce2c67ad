// Stand-in for the Unity engine's GameObject: a named thing in a scene with a Transform and
// components; activation (activeSelf/activeInHierarchy, Awake/OnEnable/OnDisable on change),
// layer, tag, component lookup, SendMessage by method name, Find.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal readonly List<Component> __components = new List<Component>();
        Transform m_transform;
        bool m_activeSelf = true;
        string m_tag = "Untagged";
        internal int __scene;       // scene handle; 0 = none (a prefab)

        public GameObject(string name) : this(name, SceneManager.__ActiveHandle) { }
        GameObject(string name, int scene)
        {
            this.name = name;
            __scene = scene;
            m_transform = new Transform();
            m_transform.__go = this;
            __components.Add(m_transform);
        }

        // A GameObject outside every scene, as a prefab asset is: never updated, not found by
        // FindObjectsOfType, found by Resources.FindObjectsOfTypeAll; Instantiate puts copies
        // into the active scene. Build a prefab's children with this too, then SetParent.
        public static GameObject __NewPrefab(string name) { return new GameObject(name, 0); }

        public Transform transform { get { return m_transform; } }
        /// <summary>
        /// Any int is stored; Unity reports an error for a layer outside 0 to 31.
        /// </summary>
        public int layer { get; set; }
        /// <summary>
        /// Any string is accepted and null becomes Untagged; Unity throws for a tag that is not
        /// defined in the project.
        /// </summary>
        public string tag { get { return m_tag; } set { m_tag = value ?? "Untagged"; } }
        public Scene scene { get { return new Scene(__scene); } }
        internal bool __InLoadedScene { get { return __scene != 0 && SceneManager.__IsLoaded(__scene); } }

        public bool activeSelf { get { return m_activeSelf; } }
        public bool activeInHierarchy
        {
            get
            {
                if (__Destroyed || !m_activeSelf || __scene == 0) return false;
                Transform p = m_transform.parent;
                return p == null || p.gameObject.activeInHierarchy;
            }
        }

        // Active by its own and its parents' flags (what component lookups use, also on prefabs).
        internal bool __ActiveChain
        {
            get
            {
                for (Transform t = m_transform; t != null; t = t.parent) if (!t.gameObject.m_activeSelf) return false;
                return !__Destroyed;
            }
        }

        public void SetActive(bool value)
        {
            if (m_activeSelf == value) return;
            var before = new List<KeyValuePair<GameObject, bool>>();
            Collect(this, before);
            m_activeSelf = value;
            __ApplyActivation(before);
        }

        static void Collect(GameObject go, List<KeyValuePair<GameObject, bool>> list)
        {
            list.Add(new KeyValuePair<GameObject, bool>(go, go.activeInHierarchy));
            foreach (Transform c in go.m_transform.__children) Collect(c.gameObject, list);
        }
        internal static List<KeyValuePair<GameObject, bool>> __Snapshot(GameObject go)
        {
            var list = new List<KeyValuePair<GameObject, bool>>();
            Collect(go, list);
            return list;
        }

        // Sends Awake/OnEnable or OnDisable to the behaviours whose object changed state.
        internal static void __ApplyActivation(List<KeyValuePair<GameObject, bool>> before)
        {
            foreach (var kv in before)
            {
                GameObject go = kv.Key;
                if (go.__Destroyed) continue;
                bool now = go.activeInHierarchy;
                if (now == kv.Value) continue;
                foreach (Component c in go.__components.ToArray())
                {
                    var mb = c as MonoBehaviour;
                    if (mb == null || mb.__Destroyed || mb.__go != go) continue;
                    if (now) { mb.__Awake(); if (mb.__enabled && go.activeInHierarchy) mb.__Enable(); }
                    else { if (mb.__enabled) mb.__Disable(); mb.StopAllCoroutines(); }
                }
            }
        }

        internal void __SetScene(int handle)
        {
            var before = __Snapshot(this);
            SetSceneTree(this, handle);
            __ApplyActivation(before);
        }
        static void SetSceneTree(GameObject go, int handle)
        {
            go.__scene = handle;
            foreach (Transform c in go.m_transform.__children) SetSceneTree(c.gameObject, handle);
        }

        // ---- components ----
        public Component AddComponent(Type componentType)
        {
            // Unity throws MissingReferenceException here rather than InvalidOperationException.
            if (__Destroyed) throw new InvalidOperationException("AddComponent on a destroyed GameObject");
            if (componentType == typeof(Transform)) return m_transform;
            var c = (Component)Activator.CreateInstance(componentType, true);
            c.__go = this;
            __components.Add(c);
            var mb = c as MonoBehaviour;
            if (mb != null && activeInHierarchy)
            {
                mb.__Awake();
                if (mb.__enabled && activeInHierarchy && !mb.__Destroyed) mb.__Enable();
            }
            return c;
        }
        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }

        internal void __RemoveComponent(Component c)
        {
            var mb = c as MonoBehaviour;
            if (mb != null)
            {
                if (mb.__enabled && activeInHierarchy && mb.__awoken) mb.__Disable();
                mb.StopAllCoroutines();
                if (mb.__awoken) mb.__Call("OnDestroy");
            }
            __components.Remove(c);
            c.MarkDestroyed();
        }

        public Component GetComponent(Type type)
        {
            foreach (Component c in __components) if (type.IsInstanceOfType(c) && !c.__Destroyed) return c;
            return null;
        }
        public T GetComponent<T>() { return (T)(object)GetComponent(typeof(T)); }
        public Component[] GetComponents(Type type)
        {
            var list = new List<Component>();
            foreach (Component c in __components) if (type.IsInstanceOfType(c) && !c.__Destroyed) list.Add(c);
            return list.ToArray();
        }
        public T[] GetComponents<T>() { return Cast<T>(GetComponents(typeof(T))); }

        static T[] Cast<T>(Component[] a)
        {
            var r = new T[a.Length];
            for (int i = 0; i < a.Length; i++) r[i] = (T)(object)a[i];
            return r;
        }

        static void InChildren(GameObject go, Type t, bool includeInactive, List<Component> list, bool first)
        {
            if (!includeInactive && !go.__ActiveChain) return;
            foreach (Component c in go.__components)
                if (t.IsInstanceOfType(c) && !c.__Destroyed) { list.Add(c); if (first) return; }
            foreach (Transform ch in go.m_transform.__children)
            {
                if (first && list.Count > 0) return;
                InChildren(ch.gameObject, t, includeInactive, list, first);
            }
        }
        public Component GetComponentInChildren(Type type, bool includeInactive)
        {
            var list = new List<Component>();
            InChildren(this, type, includeInactive, list, true);
            return list.Count > 0 ? list[0] : null;
        }
        public T GetComponentInChildren<T>() { return GetComponentInChildren<T>(false); }
        public T GetComponentInChildren<T>(bool includeInactive) { return (T)(object)GetComponentInChildren(typeof(T), includeInactive); }
        public Component[] GetComponentsInChildren(Type type, bool includeInactive)
        {
            var list = new List<Component>();
            InChildren(this, type, includeInactive, list, false);
            return list.ToArray();
        }
        public T[] GetComponentsInChildren<T>() { return GetComponentsInChildren<T>(false); }
        public T[] GetComponentsInChildren<T>(bool includeInactive) { return Cast<T>(GetComponentsInChildren(typeof(T), includeInactive)); }

        public Component GetComponentInParent(Type type)
        {
            Component[] a = GetComponentsInParent(type, false);
            return a.Length > 0 ? a[0] : null;
        }
        public T GetComponentInParent<T>() { return (T)(object)GetComponentInParent(typeof(T)); }
        public Component[] GetComponentsInParent(Type type, bool includeInactive)
        {
            var list = new List<Component>();
            for (Transform t = m_transform; t != null; t = t.parent)
                if (includeInactive || t.gameObject.__ActiveChain) list.AddRange(t.gameObject.GetComponents(type));
            return list.ToArray();
        }

        // ---- messages ----
        public void SendMessage(string methodName, SendMessageOptions options) { SendMessage(methodName, null, options); }
        public void SendMessage(string methodName, object value, SendMessageOptions options)
        {
            if (!Deliver(this, methodName, value) && options == SendMessageOptions.RequireReceiver)
                Debug.LogError("SendMessage " + methodName + " has no receiver!");
        }

        // Every MonoBehaviour on the object (enabled or not) that has the method, of any
        // visibility, is called; messages are not sent to inactive objects.
        static bool Deliver(GameObject go, string methodName, object value)
        {
            if (!go.activeInHierarchy) return false;
            bool any = false;
            foreach (Component c in go.__components.ToArray())
            {
                var mb = c as MonoBehaviour;
                if (mb == null || mb.__Destroyed) continue;
                MethodInfo mi = MonoBehaviour.__FindMessage(mb.GetType(), methodName);
                if (mi == null) continue;
                any = true;
                ParameterInfo[] ps = mi.GetParameters();
                try { mi.Invoke(mb, ps.Length == 0 ? null : new object[] { value }); }
                catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
            }
            return any;
        }


        // ---- destruction and copies ----
        internal override void DestroyNow()
        {
            if (__Destroyed) return;
            if (activeInHierarchy)
                foreach (Component c in __components.ToArray())
                    if (c is MonoBehaviour mb && mb.__enabled && mb.__awoken && !mb.__Destroyed) mb.__Disable();
            foreach (Transform ch in m_transform.__children.ToArray()) ch.gameObject.DestroyNow();
            foreach (Component c in __components.ToArray())
            {
                if (c is MonoBehaviour mb) { mb.StopAllCoroutines(); if (mb.__awoken) mb.__Call("OnDestroy"); }
            }
            foreach (Component c in __components.ToArray()) if (!(c is Transform)) c.MarkDestroyed();
            if (m_transform.parent != null) m_transform.parent.__children.Remove(m_transform);
            m_transform.MarkDestroyed();
            MarkDestroyed();
        }

        // Copies the hierarchy (objects, transforms, components with their enabled flag) into the
        // active scene, filling map original -> copy. The copy's root starts inactive so nothing
        // wakes before the fields are copied; __WakeAfterClone activates it.
        internal static GameObject __CloneHierarchy(GameObject src, Dictionary<Object, Object> map)
        {
            GameObject root = CloneOne(src, map);
            root.m_activeSelf = false;
            return root;
        }
        static GameObject CloneOne(GameObject src, Dictionary<Object, Object> map)
        {
            var go = new GameObject(src.name, SceneManager.__ActiveHandle);
            go.m_activeSelf = src.m_activeSelf;
            go.layer = src.layer;
            go.m_tag = src.m_tag;
            go.hideFlags = src.hideFlags;
            map[src] = go;
            map[src.m_transform] = go.m_transform;
            src.m_transform.__CopyLocalTo(go.m_transform);
            foreach (Component c in src.__components)
            {
                if (c is Transform || c.__Destroyed) continue;
                var nc = (Component)Activator.CreateInstance(c.GetType(), true);
                nc.__go = go;
                nc.hideFlags = c.hideFlags;
                if (c is Behaviour b) ((Behaviour)nc).__enabled = b.__enabled;
                go.__components.Add(nc);
                map[c] = nc;
            }
            foreach (Transform ch in src.m_transform.__children)
            {
                GameObject cg = CloneOne(ch.gameObject, map);
                cg.m_transform.__parent = go.m_transform;
                go.m_transform.__children.Add(cg.m_transform);
            }
            return go;
        }
        internal void __WakeAfterClone(bool active) { if (active) SetActive(true); }
    }
}
