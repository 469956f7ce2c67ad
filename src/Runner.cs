/*
 * Creates one persistent GameObject and passes Unity's per-frame callbacks on to static events
 * that other code subscribes to. Subscribers attach handlers to OnUpdate, OnLateUpdate,
 * OnEndOfFrame, OnGuiDraw or OnQuit, and Invoke calls each handler in isolation so one that throws
 * is logged without stopping the others.
 */
using System;
using UnityEngine;

namespace CrawlOnline
{
    /// <summary>
    /// A GameObject that outlives scenes and runs everything on the main thread.
    /// It lives on layer 23 ("NoPause"), and DontDestroyOnLoad keeps it alive across scene loads.
    /// </summary>
    public class Runner : MonoBehaviour
    {
        public const int NoPauseLayer = 23;

        public static Runner Instance { get; private set; }

        public static event Action OnUpdate;
        public static event Action OnLateUpdate;
        public static event Action OnEndOfFrame;
        public static event Action OnGuiDraw;
        public static event Action OnQuit;

        internal static void Create()
        {
            // A second call keeps the existing instance instead of creating another GameObject.
            if (Instance != null) return;
            var go = new GameObject("CrawlOnline") { layer = NoPauseLayer };
            DontDestroyOnLoad(go);
            Instance = go.AddComponent<Runner>();
        }

        private void Start()
        {
            // The loop resumes after each frame's rendering, so OnEndOfFrame handlers run after
            // the Update, LateUpdate and OnGUI handlers of that frame.
            StartCoroutine(EndOfFrameLoop());
        }

        private System.Collections.IEnumerator EndOfFrameLoop()
        {
            // One wait object is reused on every pass instead of being allocated per frame.
            var wait = new WaitForEndOfFrame();
            while (true)
            {
                yield return wait;
                Invoke(OnEndOfFrame, "EndOfFrame");
            }
        }

        private void Update() { Invoke(OnUpdate, "Update"); }
        private void LateUpdate() { Invoke(OnLateUpdate, "LateUpdate"); }
        private void OnGUI() { Invoke(OnGuiDraw, "OnGUI"); }
        private void OnApplicationQuit() { Invoke(OnQuit, "Quit"); }

        /// <summary>
        /// Walking the invocation list calls each subscriber separately; invoking the multicast
        /// delegate directly would stop at the first exception and skip the remaining handlers.
        /// </summary>
        private static void Invoke(Action a, string what)
        {
            if (a == null) return;
            foreach (Action d in a.GetInvocationList())
            {
                try { d(); }
                catch (Exception e) { Plugin.Log.LogError(what + " handler failed: " + e); }
            }
        }
    }
}
