// Stand-in for the Unity engine's MonoBehaviour and coroutines: script messages found by name
// (any visibility: Awake, OnEnable, Start, Update, LateUpdate, FixedUpdate, OnGUI, OnDisable,
// OnDestroy, OnApplicationQuit/Focus), StartCoroutine with the yield instructions.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class YieldInstruction { }
    public sealed class WaitForEndOfFrame : YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour m_owner;
        internal readonly Stack<IEnumerator> m_stack = new Stack<IEnumerator>();
        internal object m_wait;
        internal int m_waitFrame;
        internal bool m_done;

        internal static readonly List<Coroutine> s_running = new List<Coroutine>();

        // Runs the routine up to its next yield; a yielded IEnumerator runs nested at once.
        internal void Step()
        {
            while (!m_done)
            {
                if (m_stack.Count == 0) { m_done = true; break; }
                IEnumerator top = m_stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); m_done = true; break; }
                if (m_done) break;
                if (!more) { m_stack.Pop(); continue; }
                object y = top.Current;
                if (y is IEnumerator ie) { m_stack.Push(ie); continue; }
                m_wait = y;
                m_waitFrame = Time.frameCount;
                return;
            }
            s_running.Remove(this);
        }

        bool Ready(bool endOfFrame)
        {
            if (m_wait is WaitForEndOfFrame) return endOfFrame;
            if (endOfFrame || m_waitFrame >= Time.frameCount) return false;
            if (m_wait is Coroutine c) return c.m_done;
            return true;
        }

        // Resumes every routine whose wait is over: after Update (null, other routines)
        // or at the end of the frame (WaitForEndOfFrame).
        internal static void __Resume(bool endOfFrame)
        {
            foreach (Coroutine co in s_running.ToArray())
            {
                if (co.m_done) continue;
                if (co.m_owner == null || !co.m_owner.gameObject.activeInHierarchy) { co.Stop(); continue; }
                if (co.Ready(endOfFrame)) co.Step();
            }
        }

        internal void Stop() { m_done = true; s_running.Remove(this); }
    }

    public class MonoBehaviour : Behaviour
    {
        internal static readonly List<MonoBehaviour> s_all = new List<MonoBehaviour>();
        internal bool __awoken, __started;

        public MonoBehaviour() { s_all.Add(this); }


        // ---- messages ----
        static readonly Dictionary<Type, Dictionary<string, MethodInfo>> s_messages = new Dictionary<Type, Dictionary<string, MethodInfo>>();

        internal static MethodInfo __FindMessage(Type type, string name)
        {
            Dictionary<string, MethodInfo> byName;
            if (!s_messages.TryGetValue(type, out byName)) s_messages[type] = byName = new Dictionary<string, MethodInfo>();
            MethodInfo found;
            if (byName.TryGetValue(name, out found)) return found;
            // Any method of that name with at most one parameter counts, and a parameterless one
            // wins; so a one-parameter Update or Start is called here with a null or default
            // argument, whereas Unity reports a script error and does not call it.
            for (Type k = type; found == null && k != null && k != typeof(MonoBehaviour); k = k.BaseType)
                foreach (MethodInfo mi in k.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (mi.Name == name && mi.GetParameters().Length <= 1 && !mi.IsGenericMethodDefinition && (found == null || mi.GetParameters().Length == 0))
                        found = mi;
            byName[name] = found;
            return found;
        }

        internal bool __Has(string message) { return __FindMessage(GetType(), message) != null; }

        /// <summary>
        /// Returns whatever the method returns, but a Start or other message that returns an
        /// IEnumerator is only created by this call and is never stepped unless the caller starts
        /// it, unlike Unity, which runs such a Start as a coroutine.
        /// </summary>
        internal object __Call(string message, object arg = null)
        {
            MethodInfo mi = __FindMessage(GetType(), message);
            if (mi == null) return null;
            try { return mi.Invoke(this, mi.GetParameters().Length == 0 ? null : new object[] { arg }); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
            return null;
        }

        internal void __Awake() { if (__awoken) return; __awoken = true; __Call("Awake"); }
        internal void __Enable() { __Call("OnEnable"); }
        internal void __Disable() { __Call("OnDisable"); }
        internal bool __Runs { get { return !__Destroyed && __awoken && __enabled && __go != null && __go.activeInHierarchy; } }

        // Sends one message to every live, awake behaviour (active and enabled ones only when
        // onlyRunning), in creation order.
        internal static void __Broadcast(string message, object arg, bool onlyRunning)
        {
            foreach (MonoBehaviour mb in s_all.ToArray())
            {
                if (mb.__Destroyed || !mb.__awoken || (onlyRunning && !mb.__Runs)) continue;
                if (mb.__Has(message)) mb.__Call(message, arg);
            }
        }

        protected internal override void OnDestroyInternal() { s_all.RemoveAll(x => ReferenceEquals(x, this)); StopAllCoroutines(); }

        // ---- coroutines ----
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (__go == null || !__go.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + name + "' is inactive!");
                return null;
            }
            var co = new Coroutine { m_owner = this };
            co.m_stack.Push(routine);
            Coroutine.s_running.Add(co);
            co.Step();
            return co;
        }
        public void StopAllCoroutines()
        {
            foreach (Coroutine co in Coroutine.s_running.ToArray()) if ((object)co.m_owner == this) co.Stop();
        }
    }
}
