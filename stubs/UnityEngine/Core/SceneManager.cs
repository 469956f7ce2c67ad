// Stand-in for the Unity engine's scene management: scenes the game stand-in registers by name
// (build index = registration order) and builds in code; LoadScene (Single replaces the loaded
// scenes, DontDestroyOnLoad objects stay; Additive adds), CreateScene, SetActiveScene,
// UnloadScene, GetSceneAt, sceneCount.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single = 0, Additive = 1 }

    public struct Scene : IEquatable<Scene>
    {
        int m_Handle;
        internal Scene(int handle) { m_Handle = handle; }
        public int handle { get { return m_Handle; } }
        SceneManager.SceneData Data { get { return SceneManager.__Data(m_Handle); } }
        public bool IsValid() { return Data != null; }
        public string name { get { return Data?.Name; } set { if (Data != null) Data.Name = value; } }
        /// <summary>
        /// An unloaded or invalid scene gives an empty array in this stub, whereas Unity throws an
        /// ArgumentException saying the scene is not loaded.
        /// </summary>
        public GameObject[] GetRootGameObjects()
        {
            var list = new List<GameObject>();
            if (m_Handle != 0)
                foreach (GameObject go in Object.__AllLive<GameObject>())
                    if (go.__scene == m_Handle && go.transform.parent == null) list.Add(go);
            return list.ToArray();
        }
        public static bool operator ==(Scene a, Scene b) { return a.m_Handle == b.m_Handle; }
        public static bool operator !=(Scene a, Scene b) { return a.m_Handle != b.m_Handle; }
        public bool Equals(Scene o) { return m_Handle == o.m_Handle; }
        public override bool Equals(object o) { return o is Scene s && s.m_Handle == m_Handle; }
        public override int GetHashCode() { return m_Handle; }
        public override string ToString() { return name; }
    }

    public static class SceneManager
    {
        internal sealed class SceneData { public int Handle; public string Name; }

        static readonly List<KeyValuePair<string, Action>> s_registered = new List<KeyValuePair<string, Action>>();
        static readonly List<SceneData> s_loaded = new List<SceneData>();
        static readonly SceneData s_ddol = new SceneData { Handle = 1, Name = "DontDestroyOnLoad" };
        static int s_nextHandle = 2, s_active, s_building;

        static SceneManager()
        {
            // The player starts in an unnamed scene until the game loads its first one.
            var first = new SceneData { Handle = s_nextHandle++, Name = "" };
            s_loaded.Add(first);
            s_active = first.Handle;
        }


        internal static int __DontDestroyHandle { get { return s_ddol.Handle; } }
        // The scene new GameObjects go into: the one being built, else the active one.
        internal static int __ActiveHandle { get { return s_building != 0 ? s_building : s_active; } }
        internal static bool __IsLoaded(int handle) { return __Data(handle) != null; }
        internal static SceneData __Data(int handle)
        {
            if (handle == s_ddol.Handle) return s_ddol;
            foreach (SceneData d in s_loaded) if (d.Handle == handle) return d;
            return null;
        }

        // Called by the game stand-in: a scene by name whose content build() creates.
        public static void RegisterScene(string name, Action build)
        {
            s_registered.Add(new KeyValuePair<string, Action>(name, build));
        }

        public static int sceneCount { get { return s_loaded.Count; } }
        public static Scene GetActiveScene() { return new Scene(s_active); }
        public static Scene GetSceneAt(int index)
        {
            if (index < 0 || index >= s_loaded.Count) throw new ArgumentException("Index out of range");
            return new Scene(s_loaded[index].Handle);
        }
        public static bool SetActiveScene(Scene scene)
        {
            SceneData d = __Data(scene.handle);
            if (d == null || d == s_ddol) return false;
            s_active = d.Handle;
            return true;
        }
        public static Scene CreateScene(string sceneName)
        {
            foreach (SceneData d in s_loaded)
                if (d.Name == sceneName) throw new ArgumentException("A scene named '" + sceneName + "' already exists.");
            var s = new SceneData { Handle = s_nextHandle++, Name = sceneName };
            s_loaded.Add(s);
            return new Scene(s.Handle);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void LoadScene(string sceneName) { LoadScene(sceneName, LoadSceneMode.Single); }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void LoadScene(int sceneBuildIndex) { LoadScene(sceneBuildIndex, LoadSceneMode.Single); }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void LoadScene(string sceneName, LoadSceneMode mode)
        {
            for (int i = 0; i < s_registered.Count; i++)
                if (s_registered[i].Key == sceneName || sceneName.EndsWith("/" + s_registered[i].Key + ".unity")) { Load(i, mode); return; }
            Debug.LogError("Scene '" + sceneName + "' couldn't be loaded because it has not been added to the build settings.");
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void LoadScene(int sceneBuildIndex, LoadSceneMode mode)
        {
            if (sceneBuildIndex < 0 || sceneBuildIndex >= s_registered.Count)
            {
                Debug.LogError("Scene with build index " + sceneBuildIndex + " couldn't be loaded because it has not been added to the build settings.");
                return;
            }
            Load(sceneBuildIndex, mode);
        }

        // Loads happen at once (the real engine waits for the end of the frame).
        static void Load(int index, LoadSceneMode mode)
        {
            if (mode == LoadSceneMode.Single)
                foreach (SceneData d in s_loaded.ToArray()) Unload(d);
            var s = new SceneData { Handle = s_nextHandle++, Name = s_registered[index].Key };
            s_loaded.Add(s);
            if (mode == LoadSceneMode.Single || s_loaded.Count == 1) s_active = s.Handle;
            int prevBuilding = s_building;
            s_building = s.Handle;
            try { s_registered[index].Value?.Invoke(); }
            catch (Exception e) { Debug.LogException(e); }
            finally { s_building = prevBuilding; }
        }

        static void Unload(SceneData d)
        {
            foreach (GameObject go in new Scene(d.Handle).GetRootGameObjects()) go.DestroyNow();
            s_loaded.Remove(d);
            if (s_active == d.Handle) s_active = s_loaded.Count > 0 ? s_loaded[0].Handle : 0;
        }

        public static bool UnloadScene(Scene scene)
        {
            SceneData d = __Data(scene.handle);
            if (d == null || d == s_ddol || s_loaded.Count <= 1) return false;
            Unload(d);
            return true;
        }
    }
}
