// Stand-in for the Unity engine's player loop and Time: one Engine.Frame() call is one frame
// (clock, input, FixedUpdate, Start, Update, coroutines, LateUpdate, audio, end of frame, OnGUI).
// The launcher (the host's part) calls it at Application.targetFrameRate.
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace UnityEngine
{
    public static class Time
    {
        internal static float s_time, s_delta, s_unscaledDelta, s_smooth;
        internal static int s_frame;
        public static float time { get { return s_time; } }
        public static float deltaTime { get { return s_delta; } }
        public static float unscaledDeltaTime { get { return s_unscaledDelta; } }
        public static float smoothDeltaTime { get { return s_smooth; } }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float maximumDeltaTime { get; set; } = 1f / 3f;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get { return s_frame; } }
        public static float realtimeSinceStartup { get { return Engine.Now; } }
    }

    public static class Engine
    {
        static readonly Stopwatch s_clock = Stopwatch.StartNew();
        static double s_skew;
        static float s_lastFrame = -1f, s_fixedAcc;

        // Realtime seconds since start (what Time.realtimeSinceStartup reads).
        public static float Now { get { return (float)(s_clock.Elapsed.TotalSeconds + s_skew); } }
        // Moves the realtime clock on (for tests of timeouts; the next frame sees the time pass).
        public static void AdvanceClock(float seconds) { s_skew += seconds; }
        // Set by Application.Quit; the launcher ends its loop on it.
        public static bool QuitRequested { get; internal set; }

        public static void Frame()
        {
            // ---- clock ----
            float now = Now;
            float raw = s_lastFrame < 0f ? Time.fixedDeltaTime : Math.Max(0f, now - s_lastFrame);
            s_lastFrame = now;
            Time.s_frame++;
            Time.s_unscaledDelta = raw;
            Time.s_delta = Math.Min(raw, Time.maximumDeltaTime) * Time.timeScale;
            Time.s_time += Time.s_delta;
            Time.s_smooth = Time.s_frame <= 1 ? Time.s_delta : Time.s_smooth + (Time.s_delta - Time.s_smooth) * 0.2f;

            Input.__Latch();

            // ---- physics steps ----
            s_fixedAcc += Time.s_delta;
            float fdt = Math.Max(0.001f, Time.fixedDeltaTime);
            for (int steps = 0; s_fixedAcc >= fdt && steps < 10; steps++)
            {
                s_fixedAcc -= fdt;
                RunMessage("FixedUpdate", true);
                Rigidbody.__Step(fdt);
            }
            if (s_fixedAcc > fdt) s_fixedAcc = 0f;

            RunMessage("Update", true);
            RunTimed();
            Coroutine.__Resume(false);
            RunMessage("LateUpdate", false);
            Object.__FlushDestroyed();

            AudioSource.__Tick(Time.unscaledDeltaTime);
            // The frame's rendering point: there is no renderer; cameras and renderers are read
            // by whoever wants them.
            Coroutine.__Resume(true);
            GUI.__RunFrame(DrawAllGui);
            Object.__FlushDestroyed();
            Input.__ClearEdges();
        }

        // Start (once, before the first Update) then the message, for every running behaviour
        // in creation order; behaviours added while this runs wait for the next frame.
        static void RunMessage(string message, bool startFirst)
        {
            MonoBehaviour[] all = MonoBehaviour.s_all.ToArray();
            if (startFirst)
                foreach (MonoBehaviour mb in all)
                    if (mb.__Runs && !mb.__started) { mb.__started = true; mb.__Call("Start"); }
            foreach (MonoBehaviour mb in all)
                if (mb.__Runs && mb.__started && mb.__Has(message)) mb.__Call(message);
        }

        static void DrawAllGui()
        {
            foreach (MonoBehaviour mb in MonoBehaviour.s_all.ToArray())
                if (mb.__Runs && mb.__Has("OnGUI")) mb.__Call("OnGUI");
        }

        public static void Quit() { MonoBehaviour.__Broadcast("OnApplicationQuit", null, false); }

        // Focus gained or lost: OnApplicationFocus on every behaviour.
        public static void SetFocus(bool focused)
        {
            if (Application.s_focused == focused) return;
            Application.s_focused = focused;
            MonoBehaviour.__Broadcast("OnApplicationFocus", focused, true);
        }

        // Actions due after some game time (delayed Destroy).
        static readonly List<KeyValuePair<float, Action>> s_timed = new List<KeyValuePair<float, Action>>();
        internal static void __After(float seconds, Action a) { s_timed.Add(new KeyValuePair<float, Action>(Time.time + seconds, a)); }
        static void RunTimed()
        {
            foreach (var kv in s_timed.ToArray())
                if (Time.time >= kv.Key) { s_timed.Remove(kv); kv.Value(); }
        }
    }
}
